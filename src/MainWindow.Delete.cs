using System.Windows;
using Diskat.UI;
using Diskat.Core;

namespace Diskat;

public partial class MainWindow
{
    // ---------------- deletion ----------------

    private void UpdateActionButtons()
    {
        var row = SelectedRow;
        var actionable = row is not null;
        // Explorer only needs a path. The delete buttons also need no running work and are never
        // enabled for the scanned root.
        var ok = actionable && !IsBusy && row!.Dir != _root;
        ExplorerBtn.IsEnabled = actionable;
        RecycleBtn.IsEnabled = ok;
        DeleteBtn.IsEnabled = ok;
    }

    private bool CanStartDelete()
    {
        // A dialog or overlay of the running work is already on screen, so this returns without a
        // message.
        if (_busy) return false;
        if (IsScanning) { MessageBox.Show(this, Loc.T("MsgWaitScan"), "Diskat", MessageBoxButton.OK, MessageBoxImage.Information); return false; }
        return true;
    }

    private bool ConfirmDelete(string what, string path, long size, string detail, bool permanent, string? warning = null) =>
        ConfirmDialog.Ask(this, permanent, what, path, FileOps.FormatSize(size), detail, warning);

    // Deleting a big folder can take seconds, so the work runs on a pool thread while an overlay
    // keeps the window responsive. Returns true if the delete itself succeeded.
    private async Task<bool> RunDeleteAsync(string path, bool isDir, bool permanent)
    {
        // The handle is taken on the UI thread, because the pool thread must not touch the window.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;

        // Loops only when the user picks Retry in the lock dialog.
        while (true)
        {
            BusyText.Text = Loc.T(permanent ? "DeletingPerm" : "Recycling");
            BusyOverlay.Visibility = Visibility.Visible;
            Exception? error;
            try
            {
                await Task.Run(() =>
                {
                    if (permanent) FileOps.DeletePermanently(path, isDir);
                    else FileOps.SendToRecycleBin(path, hwnd);
                });
                // True means only that no exception was thrown; callers check afterwards whether
                // the path is really gone.
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                BusyOverlay.Visibility = Visibility.Collapsed;
            }

            LockReport? report = null;
            // Only a path that still exists can be inspected. A null report leads to the plain
            // error message.
            if (Path.Exists(path))
            {
                BusyText.Text = Loc.T("LockSearching");
                BusyOverlay.Visibility = Visibility.Visible;
                try
                {
                    report = await Task.Run(() => LockFinder.Inspect(path, isDir));
                }
                catch
                {
                    // If the search itself fails, the plain error message is shown.
                }
                finally
                {
                    BusyOverlay.Visibility = Visibility.Collapsed;
                }
            }

            // The plain error is shown when there is no report, or when the error is not an in-use
            // error and nothing locked was found.
            if (report is null || (!LockFinder.IsInUseError(error) && report.LockedFiles.Count == 0 && report.Processes.Count == 0))
            {
                MessageBox.Show(this, Loc.F("MsgDeleteFailed", path, error.Message),
                    Loc.T("MsgDeleteErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            var choice = LockedDialog.Ask(this, path, report);
            if (choice == LockAction.Retry)
                continue;
            if (choice == LockAction.DeleteOnReboot)
                ScheduleDeleteOnReboot(path, isDir, permanent);
            // Rescheduling or giving up both leave the item in place for now, so this returns
            // false.
            return false;
        }
    }

    private void ScheduleDeleteOnReboot(string path, bool isDir, bool permanent)
    {
        // Scheduling a delete for the next restart needs administrator rights.
        if (!_isAdmin)
        {
            MessageBox.Show(this, Loc.T("LockRebootAdmin"), Loc.T("LockTitle"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A delete at reboot is always permanent, so a recycle request needs the user's consent.
        // The default answer is No.
        if (!permanent && MessageBox.Show(this, Loc.T("LockRebootPermanent"), Loc.T("LockTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        bool ok;
        try { ok = LockFinder.ScheduleDeleteOnReboot(path, isDir); }
        catch { ok = false; }

        if (ok)
        {
            SetStatus(() => Loc.F("LockRebootStatus", path));
            MessageBox.Show(this, Loc.F("LockRebootDone", path), Loc.T("LockTitle"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            MessageBox.Show(this, Loc.F("LockRebootFailed", path), Loc.T("LockTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // The delete buttons, the context menu and the keyboard all come through here — so the protected locations are always checked.
    private async Task DeleteRowAsync(Row row, bool permanent)
    {
        if (row.Kind == RowKind.Summary || !CanStartDelete()) return;       // no single file under a summary row

        // The scanned root itself is never deleted; the tree would have nothing left to show.
        if (row.Kind == RowKind.Dir && row.Dir == _root)
        {
            MessageBox.Show(this, Loc.T("MsgRootDelete"), "Diskat", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var path = row.FullPath;
        // The protection check comes before the confirmation, so a protected path is never offered
        // for deletion.
        var reason = FileOps.GetProtectionReason(path);
        if (reason is not null)
        {
            MessageBox.Show(this, reason + "\n\n" + path, Loc.T("MsgNotAllowed"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var isDir = row.Kind == RowKind.Dir;
        var size = row.SizeBytes;
        var detail = isDir ? Loc.F("DetailDir", row.Files, row.Folders) : "";
        // An incomplete folder may be larger than shown, so the dialog warns.
        var warning = isDir && !row.Dir!.IsFullyScanned() ? Loc.T("ConfirmIncomplete") : null;

        // Busy is set before the dialog, so nothing else can start while it is open.
        SetBusy(true);
        try
        {
            if (!ConfirmDelete(Loc.T(isDir ? "WhatFolder" : "WhatFile"), path, size, detail, permanent, warning))
                return;

            // The index is taken before the tree changes; AfterTreeChanged selects the row that
            // now sits near it.
            var oldIndex = _rows.IndexOf(row);

            // The result is not used here. What is left on disk afterwards decides, since a
            // partial delete or a reboot schedule can leave the path in place.
            await RunDeleteAsync(path, isDir, permanent);

            if (isDir)
            {
                var node = row.Dir!;
                if (!Directory.Exists(path))
                {
                    node.Detach();
                    // The cached row of the detached node goes too.
                    _dirRows.Remove(node);
                    // Files listed under the deleted folder leave the file lists too.
                    RemoveTopFilesUnder(path);
                    AfterTreeChanged(oldIndex);
                    SetStatus(() => Loc.F("Freed", FileOps.FormatSize(size), path));
                }
                else
                {
                    // Part of it stayed behind (e.g. locked files) — the node's size is no longer the truth, so a rescan.
                    await RescanCoreAsync(node);
                }
            }
            else
            {
                // A file that still exists leaves the tree unchanged.
                if (!File.Exists(path))
                {
                    ApplyFileRemoved(row.Owner!, row, size);
                    RemoveTopFilesUnder(path);
                    AfterTreeChanged(oldIndex);
                    SetStatus(() => Loc.F("Freed", FileOps.FormatSize(size), path));
                }
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    // Removes the file's own row when it is known; otherwise the folder's cached file rows
    // are dropped and rebuilt when needed.
    private void ApplyFileRemoved(DirNode owner, Row? fileRow, long size)
    {
        // The folder's figures lose the file's size.
        owner.RemoveFile(size);
        if (fileRow is not null && _fileRows.TryGetValue(owner, out var list))
        {
            list.Remove(fileRow);
            return;
        }
        // With no known row, the whole cache of the folder is dropped; GetFileRows lists the
        // folder again on the next rebuild.
        _fileRows.Remove(owner);
    }

    // After a delete or rescan: the figures from the scan are marked stale, the tree is rebuilt
    // and a row near the old position is selected again.
    private void AfterTreeChanged(int oldIndex)
    {
        _statsStale = true;
        UpdateInsightNotes();
        // A map root inside a removed subtree falls back to the scan root.
        if (Map.Root is not null && _root is not null && !Map.Root.IsAttachedTo(_root))
            Map.SetRoot(_root);

        // Suppressed so the rebuild does not move the map root through SelectionChanged.
        _suppressSelection = true;
        try
        {
            RebuildRows();
        }
        finally
        {
            _suppressSelection = false;
        }

        if (_rows.Count > 0)
        {
            // Example: old index 12 with 10 rows left selects row 9. Passing _rows.Count selects
            // the last row.
            SelectRow(_rows[Math.Clamp(oldIndex, 0, _rows.Count - 1)]);
            FocusSelectedRow();
        }
        Map.SetRoot(Map.Root ?? _root);
        UpdateMapHeader();
        UpdateStats();
    }
}
