/*
 * Exports the finished scan as a PDF report or as CSV tables, runs those exports for a
 * command-line scan, and builds the "More" menu with update checks and settings. Each export first
 * checks CanExport and asks for a save path unless a target was passed in. Data that reads the
 * live tree or the lists is gathered on the UI thread. The file writing is then handed to
 * RunExportAsync, which shows the busy overlay, runs the work on its own STA thread and reports
 * the outcome. The `open` flag tells an interactive export (open the file, show a dialog on
 * failure) from a command-line one (no file opened, failure shown in the status bar). CsvWriter
 * writes culture-aware cells that spreadsheet programs can split.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Diskat.Core;
using Diskat.UI;

namespace Diskat;

public partial class MainWindow
{
    // ---------------- exports (PDF, CSV) ----------------

    private bool CanExport => _root is not null && _scanner is not null && !IsBusy;

    // Suggested file name: the scanned folder's name (the drive letter for a drive root)
    // with invalid characters replaced, plus a timestamp.
    private string DefaultExportName(string ext)
    {
        // A drive root such as "C:\" is at most three characters and becomes just "C". A deeper
        // folder such as "D:\Data\Photos\" has its trailing backslash trimmed first, so that
        // GetFileName returns "Photos" and not an empty string.
        var folder = _root!.FullPath;
        var label = folder.Length <= 3 ? folder[..1] : Path.GetFileName(folder.TrimEnd('\\'));
        // Any character Windows forbids in a file name is turned into '_', so the suggested name
        // can always be saved.
        foreach (var c in Path.GetInvalidFileNameChars())
            label = label.Replace(c, '_');
        return $"Diskat-{label}-{DateTime.Now:yyyyMMdd-HHmm}{ext}";
    }

    /// <summary>
    /// Returns null when the dialog is cancelled, and every caller treats null as "export nothing".
    /// The dialog starts in Documents, asks before overwriting and adds the extension if the user
    /// leaves it off.
    /// </summary>
    private string? AskSavePath(string title, string filter, string ext)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = title,
            Filter = filter,
            DefaultExt = ext,
            AddExtension = true,
            OverwritePrompt = true,
            FileName = DefaultExportName(ext),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // ShowDialog returns a nullable bool, and only an explicit true counts as confirmed.
        return dlg.ShowDialog(this) == true ? dlg.FileName : null;
    }

    /// <summary>
    /// Shared wrapper for every export. It returns true only when the work delegate finished
    /// without throwing, which RunCommandLineAsync folds into its exit code.
    /// </summary>
    private async Task<bool> RunExportAsync(string busyText, string path, Action work, bool open = true)
    {
        // SetBusy comes first so that IsBusy turns true at once. That disables CanExport and the
        // delete buttons, so a second export or a delete cannot start while the file is being
        // written.
        SetBusy(true);
        BusyText.Text = busyText;
        BusyOverlay.Visibility = Visibility.Visible;
        try
        {
            // The await resumes on the UI thread, which is why the status text and the shell open
            // that follow may touch WPF objects.
            await RunStaAsync(work);
            SetStatus(() => Loc.F("ExportSaved", path));
            // Only interactive exports open the written file with its associated program.
            if (open) FileOps.OpenWithShell(path);
            return true;
        }
        catch (Exception ex) when (open)
        {
            // Interactive failure: reported in a dialog.
            MessageBox.Show(this, Loc.F("ExportFailed", ex.Message), "Diskat", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        catch (Exception ex)                                           // Command-line exports report failures
        {                                                              // in the status bar instead of a dialog.
            // Command-line failure: shown in the status bar only, so an unattended run is never
            // stopped by a modal box.
            SetStatus(() => Loc.F("ExportFailed", ex.Message));
            return false;
        }
        finally
        {
            // Runs on success and on both failure paths, so the overlay is always hidden and the
            // busy flag always released.
            BusyOverlay.Visibility = Visibility.Collapsed;
            SetBusy(false);
        }
    }

    // Rendering with WPF objects needs an STA thread, so the export work runs on a dedicated one.
    private static Task RunStaAsync(Action work)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the export
        // thread when SetResult or SetException is called.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Each export gets a fresh thread. As a background thread it does not keep the process
        // alive when the application shuts down.
        var t = new Thread(() =>
        {
            // An exception is moved into the task instead of ending the thread, so it reaches
            // RunExportAsync's catch blocks.
            try { work(); tcs.SetResult(); }
            catch (Exception ex) { tcs.SetException(ex); }
        })
        { IsBackground = true, Name = "Export" };
        // The apartment state has to be set before Start, or the thread would run as MTA.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return tcs.Task;
    }

    /// <summary>
    /// A null target means an interactive export with a save dialog. A path means a command-line
    /// export written straight to that file.
    /// </summary>
    private async Task<bool> ExportPdfAsync(string? target = null)
    {
        if (!CanExport) return false;

        var path = target ?? AskSavePath(Loc.T("PdfSaveTitle"), "PDF (*.pdf)|*.pdf", ".pdf");
        if (path is null) return false;

        ReportData data;
        try
        {
            // A failure while gathering is reported in a dialog even for command-line runs, since
            // it happens before RunExportAsync is reached.
            data = CollectReportData();                            // collected on the UI thread; the export thread only writes it
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.F("ExportFailed", ex.Message), "Diskat", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        // PdfReport.Save gets only the ReportData built here, so the export thread does not read
        // the tree or the lists.
        return await RunExportAsync(Loc.T("PdfCreating"), path, () => PdfReport.Save(data, path), open: target is null);
    }

    // Scan from the command line, write the requested exports and quit if asked to;
    // the exit code tells whether every export succeeded.
    private async Task RunCommandLineAsync(CommandLine cli)
    {
        // StartScanAsync can return without scanning, for example when the path does not exist or
        // another operation is busy.
        await StartScanAsync(cli.ScanPath!);
        // Checks that the root now loaded is the one that was asked for, comparing full paths
        // without trailing backslashes and ignoring case ("c:\data\" matches "C:\Data"). If they
        // differ, the method returns without exporting and without quitting.
        if (_root is null || !string.Equals(_root.FullPath.TrimEnd('\\'), Path.GetFullPath(cli.ScanPath!).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase))
            return;

        // `&=` on a bool does not short-circuit, so every requested export still runs after an
        // earlier one fails, and a single false makes the exit code 1.
        var ok = true;
        if (cli.PdfPath is not null)
            ok &= await ExportPdfAsync(cli.PdfPath);
        if (cli.FoldersCsvPath is not null)
            ok &= await ExportFoldersCsvAsync(cli.FoldersCsvPath);
        if (cli.FilesCsvPath is not null)
        {
            // The files CSV takes whatever the list shows at that point. An empty or missing list
            // makes ExportFilesCsvAsync return false, which counts as a failed export.
            var files = (TopFiles.ItemsSource as IEnumerable<TopFileVM>)?.ToList() ?? new List<TopFileVM>();
            ok &= await ExportFilesCsvAsync(files, Loc.T("CsvFilesTitle"), cli.FilesCsvPath);
        }

        // The exit code is 0 only when every requested export succeeded.
        if (cli.Quit)
            Application.Current.Shutdown(ok ? 0 : 1);
    }

    // Gathers everything the PDF report needs.
    private ReportData CollectReportData()
    {
        // Both fields are non-null here because every caller has checked CanExport.
        var root = _root!;
        var scanner = _scanner!;

        // Takes the root's direct subfolders that have any size. Interlocked.Read reads the 64-bit
        // size as one atomic value; the last argument false marks a real folder.
        var folders = root.Children
            .Where(c => Interlocked.Read(ref c.Size) > 0)
            .Select(c => new ReportFolder(c.Name, c.Size, c.FileCount, c.AccessDenied || c.BadName, false))
            .ToList();
        // Files lying directly in the scanned folder become one extra entry with an empty name and
        // the flag set to true, so they can compete for the top places.
        if (root.OwnSize > 0)
            folders.Add(new ReportFolder("", root.OwnSize, root.OwnFiles, false, true));
        // Only the 15 largest entries, counting that loose-files entry, go into the report.
        folders = folders.OrderByDescending(f => f.Size).Take(15).ToList();

        // Uses the top-files list from the scan, not a search result that may be on screen, and
        // keeps at most 25 entries.
        var files = (_topList ?? new ObservableCollection<TopFileVM>())
            .Take(25)
            .Select(f => new ReportFile(f.Name, f.Folder, f.Size, f.LastWriteUtc))
            .ToList();

        string? drive = null;
        long driveTotal = 0, driveFree = 0;
        try
        {
            var pathRoot = Path.GetPathRoot(root.FullPath);
            // A path root starting with two backslashes is a network share, which gets no drive
            // line in the report.
            if (!string.IsNullOrEmpty(pathRoot) && !pathRoot.StartsWith(@"\\", StringComparison.Ordinal))
            {
                var info = new DriveInfo(pathRoot);                 // network shares (UNC) have no drive line
                // A drive that is not ready leaves drive null and both totals at zero.
                if (info.IsReady)
                {
                    drive = info.Name.TrimEnd('\\');
                    driveTotal = info.TotalSize;
                    driveFree = info.TotalFreeSpace;
                }
            }
        }
        catch { }                                                      // Disconnected drive — the report simply leaves it out.

        // The treemap and logo are rendered here, still on the UI thread. The report also carries
        // _statsStale, so it can say whether the tree changed after the scan.
        return new ReportData(
            root.FullPath,
            scanner.StartedUtc.ToLocalTime(),
            _watch.Elapsed.TotalSeconds,
            _scanStopped,
            Interlocked.Read(ref root.Size),
            Interlocked.Read(ref root.FileCount),
            Interlocked.Read(ref root.DirCount),
            scanner.Errors,
            _statsStale,
            drive,
            driveTotal,
            driveFree,
            PdfReport.RenderTreemap(root, 760, 440),
            PdfReport.RenderLogo(),
            folders,
            files,
            scanner.GetFileTypes(),
            scanner.GetAgeBuckets(),
            Updater.CurrentVersion.ToString());
    }

    // One row per folder in tree order (depth first, larger folders first); sizes and counts as plain numbers.
    // The headers come from the resources.
    private async Task<bool> ExportFoldersCsvAsync(string? target = null)
    {
        // Same guard and save-path flow as the PDF export, but the whole tree walk runs on the
        // export thread.
        if (!CanExport) return false;

        var path = target ?? AskSavePath(Loc.T("CsvFoldersTitle"), "CSV (*.csv)|*.csv", ".csv");
        if (path is null) return false;

        // The root is captured once, so the walk keeps using this tree even if _root is replaced
        // while the file is written.
        var root = _root!;
        return await RunExportAsync(Loc.T("CsvCreating"), path, () =>
        {
            // `using` closes the file even when a write throws, and the exception then goes on to
            // RunExportAsync.
            using var w = new CsvWriter(path);
            w.Row(Loc.T("CsvPath"), Loc.T("CsvSizeBytes"), Loc.T("CsvSize"), Loc.T("CsvFiles"),
                  Loc.T("CsvFolders"), Loc.T("CsvPercentParent"), Loc.T("CsvModified"), Loc.T("CsvLevel"), Loc.T("CsvNote"));

            // Depth-first walk with an explicit stack, so a deep tree cannot overflow the call
            // stack.
            var stack = new Stack<(DirNode Node, int Level)>();
            stack.Push((root, 0));
            while (stack.Count > 0)
            {
                var (node, level) = stack.Pop();
                // The root has no parent and is measured against itself, which gives 100 %.
                var parentSize = node.Parent?.Size ?? node.Size;
                // Example: a 250 MB folder inside a 1,000 MB parent gives 25.0. A parent of size
                // zero also yields 100 instead of dividing by zero.
                var pct = parentSize > 0 ? node.Size * 100.0 / parentSize : 100.0;
                // A link is labelled as a link even when it is also blocked. A blocked or badly
                // named folder gets the blocked note, and any other folder gets none.
                var note = node.IsLink ? Loc.T("CsvLink") : node.AccessDenied || node.BadName ? Loc.T("CsvBlocked") : "";
                // The percentage is a double, so CsvWriter formats it in the culture's style. The
                // modified time is a DateTime and follows the date rule in CsvWriter.
                w.Row(node.FullPath, node.Size, FileOps.FormatSize(node.Size), node.FileCount, node.DirCount,
                      Math.Round(pct, 2), node.LastWriteUtc.ToLocalTime(), level, note);
                // Children are pushed smallest first so that the largest is popped first. Sizes 5,
                // 20 and 10 are pushed as 5, 10, 20, and the 20 folder is written next.
                foreach (var child in node.Children.OrderBy(c => c.Size))
                    stack.Push((child, level + 1));
            }
        }, open: target is null);
    }

    /// <summary>
    /// Returns false without asking for a path when the list is empty.
    /// </summary>
    private async Task<bool> ExportFilesCsvAsync(IReadOnlyList<TopFileVM> files, string title, string? target = null)
    {
        if (!CanExport || files.Count == 0) return false;

        var path = target ?? AskSavePath(title, "CSV (*.csv)|*.csv", ".csv");
        if (path is null) return false;

        var snapshot = files.ToList();                         // the list may change while the export runs
        return await RunExportAsync(Loc.T("CsvCreating"), path, () =>
        {
            using var w = new CsvWriter(path);
            w.Row(Loc.T("CsvPath"), Loc.T("CsvName"), Loc.T("CsvFolder"),
                  Loc.T("CsvSizeBytes"), Loc.T("CsvSize"), Loc.T("CsvModified"));
            foreach (var f in snapshot)
                w.Row(f.Path, f.Name, f.Folder, f.Size, FileOps.FormatSize(f.Size), f.LastWriteUtc.ToLocalTime());
        }, open: target is null);
    }

    // ---- the "More" menu: export + updates ----

    private void MoreBtn_Click(object sender, RoutedEventArgs e)
    {
        // The menu is built fresh on every click, so each enabled state and checkmark reflects the
        // moment it opens.
        var menu = new ContextMenu { PlacementTarget = MoreBtn, Placement = PlacementMode.Bottom };

        var exportPdf = new MenuItem { Header = Loc.T("MenuExportPdf"), IsEnabled = CanExport };
        exportPdf.Click += (_, _) => _ = ExportPdfAsync();
        menu.Items.Add(exportPdf);

        var exportFolders = new MenuItem { Header = Loc.T("MenuExportFolders"), IsEnabled = CanExport };
        exportFolders.Click += (_, _) => _ = ExportFoldersCsvAsync();
        menu.Items.Add(exportFolders);

        // The files export takes what the list shows: the top files or the current search result.
        var topList = TopFiles.ItemsSource as IEnumerable<TopFileVM>;
        var exportFiles = new MenuItem
        {
            Header = Loc.T("MenuExportFiles"),
            IsEnabled = CanExport && topList?.Any() == true,
        };
        // ToList copies the list at click time, and ExportFilesCsvAsync copies it again before
        // writing.
        exportFiles.Click += (_, _) => _ = ExportFilesCsvAsync(topList!.ToList(), Loc.T("CsvFilesTitle"));
        menu.Items.Add(exportFiles);

        menu.Items.Add(new Separator());

        // Disabled while an update check is running; CheckForUpdatesAsync also guards on the same
        // flag.
        var update = new MenuItem { Header = Loc.T("MenuCheckUpdates"), IsEnabled = !_checkingUpdates };
        update.Click += (_, _) => _ = CheckForUpdatesAsync(userInitiated: true);
        menu.Items.Add(update);

        // A packaged install is updated by the Store and has no shell entry of its own.
        if (!Updater.IsPackaged)
        {
            var auto = new MenuItem
            {
                Header = Loc.T("MenuAutoUpdate"),
                IsCheckable = true,
                IsChecked = Settings.Current.CheckForUpdatesOnStartup,
            };
            // A checkable MenuItem flips IsChecked before raising Click, so the handler stores the
            // new state and saves the settings straight away.
            auto.Click += (_, _) =>
            {
                Settings.Current.CheckForUpdatesOnStartup = auto.IsChecked;
                Settings.Current.Save();
            };
            menu.Items.Add(auto);

            // Explorer context-menu entry.
            var shell = new MenuItem
            {
                Header = Loc.T("MenuShellEntry"),
                IsCheckable = true,
                IsChecked = ShellIntegration.IsInstalled,
            };
            // IsChecked already holds the new state here, so checking installs the Explorer entry
            // and unchecking removes it.
            shell.Click += (_, _) =>
            {
                try
                {
                    if (shell.IsChecked) ShellIntegration.Install(Loc.T("ShellVerb"));
                    else ShellIntegration.Uninstall();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, Loc.F("ShellFailed", ex.Message), "Diskat", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            menu.Items.Add(new Separator());
            menu.Items.Add(shell);
        }

        menu.Items.Add(new Separator());
        var about = new MenuItem { Header = Loc.T("MenuAbout") };
        about.Click += (_, _) => MessageBox.Show(this, Loc.F("AboutText", Updater.CurrentVersion), "Diskat", MessageBoxButton.OK, MessageBoxImage.Information);
        menu.Items.Add(about);

        // Opens the menu below the button; nothing keeps it after it closes.
        menu.IsOpen = true;
    }

    /// <summary>
    /// Checks run one at a time. A check the user did not start stays silent and shows only the
    /// dialog for an available update; a user-started check also reports "up to date" and any
    /// failure.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool userInitiated)
    {
        if (_checkingUpdates) return;
        if (Updater.IsPackaged)
        {
            // A packaged install is updated by the Store.
            if (userInitiated)
                MessageBox.Show(this, Loc.T("UpdStore"), "Diskat", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _checkingUpdates = true;

        // _status is a function, so the restored text is built again in the current language.
        var previous = _status;
        if (userInitiated)
            SetStatus(() => Loc.T("UpdChecking"));

        try
        {
            // A null result means no newer version was found.
            var check = await Updater.CheckAsync();

            if (userInitiated)
                SetStatus(previous);                             // restore the status shown before the check

            if (check is not null)
                UpdateDialog.Show(this, check);
            else if (userInitiated)
                MessageBox.Show(this, Loc.F("UpdUpToDate", Updater.CurrentVersion), "Diskat", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            if (userInitiated)
            {
                SetStatus(previous);
                MessageBox.Show(this, Loc.F("UpdCheckFailed", ex.Message), "Diskat", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            // Cleared in finally, so a failed check does not block later ones.
            _checkingUpdates = false;
        }
    }

    /// <summary>
    /// Startup check: skipped when turned off in settings, for packaged installs, and when the last
    /// check stored in settings is recent.
    /// </summary>
    private void MaybeCheckForUpdatesOnStartup()
    {
        var s = Settings.Current;
        if (!s.CheckForUpdatesOnStartup) return;
        if (Updater.IsPackaged) return;              // the Store handles this one
        // Example: a last check 10 hours ago skips this start; one 21 hours ago runs a silent
        // check.
        if (s.LastUpdateCheckUtc is { } last && DateTime.UtcNow - last < TimeSpan.FromHours(20)) return;
        _ = CheckForUpdatesAsync(userInitiated: false);
    }

    // CSV with a BOM and the culture's list separator, so spreadsheet programs split the columns.
    private sealed class CsvWriter : IDisposable
    {
        /// <summary>
        /// Holds the open output file for the writer's lifetime; Dispose releases it.
        /// </summary>
        private readonly StreamWriter _w;
        /// <summary>
        /// Cell separator chosen once from the current culture.
        /// </summary>
        private readonly string _sep;

        public CsvWriter(string path)
        {
            // false overwrites any existing file. UTF8Encoding(true) writes the byte order mark,
            // so spreadsheet programs read the file as UTF-8.
            _w = new StreamWriter(path, false, new UTF8Encoding(true));
            var sep = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
            // Falls back to a comma when the culture defines no list separator.
            _sep = string.IsNullOrEmpty(sep) ? "," : sep;
        }

        /// <summary>
        /// Writes the cells joined by the separator and ends each row with CRLF. Whole numbers go
        /// out unquoted in invariant form (e.g. 1048576), doubles are formatted with up to two
        /// decimals in the culture's style and quoted, DateTimes before 1980 are left empty, and
        /// all other text is quoted.
        /// </summary>
        public void Row(params object[] cells)
        {
            for (int i = 0; i < cells.Length; i++)
            {
                if (i > 0) _w.Write(_sep);
                _w.Write(Cell(cells[i]));
            }
            _w.Write("\r\n");
        }

        // Whole numbers and dates are culture-neutral; fractions follow the culture; text is quoted.
        private static string Cell(object? v) => v switch
        {
            null => "",
            long or int => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
            double d => Quote(d.ToString("0.##", CultureInfo.CurrentCulture)),
            DateTime t => t.Year < 1980 ? "" : t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            _ => Quote(v.ToString() ?? ""),
        };

        /// <summary>
        /// Example: "=SUM(A1)" becomes "'=SUM(A1)" before quoting. "-12,5" in a culture that reads
        /// it as a number stays as it is. Embedded quotes are doubled, so a"b is written as "a""b".
        /// </summary>
        private static string Quote(string s)
        {
            // Text starting like a formula is defused unless it is a plain number.
            if (s.Length > 0 && (s[0] is '+' or '-' or '=' or '@')
                && !double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out _))
                s = "'" + s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Disposing the StreamWriter flushes the buffered text and closes the file.
        /// </summary>
        public void Dispose() => _w.Dispose();
    }
}
