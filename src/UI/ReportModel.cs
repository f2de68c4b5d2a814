using System.Windows.Media.Imaging;
using Diskat.Core;

namespace Diskat.UI;

/// <summary>
/// One of the report's largest folders; IsOwnFiles marks the entry for the files directly in the
/// scanned folder, which has no name of its own.
/// </summary>
public sealed record ReportFolder(string Name, long Size, long Files, bool Blocked, bool IsOwnFiles);

/// <summary>
/// LastWriteUtc holds UTC, unlike ScannedLocal in ReportData.
/// </summary>
public sealed record ReportFile(string Name, string Folder, long Size, DateTime LastWriteUtc);

/// <summary>
/// Report snapshot; Treemap and Logo may be null, and ScannedLocal is local time.
/// </summary>
public sealed record ReportData(
    string RootPath,
    DateTime ScannedLocal,
    double ScanSeconds,
    bool ScanStopped,
    long TotalSize,
    long Files,
    long Folders,
    int Blocked,
    bool StatsStale,
    string DriveName,
    long DriveTotal,
    long DriveFree,
    BitmapSource? Treemap,
    BitmapSource? Logo,
    IReadOnlyList<ReportFolder> TopFolders,
    IReadOnlyList<ReportFile> TopFiles,
    IReadOnlyList<TypeStat> Types,
    IReadOnlyList<AgeStat> Ages,
    string Version
);
