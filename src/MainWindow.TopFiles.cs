/*
 * Keeps the largest-files list and the search-result list in step with deletes and rescans, and
 * handles the file list's commands. Both lists are ObservableCollections of TopFileVM, and
 * whichever one is TopFiles.ItemsSource is what the user sees. Deleting selected files goes
 * through RunDeleteAsync one file at a time. FindNode and ApplyFileRemoved then adjust the owning
 * folder's node, and the tree is rebuilt once at the end.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Diskat.Core;
using Diskat.UI;

namespace Diskat;

public partial class MainWindow
{
    // ---------------- top files ----------------

    private void LoadTopFiles()
    {
        if (_scanner is null) return;
        // Called after each scan and always builds a new top list from the scanner's result.
        _topList = new ObservableCollection<TopFileVM>(
            _scanner.GetTopFiles().Select(f => new TopFileVM { Path = f.Path, Size = f.Size, LastWriteUtc = f.LastWriteUtc }));

        // A search result on screen stays; the top list comes back when the search is cleared.
        if (_searchList is null)
            TopFiles.ItemsSource = _topList;
    }

    // Both lists that can show a deleted file.
    private IEnumerable<ObservableCollection<TopFileVM>> FileLists()
    {
        // Yields only the lists that exist, so callers need no null checks.
        if (_topList is not null) yield return _topList;
        if (_searchList is not null) yield return _searchList;
    }

    private void RemoveTopFilesUnder(string path)
    {
        // The trailing backslash makes "C:\Data" match "C:\Data\a.txt" but not
        // "C:\Database\a.txt". The exact comparison below handles a single file's own path.
        var prefix = path.TrimEnd('\\') + "\\";
        foreach (var list in FileLists())
        {
            // Walking backwards keeps RemoveAt from shifting entries not yet checked.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var fp = list[i].Path;
                if (string.Equals(fp, path, StringComparison.OrdinalIgnoreCase) ||
                    fp.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    list.RemoveAt(i);
            }
        }
        // The search info line recounts, since the result list may have shrunk.
        UpdateFindInfo();
    }

    // After a rescan: files under the folder that no longer exist leave the lists.
    private void PruneMissingTopFilesUnder(string path)
    {
        // Only files under the rescanned folder that no longer exist on disk are removed. Entries
        // that still exist keep the size they had in the list.
        var prefix = path.TrimEnd('\\') + "\\";
        foreach (var list in FileLists())
        {
            for (int i = list.Count - 1; i >= 0; i--)
                if (list[i].Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !File.Exists(list[i].Path))
                    list.RemoveAt(i);
        }
        UpdateFindInfo();
    }

    // All selected rows of the file list.
    private List<TopFileVM> SelectedTopFiles =>
        TopFiles.SelectedItems.Cast<TopFileVM>().ToList();

    private void TopExplorer_Click(object sender, RoutedEventArgs e)
    {
        // Explorer and Open act on the first selected file only.
        if (SelectedTopFiles.FirstOrDefault() is { } f) FileOps.SelectInExplorer(f.Path);
    }
    private void TopOpen_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTopFiles.FirstOrDefault() is { } f) FileOps.OpenWithShell(f.Path);
    }
    private void TopCopy_Click(object sender, RoutedEventArgs e)
    {
        // Copying puts every selected path on the clipboard, one per line.
        var files = SelectedTopFiles;
        if (files.Count > 0)
            TrySetClipboard(string.Join(Environment.NewLine, files.Select(f => f.Path)));
    }
    private void TopRecycle_Click(object sender, RoutedEventArgs e) => _ = DeleteTopFilesAsync(permanent: false);
    private void TopDelete_Click(object sender, RoutedEventArgs e) => _ = DeleteTopFilesAsync(permanent: true);

    private void TopFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (TopFiles.SelectedItem is TopFileVM f) FileOps.SelectInExplorer(f.Path);
    }

    private void TopFiles_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete)
        {
            // Delete sends to the recycle bin; Shift+Delete deletes permanently.
            _ = DeleteTopFilesAsync(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
            e.Handled = true;
        }
    }

    private async Task DeleteTopFilesAsync(bool permanent)
    {
        // A copy of the selection, so removing entries from the lists does not change the set
        // being processed.
        var files = SelectedTopFiles;
        if (files.Count == 0 || _root is null || !CanStartDelete()) return;

        // Files that are already gone are only dropped from the lists.
        foreach (var f in files.Where(f => !File.Exists(f.Path)).ToList())
        {
            // Works on a ToList copy, because the loop removes entries from `files`.
            RemoveTopFilesUnder(f.Path);
            files.Remove(f);
        }
        if (files.Count == 0) return;

        // A protected file blocks the whole batch before anything is confirmed.
        foreach (var f in files)
        {
            // Every file is checked before the confirmation, so one protected file stops the whole
            // batch.
            var reason = FileOps.GetProtectionReason(f.Path);
            if (reason is not null)
            {
                MessageBox.Show(this, reason + "\n\n" + f.Path, Loc.T("MsgNotAllowed"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        var total = files.Sum(f => f.Size);
        // A single file is named by its path, several by a count.
        var what = files.Count == 1 ? files[0].Path : Loc.F("SelectedFiles", files.Count);

        SetBusy(true);
        try
        {
            if (!ConfirmDelete(files.Count == 1 ? Loc.T("WhatFile") : Loc.F("WhatFiles", files.Count),
                               what, total, "", permanent))
                return;

            // Counts only the files confirmed gone, so the status shows what was actually freed.
            long freed = 0;
            foreach (var f in files)
            {
                // Stops at the first file that failed or still exists. Files already removed stay
                // removed, and the rest are not tried.
                var done = await RunDeleteAsync(f.Path, isDir: false, permanent);
                if (!done || File.Exists(f.Path)) break;

                freed += f.Size;
                // A file outside the scanned tree has no node, and only the lists change. Passing
                // a null row makes ApplyFileRemoved drop the folder's cached file rows, so they
                // are rebuilt on the next use.
                var node = FindNode(Path.GetDirectoryName(f.Path)!);
                if (node is not null) ApplyFileRemoved(node, null, f.Size);
                RemoveTopFilesUnder(f.Path);
            }

            // The tree is rebuilt once after the loop, even when the first file failed.
            AfterTreeChanged(Math.Max(0, Tree.SelectedIndex));
            if (freed > 0)
            {
                var freedText = FileOps.FormatSize(freed);
                SetStatus(() => Loc.F("FreedShort", freedText));
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    // The scanned node of a folder path, or null when it lies outside the scan.
    private DirNode? FindNode(string dirPath)
    {
        // Returns the node for a folder path, or null when there is no scan or the folder is
        // outside it.
        if (_root is null) return null;
        string rel;
        // A path GetRelativePath cannot handle counts as "not found".
        try { rel = Path.GetRelativePath(_root.FullPath, dirPath); }
        catch { return null; }
        // "." means the folder is the scanned root itself.
        if (rel == ".") return _root;
        // A folder outside of it is not found at all.
        if (rel.StartsWith("..") || Path.IsPathRooted(rel)) return null;

        var n = _root;
        // Walks one name at a time, ignoring case. Root "C:\Data" and folder "C:\Data\A\B" give
        // "A\B": child A, then B. A missing child returns null.
        foreach (var part in rel.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            var child = n.Children.FirstOrDefault(c => string.Equals(c.Name, part, StringComparison.OrdinalIgnoreCase));
            if (child is null) return null;
            n = child;
        }
        return n;
    }
}
