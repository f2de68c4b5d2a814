using System.Windows;
using Diskat.Core;

namespace Diskat.UI;

/// <summary>
/// One rectangle of the treemap — either a whole
/// folder, or a group of files inside one
/// </summary>
public sealed class TreemapItem
{
    public DirNode? Node;
    public DirNode? Owner;
    public string? FilePath;
    public long Size;
    public Rect Rect;
    public int Depth;
    public int Color;
    public bool IsFileGroup;
    public string Label = "";
}
