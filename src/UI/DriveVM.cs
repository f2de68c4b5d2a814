namespace Diskat.UI;

/// <summary>
/// One drive button above the tree; Root is what a click scans.
/// </summary>
public sealed class DriveVM
{
    public string Root { get; init; } = "";
    public string Title { get; init; } = "";
    public string UsedText { get; init; } = "";
    public double UsedPercent { get; init; }
    public string FreeText { get; init; } = "";
    public string Tip { get; init; } = "";
}
