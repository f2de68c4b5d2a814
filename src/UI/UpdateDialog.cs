/*
 * Shows a modal offer built from one UpdateInfo: a heading, the new and current versions, a notes
 * link when a notes address is given, and an empty status line. Update now turns off the buttons
 * and downloads the file, showing progress in the status line. If the program may replace its own
 * file, it arranges the install and shuts the application down. Otherwise it says where the file
 * went. Any failure is written to the status line and the buttons come back on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Diskat.Core;

namespace Diskat.UI;

/// <summary>
/// Offers a newer version; Update now downloads it and, where the program may replace its own
/// file, installs it once the program has closed.
/// </summary>
public sealed class UpdateDialog : DialogWindow
{
    /// <summary>
    /// Kept for UpdateAsync, which runs later from the button.
    /// </summary>
    private readonly UpdateInfo _info;
    private readonly TextBlock _status;

    private UpdateDialog(Window owner, UpdateInfo info) : base(owner, Loc.T("UpdTitle"))
    {
        _info = info;
        AddText(Loc.T("UpdTitle"), heading: true);
        AddText(Loc.F("UpdMessage", info.Version, Updater.CurrentVersion));
        if (info.NotesUrl.Length > 0)
        {
            var link = new Hyperlink(new Run(Loc.T("UpdNotes")));
            link.Click += (_, _) => FileOps.OpenWithShell(info.NotesUrl);
            Body.Children.Add(new TextBlock(link) { Margin = new Thickness(0, 0, 0, 8) });
        }
        // Starts empty; UpdateAsync writes the download percentage, the outcome or the error
        // message here.
        _status = AddText("", color: Palette.Muted);
        // The task is discarded, so UpdateAsync must catch its own exceptions, which its catch-all
        // does.
        AddButton(Loc.T("UpdNow"), () => _ = UpdateAsync(), isDefault: true);
        AddButton(Loc.T("UpdLater"), null, isCancel: true);
    }

    public static void Show(Window owner, UpdateInfo info) => new UpdateDialog(owner, info).ShowDialog();

    private async Task UpdateAsync()
    {
        // Turning off the whole button row stops a second click from starting another download
        // while this one runs.
        Buttons.IsEnabled = false;
        try
        {
            _status.Text = Loc.F("UpdDownloading", 0);
            // Progress<T> captures the UI context when it is created here, so the callback may set
            // the TextBlock; p is a fraction, so 0.5 shows as 50.
            var progress = new Progress<double>(p => _status.Text = Loc.F("UpdDownloading", p * 100));
            var file = await Updater.DownloadAsync(_info, progress);
            if (Updater.CanReplaceRunningExe())
            {
                _status.Text = Loc.T("UpdInstalling");
                // The install is arranged before Shutdown, and the return skips turning the
                // buttons back on while the program closes.
                Updater.InstallAfterExit(file);
                Application.Current.Shutdown();
                return;
            }
            // The folder part falls back to an empty string when ProcessPath is null.
            _status.Text = Loc.F("UpdNoWrite", Path.GetDirectoryName(Environment.ProcessPath) ?? "", file);
        }
        catch (Exception ex)
        {
            // The dialog stays usable: the user may try again or close it.
            _status.Text = Loc.F("UpdFailed", ex.Message);
        }
        Buttons.IsEnabled = true;
    }
}
