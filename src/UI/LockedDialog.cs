using System.Windows;
using Diskat.Core;

namespace Diskat.UI;

/// <summary>
/// Shown when a delete failed because the item is in use: names the programs holding it, and can
/// ask them to close, try again, or leave the delete to the next restart.
/// </summary>
public sealed class LockedDialog : DialogWindow
{
    private readonly LockReport _report;
    private LockAction _answer = LockAction.Cancel;

    private LockedDialog(Window owner, string path, LockReport report) : base(owner, Loc.T("LockTitle"))
    {
        _report = report;
        AddText(path, heading: true);
        AddText(Loc.T(report.Processes.Count > 0 ? "LockSub" : "LockSubUnknown"));
        foreach (var p in report.Processes)
        {
            var note = p.IsExplorer ? Loc.T("LockExplorer") : !p.CanClose ? Loc.T("LockSystem") : null;
            AddText("•  " + p.DisplayName + (note is null ? "" : "  (" + note + ")"));
        }
        if (report.LockedFiles.Count > 1) AddText(Loc.F("LockFiles", FileOps.FormatCount(report.LockedFiles.Count)));
        if (report.Processes.Count == 0) AddText(Loc.T("LockNone"), color: Palette.Muted);

        if (report.Processes.Any(p => p.CanClose))
            AddButton(Loc.T("LockClose"), () => _ = CloseProgramsAsync());
        AddButton(Loc.T("LockRetry"), () => Answer(LockAction.Retry), isDefault: true);
        AddButton(Loc.T("LockReboot"), () => Answer(LockAction.DeleteOnReboot));
        AddButton(Loc.T("Cancel"), null, isCancel: true);
    }

    public static LockAction Ask(Window owner, string path, LockReport report)
    {
        var dialog = new LockedDialog(owner, path, report);
        dialog.ShowDialog();
        return dialog._answer;
    }

    private void Answer(LockAction answer)
    {
        _answer = answer;
        Close();
    }

    // Asks each program that may be closed to close; those that stay are ended only when the user
    // agrees. Then the delete is tried again.
    private async Task CloseProgramsAsync()
    {
        Buttons.IsEnabled = false;
        var status = AddText("", color: Palette.Muted);
        var stayed = new List<LockingProcess>();
        foreach (var p in _report.Processes.Where(p => p.CanClose))
        {
            status.Text = Loc.F("LockClosing", p.DisplayName);
            if (!await Task.Run(() => LockFinder.TryCloseGracefully(p.Pid, TimeSpan.FromSeconds(5))))
                stayed.Add(p);
        }
        if (stayed.Count > 0 && MessageBox.Show(this, Loc.F("LockForce", string.Join("\n", stayed.Select(p => p.DisplayName))),
                Loc.T("LockTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
            await Task.Run(() => stayed.ForEach(p => LockFinder.ForceClose(p.Pid)));
        Answer(LockAction.Retry);
    }
}
