/*
 * Holds the program's colors as brushes made once and frozen, and maps a percentage to one of five
 * bar colors from low to high.
 */
using System.Windows.Media;

namespace Diskat.UI;

/// <summary>
/// The program's few colors as frozen brushes.
/// </summary>
public static class Palette
{
    private static SolidColorBrush B(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the brush read-only, so one instance can be shared across threads and
        // elements.
        brush.Freeze();
        return brush;
    }

    public static readonly Brush Folder = B(217, 150, 26);
    public static readonly Brush FolderFill = B(246, 195, 79);
    public static readonly Brush FileIcon = B(91, 141, 239);
    public static readonly Brush FileFill = B(234, 241, 253);
    public static readonly Brush Muted = B(154, 160, 171);
    public static readonly Brush MutedSoft = B(228, 231, 236);
    public static readonly Brush Danger = B(217, 59, 59);
    public static readonly Brush DangerSoft = B(249, 215, 215);
    public static readonly Brush Accent = B(47, 111, 237);

    private static readonly Brush[] Bars =
    [
        B(76, 175, 125),
        B(124, 179, 66),
        B(232, 163, 23),
        B(239, 123, 45),
        B(224, 74, 63),
    ];

    /// <summary>
    /// Bands are tested in order, so 30 fails &lt; 10 and &lt; 25 but passes &lt; 50, giving
    /// Bars[2]; 75, 100 and NaN all reach Bars[4].
    /// </summary>
    public static Brush ForPercent(double p) => p switch
    {
        < 10 => Bars[0],
        < 25 => Bars[1],
        < 50 => Bars[2],
        < 75 => Bars[3],
        _ => Bars[4],
    };
}
