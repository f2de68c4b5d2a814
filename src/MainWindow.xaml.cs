/*
 * Builds the main window and handles language switching, the drive list, the scan life cycle,
 * status and statistics, and restarting with administrator rights. The constructor wires the row
 * list, the progress timer and the map events. Loaded then applies the language, updates the
 * Explorer entry and starts a command-line run or an update check. StartScanAsync cancels and
 * awaits any running scan, creates a new Scanner, and resets the tree, map, search and insights.
 * While it runs a 200 ms timer refreshes the statistics, with a full rebuild every fifth tick.
 * OnScanFinished loads the top files and insights. Status texts are stored as functions so they
 * render again in a new language.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using Diskat.Core;
using Diskat.UI;

namespace Diskat;

public partial class MainWindow : Window
{
    /// <summary>
    /// Flat list of visible rows, used as the tree's ItemsSource. The two dictionaries cache rows
    /// per folder node so that rebuilds reuse them.
    /// </summary>
    private readonly RowCollection _rows = new();
    private readonly Dictionary<DirNode, Row> _dirRows = new();
    private readonly Dictionary<DirNode, List<Row>> _fileRows = new();

    /// <summary>
    /// Sort column and direction. _sortHeaderTag is kept apart because the percent column sorts by
    /// "size" but shows its own arrow.
    /// </summary>
    private string _sortKey = "size";
    private bool _sortDesc = true;
    private string _sortHeaderTag = "size";

    /// <summary>
    /// Measures the scan's elapsed time for the statistics, the finish status and the PDF report.
    /// </summary>
    private readonly Stopwatch _watch = new();
    /// <summary>
    /// Parsed when the fields are set up, before the constructor body runs; Skip(1) drops the
    /// executable path.
    /// </summary>
    private readonly CommandLine _cli = CommandLine.Parse(Environment.GetCommandLineArgs().Skip(1).ToArray());
    /// <summary>
    /// Stored as a function so that ApplyLanguage can rebuild the current status in a new language.
    /// </summary>
    private Func<string> _status = () => Loc.T("Ready");

    public MainWindow()
    {
        // A command-line language applies right away — before any text is built.
        if (_cli.Lang is not null)
            Loc.UseForSession(_cli.Lang);

        // The language is fixed before this call, so no text gets built in the wrong language.
        InitializeComponent();

        Tree.ItemsSource = _rows;

        // Background priority lets input and rendering go ahead of the progress updates.
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(200) };
        _timer.Tick += Timer_Tick;

        Map.ItemClicked += Map_ItemClicked;
        Map.ItemDoubleClicked += Map_ItemDoubleClicked;
        Map.HoverChanged += Map_HoverChanged;
        Map.ContextMenuOpening += Map_ContextMenuOpening;

        // An elevated window hides the button that restarts with administrator rights.
        _isAdmin = IsAdministrator();
        if (_isAdmin)
            AdminBtn.Visibility = Visibility.Collapsed;

        // Loc's event holds a reference to this window, so it is removed again in Closing.
        Loc.LanguageChanged += ApplyLanguage;

        Loaded += async (_, _) =>
        {
            ApplyLanguage();
            UpdateActionButtons();

            // The shell entry reflects the language of the EXE — after an update with
            // a new language the old one would show up forever. Refreshing is cheap.
            if (_cli.ShellMenu is { } shell)
            {
                // A packaged install never touches the Explorer entry.
                if (!Updater.IsPackaged)
                {
                    try
                    {
                        if (shell) ShellIntegration.Install(Loc.T("ShellVerb"));
                        else ShellIntegration.Uninstall();
                    }
                    catch
                    {
                        // Registering the entry is a convenience — it must never get
                        // the app itself stuck when Windows says no.
                    }
                }
            }
            else if (!Updater.IsPackaged)
            {
                // Without a command-line request, an existing entry is refreshed.
                ShellIntegration.RefreshIfInstalled(Loc.T("ShellVerb"));
            }

            // A scan path starts the command-line run. "Quit" without a path closes the app at
            // once, and a quitting run never checks for updates.
            if (_cli.ScanPath is not null)
                _ = RunCommandLineAsync(_cli);
            else if (_cli.Quit)
                Application.Current.Shutdown();

            if (!_cli.Quit)
                MaybeCheckForUpdatesOnStartup();
        };

        Closing += (_, _) =>
        {
            _cts?.Cancel();
            Loc.LanguageChanged -= ApplyLanguage;
        };
    }

    private void SetStatus(Func<string> status)
    {
        // Stores the function and shows its text now. ApplyLanguage calls it again after a
        // language change.
        _status = status;
        StatusText.Text = status();
    }

    // ---- language ----

    private void LangBtn_Click(object sender, RoutedEventArgs e)
    {
        // One checkable item per language, with the current one checked.
        var menu = new ContextMenu { PlacementTarget = LangBtn, Placement = PlacementMode.Bottom };

        foreach (var lang in Loc.Languages)
        {
            var item = new MenuItem
            {
                Header = lang.Name,
                InputGestureText = lang.Code.ToUpperInvariant(),
                IsCheckable = true,
                IsChecked = lang.Code == Loc.Lang,
                Tag = lang.Code,
            };
            item.Click += (_, _) =>
            {
                // After switching, keyboard focus returns to the selected tree row.
                Loc.SetLanguage(lang.Code);
                if (_root is not null)
                    FocusSelectedRow();
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void ApplyLanguage()
    {
        // The suffix marks an elevated window.
        Title = Loc.T("WindowTitle") + (_isAdmin ? " (Administrator)" : "");
        LangLabel.Text = Loc.Lang.ToUpperInvariant();

        // The window's own captions: the XAML holds them in English for the designer.
        ScanBtn.Content = Loc.T("Scan");
        StopBtn.Content = Loc.T("Stop");
        AdminBtn.Content = Loc.T("Admin");
        CollapseBtn.Content = Loc.T("Collapse");
        ExplorerBtn.Content = Loc.T("MenuExplorer");
        RecycleBtn.Content = Loc.T("MenuRecycle");
        DeleteBtn.Content = Loc.T("DeletePerm");
        EmptyTitleText.Text = Loc.T("EmptyTitle");
        MapTab.Header = Loc.T("TabMap");
        TopFilesTab.Header = Loc.T("TabTopFiles");
        TypesTab.Header = Loc.T("TabTypes");
        AgesTab.Header = Loc.T("TabAges");
        FindTextHint.Text = Loc.T("FindNameHint");
        // RowMenu is one shared instance in the window's resources, used by the tree and the map.
        SetMenuCaptions((ContextMenu)Resources["RowMenu"],
            "MenuShowInExplorer", "MenuOpen", "MenuCopy", "MenuMap", "MenuRescan", "MenuRecycle", "MenuDeletePerm");
        SetMenuCaptions(TopFiles.ContextMenu,
            "MenuShowInExplorer", "MenuOpen", "MenuCopy", "MenuRecycle", "MenuDeletePerm");
        SetMenuCaptions(TypesList.ContextMenu, "MenuFindType");
        SetMenuCaptions(AgesList.ContextMenu, "MenuFindOlder");
        SetColumnCaptions(TopFiles, "ColFileName", "ColSize", "ColModified", "ColFolder");
        SetColumnCaptions(TypesList, "ColType", "ColSize", "ColFiles", "ColShare");
        SetColumnCaptions(AgesList, "TabAges", "ColSize", "ColFiles", "ColShare");

        UpdateHeaderCaptions();
        InitFindFilters();
        LoadInsights();
        LoadDrives();
        // The current status is built again in the new language.
        StatusText.Text = _status();

        // The map labels and the tree/status texts depend on Loc — without this the
        // old language would sit there until the next Redraw.
        foreach (var r in _rows)
            r.Refresh();
        TopFiles.Items.Refresh();
        Map.Redraw();
        Map_HoverChanged(null);
        UpdateStats();
        UpdateSelectionText();
    }

    // Menu items in their order, separators passed over.
    private static void SetMenuCaptions(ContextMenu menu, params string[] keys)
    {
        // Zip pairs menu items and keys in order; extra items or keys are ignored.
        foreach (var (item, key) in menu.Items.OfType<MenuItem>().Zip(keys))
            item.Header = Loc.T(key);
    }

    // These lists' headers are plain strings on their GridViewColumns.
    private static void SetColumnCaptions(ListView list, params string[] keys)
    {
        // Headers are matched to columns by order; the cast requires each list to use a GridView.
        foreach (var (column, key) in ((GridView)list.View).Columns.Zip(keys))
            column.Header = Loc.T(key);
    }

    private void LoadDrives()
    {
        // Reads every drive anew, so sizes and labels are current.
        var list = new List<DriveVM>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // Drives that are not ready, such as an empty card reader, are skipped.
                if (!d.IsReady) continue;
                var total = d.TotalSize;
                var free = d.TotalFreeSpace;
                var used = total - free;
                var label = "";
                // A failing label read keeps the empty label, which is then replaced by a type
                // name.
                try { label = d.VolumeLabel; } catch { }
                if (string.IsNullOrWhiteSpace(label))
                    label = d.DriveType switch
                    {
                        DriveType.Removable => Loc.T("DriveUsb"),
                        DriveType.Network => Loc.T("DriveNetwork"),
                        DriveType.CDRom => Loc.T("DriveCd"),
                        _ => Loc.T("DriveLocal"),
                    };

                // Example: a 500 GB drive with 125 GB free has 375 GB used, shown as 75%. A zero
                // total shows 0%.
                var usedPct = total > 0 ? used * 100.0 / total : 0;
                list.Add(new DriveVM
                {
                    Root = d.RootDirectory.FullName,
                    Title = d.Name.TrimEnd('\\') + "  " + label,
                    UsedText = $"{usedPct:0}%",
                    UsedPercent = usedPct,
                    FreeText = Loc.F("DriveFree", FileOps.FormatSize(free), FileOps.FormatSize(total)),
                    Tip = Loc.F("DriveTip", d.Name, d.DriveFormat, FileOps.FormatSize(used), FileOps.FormatSize(free)),
                });
            }
            catch
            {
                // A drive that fails while being queried is left out.
            }
        }
        DrivesList.ItemsSource = list;
    }

    private void Drive_Click(object sender, RoutedEventArgs e)
    {
        // The drive button's Tag holds the drive's root path.
        if (sender is FrameworkElement { Tag: string root })
        {
            PathBox.Text = root;
            _ = StartScanAsync(root);
        }
    }

    // ---- scan start/stop ----

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // The dialog opens in the path from the box when that folder exists.
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = Loc.T("BrowseTitle") };
        if (Directory.Exists(PathBox.Text))
            dlg.InitialDirectory = PathBox.Text;
        if (dlg.ShowDialog(this) == true)
        {
            PathBox.Text = dlg.FolderName;
            _ = StartScanAsync(dlg.FolderName);
        }
    }

    private void Scan_Click(object sender, RoutedEventArgs e)
    {
        // Surrounding spaces and quotes are stripped, so a pasted "C:\Data" in quotes works. An
        // empty box opens the folder dialog instead.
        var p = PathBox.Text.Trim().Trim('"');
        if (p.Length == 0)
        {
            Browse_Click(sender, e);
            return;
        }
        _ = StartScanAsync(p);
    }

    private void PathBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            Scan_Click(sender, e);
    }

    /// <summary>
    /// Only cancels; StartScanAsync finishes the scan's UI work once the task ends.
    /// </summary>
    private void Stop_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    /// <summary>
    /// Refuses to start while a delete, rescan or export is running.
    /// </summary>
    private async Task StartScanAsync(string path)
    {
        if (_busy)
        {
            MessageBox.Show(this, Loc.T("MsgBusy"), "Diskat", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A bare drive letter ("C:") means the root of that drive.
        if (path.Length == 2 && path[1] == ':') path += "\\";

        // A missing folder is reported and nothing is reset.
        if (!Directory.Exists(path))
        {
            MessageBox.Show(this, Loc.F("MsgNotFound", path), "Diskat", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A scan that is still running is cancelled and awaited before the new one starts.
        if (_scanTask is { IsCompleted: false })
        {
            // Exceptions from the cancelled scan are ignored; only its end matters here.
            _cts.Cancel();
            try { await _scanTask; } catch { }
        }

        // A new token source for each scan. OnScanFinished reads it to learn whether this scan was
        // stopped.
        _cts = new CancellationTokenSource();
        _statsStale = false;
        _scanner = new Scanner(path);
        // The root starts expanded, so the first rows show its children.
        _root = _scanner.Root;
        _root.IsExpanded = true;
        PathBox.Text = _root.FullPath;

        // The old rows are dropped before the first rebuild, and ResetFind discards results from
        // the old tree.
        ResetTreeState();
        RebuildRows();
        Map.SetRoot(_root);
        UpdateMapHeader();
        ResetFind();
        EmptyState.Visibility = Visibility.Collapsed;
        SetScanningUi(true);
        ClearInsights();

        _watch.Restart();
        _tick = 0;
        // Restarts the tick count, so the first full rebuild comes on the fifth tick.
        _timer.Start();

        // Stored so that a later StartScanAsync can cancel and await this scan.
        _scanTask = _scanner.RunAsync(_cts.Token);
        await _scanTask;

        _timer.Stop();
        _watch.Stop();
        SetScanningUi(false);
        // Reports whether Stop or a newer scan cancelled this one.
        OnScanFinished(_cts.IsCancellationRequested);
    }

    private void SetScanningUi(bool scanning)
    {
        // _isScanning feeds IsBusy and IsScanning, so deletes and searches wait for the scan.
        _isScanning = scanning;
        ScanBtn.Visibility = scanning ? Visibility.Collapsed : Visibility.Visible;
        StopBtn.Visibility = scanning ? Visibility.Visible : Visibility.Collapsed;
        ScanProgress.Visibility = scanning ? Visibility.Visible : Visibility.Collapsed;
        ScanProgress.IsIndeterminate = scanning;
        UpdateActionButtons();
    }

    /// <summary>
    /// Progress tick during a scan: statistics and the current path every tick, heavier work less
    /// often.
    /// </summary>
    private void Timer_Tick(object? sender, EventArgs e)
    {
        if (_scanner is null || _root is null) return;
        _tick++;
        UpdateStats();
        var s = _scanner;
        // The scanner is captured, so this status keeps reading the same scan's current path if it
        // is built again later.
        SetStatus(() => Loc.F("Scanning", s.CurrentPath ?? s.Root.FullPath));

        // The map and the tree do not need to be rebuilt quickly — once a second is enough to see it working.
        if (_tick % 5 == 0)
        {
            RebuildRows();
            Map.Redraw();
            UpdateMapHeader();
        }
        else
        {
            // Otherwise only the row texts are refreshed — far cheaper than rebuilding the tree.
            foreach (var r in _rows)
                r.Refresh();
        }
    }

    private void UpdateStats()
    {
        if (_root is null || _scanner is null)
        {
            StatsText.Text = "";
            return;
        }
        // The skipped-items note appears only when the scanner recorded errors.
        var secs = _watch.Elapsed.TotalSeconds;
        var skipped = _scanner.Errors > 0 ? Loc.F("StatsBlocked", FileOps.FormatCount(_scanner.Errors)) : "";
        // Interlocked.Read reads each 64-bit total as one atomic value.
        StatsText.Text = Loc.F("Stats", FileOps.FormatSize(Interlocked.Read(ref _root.Size)),
            FileOps.FormatCount(Interlocked.Read(ref _root.FileCount)),
            FileOps.FormatCount(Interlocked.Read(ref _root.DirCount)), secs) + skipped;
    }

    /// <summary>
    /// Runs once after a scan ends, finished or stopped, and fills everything that needs the full
    /// result.
    /// </summary>
    private void OnScanFinished(bool cancelled)
    {
        if (_root is null || _scanner is null) return;

        _scanStopped = cancelled;
        UpdateStats();
        RebuildRows();
        Map.SetRoot(Map.Root ?? _root);
        UpdateMapHeader();
        LoadTopFiles();
        LoadInsights();

        var secs = _watch.Elapsed.TotalSeconds;
        var files = Interlocked.Read(ref _root.FileCount);
        // Files per second; the minimum of 0.001 s avoids dividing by zero. Example: 120,000 files
        // in 4 s gives 30,000.
        var rate = FileOps.FormatCount((long)(files / Math.Max(secs, 0.001)));
        // Suggests elevation only when items were blocked and the window is not already elevated.
        var hintAdmin = _scanner.Errors > 0 && !_isAdmin;
        SetStatus(() => cancelled
            ? Loc.F("ScanStopped", secs)
            : Loc.F("ScanDone", secs, rate) + (hintAdmin ? Loc.T("ScanDoneBlocked") : ""));

        // Selects the root row if nothing is selected yet.
        if (_rows.Count > 0 && Tree.SelectedItem is null)
            Tree.SelectedIndex = 0;
        FocusSelectedRow();
    }

    private void FocusSelectedRow()
    {
        // UpdateLayout makes sure the row's container exists before focusing it. Without a
        // container the list itself gets focus.
        Tree.UpdateLayout();
        if (Tree.SelectedIndex >= 0 && Tree.ItemContainerGenerator.ContainerFromIndex(Tree.SelectedIndex) is ListViewItem lvi)
        {
            lvi.Focus();
            return;
        }
        Tree.Focus();
    }

    // ---- administrator ----

    private static bool IsAdministrator()
    {
        // Any failure while checking counts as not an administrator.
        try
        {
            var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(id)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    private void Admin_Click(object sender, RoutedEventArgs e)
    {
        // The scanned folder is passed on, in quotes. A trailing backslash is doubled so it does
        // not escape the closing quote: "C:\" is passed as "C:\\".
        var path = _root?.FullPath;
        var args = path is null
            ? ""
            : "\"" + path + (path.EndsWith('\\') ? "\\" : "") + "\"";

        // The running executable is restarted elevated; a packaged app also tries its execution alias.
        var candidates = new List<string> { Environment.ProcessPath! };
        // A packaged app also tries its command alias when the executable path cannot be started.
        if (IsPackaged())
            candidates.Add("diskat.exe");

        foreach (var file in candidates)
        {
            try
            {
                // The "runas" verb with shell execute asks for elevation. Once the new process
                // starts, this window closes.
                Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true, Verb = "runas" });
                Close();
                return;
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
            {
                return;                                     // the user denied the UAC prompt
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // This candidate could not be started — try the next one.
            }
        }
    }

    // ERROR_CANCELLED comes from a declined UAC prompt; GetCurrentPackageFullName returns
    // APPMODEL_ERROR_NO_PACKAGE when the process has no package identity.
    private const int ErrorCancelled = 1223;
    private const int AppModelErrorNoPackage = 15700;

    /// <summary>
    /// Win32 call that reports the package identity of the running process.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder? packageFullName);

    private static bool IsPackaged()
    {
        try
        {
            // With a zero length and no buffer, any result other than the "no package" code counts
            // as packaged.
            int length = 0;
            return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
        }
        catch
        {
            // A failed call counts as not packaged.
            return false;
        }
    }
}
