using System.Windows.Media;

namespace Diskat.UI;

/// <summary>
/// One line of the file types or file ages tab. Extension is set for a type (empty for files
/// without one), Index for an age band; a double-click searches by them.
/// </summary>
public sealed class StatRowVM
{
    public string Label { get; init; } = "";
    public string Extension { get; init; } = "";
    public int Index { get; init; }
    public long Size { get; init; }
    public long Count { get; init; }
    public double Percent { get; init; }
    public Brush? Swatch { get; init; }
}
