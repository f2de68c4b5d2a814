/*
 * A file's name, size and UTC last-write time as an immutable value.
 */
using System;

namespace Diskat.Core;

public readonly record struct FileItem(string Name, long Size, DateTime LastWriteUtc);
