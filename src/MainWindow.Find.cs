/*
 * Runs file searches over the scanned folder and fills the Types and Ages insight tabs. The filter
 * combos are indexes into parallel value arrays. RunFindAsync reads them, runs FileFinder.Find on
 * a pool thread and shows a live count from a DispatcherTimer. On success the result list takes
 * the place of the top-files list until it is cleared. _findCts is set while a search runs: it
 * blocks a second search and switches the search button to "Stop". The insight tabs read the
 * scanner's file-type and age tables, and double-clicking or using a row's menu turns that row
 * into a search.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Diskat.Core;
using Diskat.UI;

namespace Diskat;

public partial class MainWindow
{
    // ---------------- find ----------------

    // Search filters: minimum size and minimum age in days.
    private static readonly long[] FindSizes = { 0, 1L << 20, 10L << 20, 100L << 20, 1L << 30 };
    /// <summary>
    /// These labels pair with FindSizes by index. Index 0 shows the localized "any size" text
    /// instead of its empty label, and 1L &lt;&lt; 20 is 1,048,576 bytes, the "1 MB" entry.
    /// </summary>
    private static readonly string[] FindSizeLabels = { "", "1 MB", "10 MB", "100 MB", "1 GB" };
    /// <summary>
    /// Zero means no age filter. The combo shows the resource texts FindAge0 to FindAge5, one per
    /// entry.
    /// </summary>
    private static readonly int[] FindAgeDays = { 0, 30, 182, 365, 730, 1825 };

    /// <summary>
    /// True when the finder found more matches than it returned, so the info line can mention the
    /// cap.
    /// </summary>
    private bool _searchCapped;

    /// <summary>
    /// Non-null exactly while a search is running. Only the search that created it clears it again.
    /// </summary>
    private CancellationTokenSource? _findCts;

    // Upper limit of search results kept.
    private const int MaxFindResults = 5000;
    // File rows listed per folder in the tree; the rest is folded into one summary row.
    private const int MaxFilesPerFolder = 1000;

    // Fills the filter combos in the current language, keeps the selection, and widens them
    // to fit the longest entry.
    private void InitFindFilters()
    {
        // Replacing ItemsSource drops the selection, so the old indexes are read first. Math.Max
        // turns "nothing selected" (-1) into 0.
        var sizeI = Math.Max(0, FindSize.SelectedIndex);
        var ageI = Math.Max(0, FindAge.SelectedIndex);

        // Example: index 2 becomes the FindSizeMin text filled with "10 MB".
        FindSize.ItemsSource = FindSizeLabels.Select((l, i) => i == 0 ? Loc.T("FindSizeAny") : Loc.F("FindSizeMin", l)).ToList();
        FindAge.ItemsSource = FindAgeDays.Select((_, i) => Loc.T("FindAge" + i)).ToList();
        FindSize.SelectedIndex = sizeI;
        FindAge.SelectedIndex = ageI;

        // The minimum widths keep short translations from shrinking the combos below a usable
        // size.
        FitComboWidth(FindSize, 110);
        FitComboWidth(FindAge, 130);

        // Without a search the hint is shown; with one, the result line is rebuilt in the new
        // language.
        if (_searchList is null) FindInfo.Text = Loc.T("FindTopHint");
        else UpdateFindInfo();
        // Keeps the search button's text in line with whether a search is running, for example
        // after a language change.
        FindBtn.Content = Loc.T(_findCts is not null ? "FindStop" : "FindSearch");
    }

    private void FitComboWidth(ComboBox box, double min)
    {
        // Each entry is measured with the combo's own font at the window's current DPI, so the
        // width fits what is drawn.
        var typeface = new System.Windows.Media.Typeface(box.FontFamily, box.FontStyle, box.FontWeight, box.FontStretch);
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double widest = 0;
        foreach (var item in box.Items)
        {
            var ft = new System.Windows.Media.FormattedText(
                item?.ToString() ?? "", CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight,
                typeface, box.FontSize, System.Windows.Media.Brushes.Black, dpi);
            widest = Math.Max(widest, ft.WidthIncludingTrailingWhitespace);
        }
        // Room for the padding and the drop-down arrow.
        box.Width = Math.Max(min, Math.Ceiling(widest) + 52);
    }

    /// <summary>
    /// The watermark hint shows only while the text box is empty.
    /// </summary>
    private void FindText_TextChanged(object sender, TextChangedEventArgs e) =>
        FindTextHint.Visibility = FindText.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void FindText_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { _ = RunFindAsync(); e.Handled = true; }
    }

    // The same button starts a search and stops a running one.
    private void FindSearch_Click(object sender, RoutedEventArgs e)
    {
        // Stop only cancels. RunFindAsync's finally clears _findCts and resets the button text.
        if (_findCts is not null) { _findCts.Cancel(); return; }
        _ = RunFindAsync();
    }

    private void FindClear_Click(object sender, RoutedEventArgs e)
    {
        // Cancels a running search and shows the top-files list again.
        _findCts?.Cancel();
        ShowTopList();
    }

    private void ShowTopList()
    {
        // A null _searchList is the "no search on screen" state that LoadTopFiles, UpdateFindInfo
        // and RunFindAsync check.
        _searchList = null;
        TopFiles.ItemsSource = _topList;
        FindClearBtn.Visibility = Visibility.Collapsed;
        FindInfo.Text = Loc.T("FindTopHint");
    }

    private void UpdateFindInfo()
    {
        // Example: 5,000 results from a larger total give the count, the summed size and the note
        // about the 5,000 cap.
        if (_searchList is null) return;
        if (_searchList.Count == 0) { FindInfo.Text = Loc.T("FindNone"); return; }
        var info = Loc.F("FindResult", FileOps.FormatCount(_searchList.Count),
                         FileOps.FormatSize(_searchList.Sum(f => f.Size)));
        if (_searchCapped) info += " " + Loc.F("FindCapped", FileOps.FormatCount(MaxFindResults));
        FindInfo.Text = info;
    }

    private async Task RunFindAsync()
    {
        // Only one search at a time, only after a scan, and never while a scan is still running.
        if (_findCts is not null) return;
        if (_root is null) return;
        if (IsScanning) { MessageBox.Show(this, Loc.T("MsgWaitScan"), "Diskat", MessageBoxButton.OK, MessageBoxImage.Information); return; }

        var patterns = FileFinder.ParsePatterns(FindText.Text);
        // Math.Max keeps a -1 selection from indexing outside the array.
        var minSize = FindSizes[Math.Max(0, FindSize.SelectedIndex)];
        var days = FindAgeDays[Math.Max(0, FindAge.SelectedIndex)];
        // Example: 365 days gives a cutoff one year before now. Zero days gives DateTime.MaxValue,
        // a cutoff no write time can pass.
        var olderThan = days > 0 ? DateTime.UtcNow.AddDays(-days) : DateTime.MaxValue;
        // The finder gets a plain path string and does not touch the node tree.
        var root = _root.FullPath;
        var scanRoot = _root;                                    // a result for an older scan is discarded

        var cts = new CancellationTokenSource();
        _findCts = cts;
        FindBtn.Content = Loc.T("FindStop");

        // The counter is shared with the worker. Every 200 ms the timer reads its Found field with
        // Volatile.Read to show progress.
        var counter = new FileFinder.Counter();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += (_, _) => FindInfo.Text = Loc.F("FindSearching", FileOps.FormatCount(Volatile.Read(ref counter.Found)), root);
        FindInfo.Text = Loc.F("FindSearching", "0", root);
        timer.Start();

        try
        {
            // The finder itself stops at MaxFindResults entries and observes the token for
            // cancellation.
            var result = await Task.Run(() => FileFinder.Find(root, patterns, minSize, olderThan, MaxFindResults, counter, cts.Token));
            // If a new scan replaced the root during the search, the result is dropped; the
            // finally block still runs.
            if (!ReferenceEquals(scanRoot, _root)) return;

            _searchList = new ObservableCollection<TopFileVM>(
                result.Files.Select(f => new TopFileVM { Path = f.Path, Size = f.Size, LastWriteUtc = f.LastWriteUtc }));
            // Total counts every match, while Files holds at most MaxFindResults of them.
            _searchCapped = result.Total > result.Files.Count;
            TopFiles.ItemsSource = _searchList;
            FindClearBtn.Visibility = Visibility.Visible;
            UpdateFindInfo();
        }
        catch (OperationCanceledException)
        {
            // After a cancel, the info line goes back to whatever list is on screen.
            if (_searchList is null) FindInfo.Text = Loc.T("FindTopHint");
            else UpdateFindInfo();
        }
        catch (Exception ex)
        {
            // Any other error leaves the current list in place and shows the message in the info
            // line.
            FindInfo.Text = Loc.F("FindFailed", ex.Message);
        }
        finally
        {
            // The progress timer stops on every outcome.
            timer.Stop();
            // ResetFind may have cleared _findCts and a new search may have started, so only this
            // search's own source is cleared, and the button stays "Stop" while that search runs.
            if (ReferenceEquals(_findCts, cts)) _findCts = null;
            FindBtn.Content = Loc.T(_findCts is not null ? "FindStop" : "FindSearch");
        }
    }

    /// <summary>
    /// Called when a new scan starts. _findCts is cleared at once, so a new search can begin while
    /// the old one is still ending, and the old top list is dropped.
    /// </summary>
    private void ResetFind()
    {
        _findCts?.Cancel();
        _findCts = null;
        _topList = null;
        ShowTopList();
    }

    // ---------------- insights ----------------

    private static readonly Color[] TypeColors =
    {
        Color.FromRgb(79, 141, 245), Color.FromRgb(47, 181, 156), Color.FromRgb(108, 184, 74),
        Color.FromRgb(242, 177, 46), Color.FromRgb(240, 127, 60), Color.FromRgb(229, 86, 91),
        Color.FromRgb(217, 92, 168), Color.FromRgb(155, 108, 224), Color.FromRgb(92, 107, 216),
        Color.FromRgb(46, 168, 214), Color.FromRgb(163, 184, 53), Color.FromRgb(176, 122, 82),
    };
    /// <summary>
    /// Bucket colours are picked modulo the array length, so buckets beyond six reuse colours from
    /// the start.
    /// </summary>
    private static readonly Color[] AgeColors =
    {
        Color.FromRgb(47, 111, 237), Color.FromRgb(46, 168, 214), Color.FromRgb(47, 181, 156),
        Color.FromRgb(163, 184, 53), Color.FromRgb(242, 177, 46), Color.FromRgb(240, 127, 60),
    };
    /// <summary>
    /// One shared grey for every file type past the twelve that get their own colour in TypeColors.
    /// </summary>
    private static readonly Brush OtherTypes = Frozen(new SolidColorBrush(Color.FromRgb(142, 154, 175)));

    /// <summary>
    /// A frozen brush is read-only and can be shared across threads and list rows, which the static
    /// OtherTypes brush relies on.
    /// </summary>
    private static Brush Frozen(Brush b)
    {
        b.Freeze();
        return b;
    }

    private static Brush BrushOf(Color c) => Frozen(new SolidColorBrush(c));

    /// <summary>
    /// The note text tells "no scan yet" apart from "scan running or not finished".
    /// </summary>
    private void ClearInsights()
    {
        TypesList.ItemsSource = null;
        AgesList.ItemsSource = null;
        AgesStrip.Children.Clear();
        AgesStrip.ColumnDefinitions.Clear();
        TypesNote.Text = AgesNote.Text = _root is null ? Loc.T("InsightsEmpty") : Loc.T("InsightsWait");
    }

    /// <summary>
    /// Insights are only filled once a scan has finished; otherwise the tabs are cleared.
    /// </summary>
    private void LoadInsights()
    {
        if (_scanner is null || _root is null || IsScanning)
        {
            ClearInsights();
            return;
        }

        var types = _scanner.GetFileTypes();
        var total = types.Sum(t => t.Size);
        // Rows keep the scanner's order. Example: 300 MB of a 1.2 GB total gives 25 %. A zero
        // total gives 0 for every row.
        TypesList.ItemsSource = types.Select((t, i) => new StatRowVM
        {
            Label = t.Extension.Length == 0 ? Loc.T("PdfNoExt") : t.Extension,
            Extension = t.Extension,
            Size = t.Size,
            Count = t.Count,
            Percent = total > 0 ? t.Size * 100.0 / total : 0,
            Swatch = i < TypeColors.Length ? BrushOf(TypeColors[i]) : OtherTypes,
        }).ToList();

        var ages = _scanner.GetAgeBuckets();
        var ageTotal = ages.Sum(a => a.Size);
        // The bucket index is stored so that FindOlder_Click can turn it into an age-filter index.
        AgesList.ItemsSource = ages.Select((a, i) => new StatRowVM
        {
            Label = Loc.T("Age" + i),
            Index = i,
            Size = a.Size,
            Count = a.Count,
            Percent = ageTotal > 0 ? a.Size * 100.0 / ageTotal : 0,
            Swatch = BrushOf(AgeColors[i % AgeColors.Length]),
        }).ToList();

        // The strip above the list: one bar per age bucket, as wide as its share.
        AgesStrip.Children.Clear();
        AgesStrip.ColumnDefinitions.Clear();
        // Each non-empty bucket gets a star-sized column in proportion to its bytes. Buckets of 3
        // GB and 1 GB give 3* and 1*, which is 75 % and 25 % of the width.
        for (int i = 0; i < ages.Count; i++)
        {
            // Empty buckets get no column at all.
            if (ages[i].Size <= 0) continue;
            AgesStrip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ages[i].Size, GridUnitType.Star) });
            var bar = new Border
            {
                Background = BrushOf(AgeColors[i % AgeColors.Length]),
                ToolTip = Loc.T("Age" + i) + ": " + FileOps.FormatSize(ages[i].Size),
            };
            // Because empty buckets are skipped, the bar goes into the column just added, not the
            // column numbered by the bucket.
            Grid.SetColumn(bar, AgesStrip.ColumnDefinitions.Count - 1);
            AgesStrip.Children.Add(bar);
        }

        UpdateInsightNotes();
    }

    private void UpdateInsightNotes()
    {
        // Does nothing until LoadInsights has set a list as TypesList's source.
        if (_root is null || TypesList.ItemsSource is not ICollection<StatRowVM> types) return;

        // After a delete or rescan the figures still come from the scan, and the notes say so.
        var stale = _statsStale ? " " + Loc.T("InsightsStale") : "";
        TypesNote.Text = Loc.F("TypesNote", FileOps.FormatCount(types.Count), _root.FullPath) + stale;
        AgesNote.Text = Loc.T("AgesNote") + stale;
    }

    private void TypesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Reacts only when the double-click landed inside a list item, not on the header or empty
        // space.
        if (e.OriginalSource is DependencyObject d && ItemsControl.ContainerFromElement(TypesList, d) is ListViewItem)
            FindType_Click(sender, e);
    }

    // Searches for all files of the selected type.
    private void FindType_Click(object sender, RoutedEventArgs e)
    {
        // Types without an extension cannot be searched this way, so the action does nothing for
        // them.
        if (TypesList.SelectedItem is not StatRowVM { Extension.Length: > 0 } row) return;

        // The search text is the extension with a leading wildcard, and the size and age filters
        // are reset so only the type limits the result.
        FindText.Text = "*" + row.Extension;
        FindSize.SelectedIndex = 0;
        FindAge.SelectedIndex = 0;
        RightTabs.SelectedItem = TopFilesTab;
        _ = RunFindAsync();
    }

    private void AgesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject d && ItemsControl.ContainerFromElement(AgesList, d) is ListViewItem)
            FindOlder_Click(sender, e);
    }

    // Searches for all files at least as old as the selected bucket.
    private void FindOlder_Click(object sender, RoutedEventArgs e)
    {
        if (AgesList.SelectedItem is not StatRowVM row) return;

        FindText.Text = "";
        FindSize.SelectedIndex = 0;
        // Bucket index i selects the i-th age filter. Example: bucket 3 selects FindAgeDays[3],
        // 365 days. Clamping keeps an extra bucket on the last filter.
        FindAge.SelectedIndex = Math.Clamp(row.Index, 0, FindAgeDays.Length - 1);
        RightTabs.SelectedItem = TopFilesTab;
        _ = RunFindAsync();
    }
}
