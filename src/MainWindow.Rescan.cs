using System.Windows;
using Diskat.UI;
using Diskat.Core;

namespace Diskat;

public partial class MainWindow
{
    // Rescans one folder while the rest of the tree stays usable; only a second change
    // at the same time is prevented (IsBusy).
    private async Task RescanNodeAsync(DirNode node)
    {
        // Links are not rescanned. A rescan of the root becomes a full new scan.
        if (IsBusy || _root is null || node.IsLink) return;

        if (node == _root)
        {
            await StartScanAsync(_root.FullPath);
            return;
        }

        SetBusy(true);
        try
        {
            await RescanCoreAsync(node);
        }
        finally
        {
            SetBusy(false);
        }
    }

    // Replaces a node's contents with a fresh scan and carries the size difference up to the root.
    private async Task RescanCoreAsync(DirNode node)
    {
        if (_root is null || !node.IsAttachedTo(_root)) return;                 // the scan may have been renewed in the meantime

        var path = node.FullPath;

        if (!Directory.Exists(path))
        {
            // The folder is gone: drop it from the tree.
            node.Detach();
            _dirRows.Remove(node);
            // _rows.Count is clamped to the last row.
            AfterTreeChanged(_rows.Count);
            return;
        }

        SetStatus(() => Loc.F("Rescanning", path));
        ScanProgress.Visibility = Visibility.Visible;
        ScanProgress.IsIndeterminate = true;

        // A separate scanner — not the _scanner of the main scan.
        var sc = new Scanner(path);
        // This scan cannot be cancelled; Stop only reaches the main scan's token.
        await sc.RunAsync(CancellationToken.None);

        ScanProgress.IsIndeterminate = false;
        ScanProgress.Visibility = Visibility.Collapsed;

        var fresh = sc.Root;
        // The differences are taken before node is overwritten. Example: 4 GB before and 3 GB now
        // gives -1 GB for every ancestor.
        long sizeDelta = fresh.Size - node.Size;
        long filesDelta = fresh.FileCount - node.FileCount;
        long dirsDelta = fresh.DirCount - node.DirCount;

        node.Size = fresh.Size;
        node.FileCount = fresh.FileCount;
        node.DirCount = fresh.DirCount;
        node.OwnSize = fresh.OwnSize;
        node.OwnFiles = fresh.OwnFiles;
        node.AccessDenied = fresh.AccessDenied;
        node.LastWriteUtc = fresh.LastWriteUtc;

        // The fresh children are moved under the existing node, so Parent walks and FullPath lead
        // into the current tree.
        foreach (var c in fresh.Children)
            c.Parent = node;
        node.Children = fresh.Children;
        // Set after Children, as the scanner does.
        node.Scanned = fresh.Scanned;

        for (var p = node.Parent; p is not null; p = p.Parent)
        {
            p.Size += sizeDelta;
            p.FileCount += filesDelta;
            p.DirCount += dirsDelta;
        }

        // Every file row cache is dropped, since the cached rows under node belong to folder nodes
        // that are no longer in the tree.
        _fileRows.Clear();
        PruneMissingTopFilesUnder(path);
        AfterTreeChanged(Math.Max(0, Tree.SelectedIndex));

        var newSize = FileOps.FormatSize(node.Size);
        SetStatus(() => Loc.F("Rescanned", path, newSize));
    }
}
