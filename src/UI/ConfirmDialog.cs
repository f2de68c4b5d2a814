using System.Windows;
using Diskat.Core;

namespace Diskat.UI;

/// <summary>
/// Asks before a delete: what goes, where, how big, and whether the Recycle Bin can bring it back.
/// </summary>
public sealed class ConfirmDialog : DialogWindow
{
    private ConfirmDialog(Window owner, bool permanent, string what, string path, string size, string detail, string? warning)
        : base(owner, Loc.T("ConfirmWindowTitle"))
    {
        AddText(Loc.F(permanent ? "ConfirmPermTitle" : "ConfirmRecycleTitle", what), heading: true);
        AddText(Loc.T(permanent ? "ConfirmPermSub" : "ConfirmRecycleSub"), color: Palette.Muted);
        AddText(path);
        AddText(Loc.T("ConfirmSize") + size + (detail.Length > 0 ? "  ·  " + detail : ""));
        if (warning is not null) AddText(warning, color: Palette.Danger);
        if (permanent) AddText(Loc.T("ConfirmWarn"), color: Palette.Danger);
        AddButton(Loc.T(permanent ? "BtnDeletePerm" : "BtnRecycle"), () => DialogResult = true, isDefault: true);
        AddButton(Loc.T("Cancel"), null, isCancel: true);
    }

    /// <summary>True when the user chose to delete; Cancel, Esc and closing the window give false.</summary>
    public static bool Ask(Window owner, bool permanent, string what, string path, string size, string detail, string? warning) =>
        new ConfirmDialog(owner, permanent, what, path, size, detail, warning).ShowDialog() == true;
}
