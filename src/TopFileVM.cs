namespace Diskat;

/// <summary>
/// One line of the Files tab: a file from the scan's largest files or from a search.
/// </summary>
public sealed class TopFileVM
{
    public string Path { get; init; } = "";
    public long Size { get; init; }
    public DateTime LastWriteUtc { get; init; }

    public string Name => System.IO.Path.GetFileName(Path);
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
}
