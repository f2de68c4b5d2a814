using System.Windows;
using Diskat.Core;
using Diskat.UI;

namespace Diskat;

public partial class MainWindow
{
    // ---------------- selection + action buttons ----------------

    // The selected row, unless it is the summary row that stands for many files —
    // that one has no single path to act on.
    private Row? SelectedRow => Tree.SelectedItem is Row r && r.Kind != RowKind.Summary ? r : null;

    // The context menu and the toolbar buttons share these handlers; all act on the selected row.
    private void MenuExplorer_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRow is { } r)
            // A folder is opened; a file is shown selected in its folder.
            if (r.Kind == RowKind.Dir) FileOps.ShowInExplorer(r.FullPath);
            else FileOps.SelectInExplorer(r.FullPath);
    }
    private void MenuOpen_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRow is { } r) FileOps.OpenWithShell(r.FullPath);
    }
    private void MenuCopy_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRow is { } r) TrySetClipboard(r.FullPath);
    }
    private void MenuMap_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRow is not { } row) return;
        // A file row acts on the folder that holds it.
        var dir = row.Kind == RowKind.Dir ? row.Dir : row.Owner;
        // Links are not shown as a map root.
        if (dir is not null && !dir.IsLink)
        {
            Map.SetRoot(dir);
            UpdateMapHeader();
            RightTabs.SelectedItem = MapTab;
        }
    }
    private void MenuRescan_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRow is { } row)
            _ = RescanNodeAsync(row.Kind == RowKind.Dir ? row.Dir! : row.Owner!);
    }
    private void MenuRecycle_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRow is { } row) _ = DeleteRowAsync(row, permanent: false);
    }
    private void MenuDelete_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRow is { } row) _ = DeleteRowAsync(row, permanent: true);
    }

    private static void TrySetClipboard(string text)
    {
        // The clipboard can be held briefly by another process; retry a few times, then give up.
        for (var i = 0; i < 5; i++)
        {
            try
            {
                System.Windows.Clipboard.SetText(text);
                return;
            }
            catch { }
            Thread.Sleep(30);
        }
    }

    /// <summary>
    /// Covers a running scan as well as a delete, rescan or export.
    /// </summary>
    private bool IsBusy => _isScanning || _busy;

    private void SetBusy(bool busy)
    {
        _busy = busy;
        UpdateActionButtons();
    }
}
