/*
 * Turns the DirNode tree into the flat row list the ListView shows, and handles expanding,
 * sorting, keyboard and mouse input and the link with the treemap. Row objects are cached in
 * _dirRows and _fileRows so that a rebuild reuses them. RebuildRows walks from the root through
 * expanded folders, and AppendChildren sorts each level with KeyOf and CompareKeys. Expand and
 * Collapse insert or remove rows in place inside PreserveView. PreserveView raises
 * _suppressSelection so that Tree_SelectionChanged does not move the map, while map clicks set
 * _selectingFromMap for the same reason.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Diskat.UI;
using Diskat.Core;

namespace Diskat;

public partial class MainWindow
{
    // ---------------- tree rows ----------------

    private static readonly string[] HeaderKeys =
        { "ColName", "ColSize", "ColPercent", "ColFiles", "ColFolders", "ColModified" };

    // Rows are cached per folder so expanding and re-sorting reuse the same objects.
    private void ResetTreeState()
    {
        // Drops every cached row when a new scan starts, so no row from the old tree is reused.
        _dirRows.Clear();
        _fileRows.Clear();
        _rows.ReplaceAll([]);
    }
    /// <summary>
    /// A cached row is reused only at the same depth; otherwise a new one replaces it. The node's
    /// expansion flag is copied into the row on every call, so the node decides.
    /// </summary>
    private Row GetDirRow(DirNode d, int depth)
    {
        if (!_dirRows.TryGetValue(d, out var r) || r.Depth != depth)
        {
            r = Row.ForDir(d, depth);
            _dirRows[d] = r;
        }
        r.IsExpanded = d.IsExpanded;
        return r;
    }

    /// <summary>
    /// Cached file rows are reused only at the same depth; an empty cached list is always reused.
    /// </summary>
    private List<Row> GetFileRows(DirNode dir, int depth)
    {
        if (_fileRows.TryGetValue(dir, out var cached))
            if (cached.Count == 0 || cached[0].Depth == depth) return cached;

        cached = new List<Row>();
        // A folder not yet scanned gets an empty list that is not cached, so its files are listed
        // once its scan is done.
        if (!dir.Scanned) return cached;

        if (dir.OwnFiles > 0)
        {
            // Files are read from disk at this point, not taken from the scan, and sorted largest
            // first.
            var items = FileOps.ListFiles(dir.FullPath);
            items.Sort((a, b) => b.Size.CompareTo(a.Size));
            // Example: 1,250 files give 1,000 file rows plus one summary row for the other 250
            // with their summed size.
            int shown = Math.Min(items.Count, MaxFilesPerFolder);
            for (int i = 0; i < shown; i++)
                cached.Add(Row.ForFile(dir, items[i], depth));
            if (items.Count > shown)
            {
                long restSize = 0;
                for (int i = shown; i < items.Count; i++) restSize += items[i].Size;
                cached.Add(Row.ForSummary(dir, items.Count - shown, restSize, depth));
            }
        }

        _fileRows[dir] = cached;
        return cached;
    }

    /// <summary>
    /// Precomputed sort key of one row: its group, the number for the sort column, and its name.
    /// </summary>
    private readonly record struct SortKey(int Group, long Num, string Name);

    // Sort key of a row: the summary row always comes last; when sorting by name, folders come
    // before files. Within a group the chosen column decides, then the name.
    private SortKey KeyOf(Row r)
    {
        // Groups: summary rows 2, so always last; with the name sort, files are 1 and folders 0;
        // otherwise everything is 0, so folders and files mix by size, date or count.
        int group = r.Kind == RowKind.Summary ? 2 : (_sortKey == "name" && r.Kind == RowKind.File ? 1 : 0);
        // Any other key, including "size", sorts by bytes. The name sort puts 0 here because names
        // are compared on their own.
        long num = _sortKey switch
        {
            "files" => r.FileCountValue,
            "dirs" => r.DirCountValue,
            "date" => r.TimeValue,
            "name" => 0,
            _ => r.SizeBytes,
        };
        return new SortKey(group, num, r.Name);
    }

    /// <summary>
    /// Name sort uses a culture-aware, case-insensitive comparison in the chosen direction. Other
    /// columns compare numbers in the chosen direction, and ties fall back to an ordinal name order
    /// that is always ascending.
    /// </summary>
    private int CompareKeys(SortKey a, SortKey b)
    {
        var c = a.Group.CompareTo(b.Group);
        if (c != 0) return c;

        if (_sortKey == "name")
        {
            c = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            return _sortDesc ? -c : c;
        }

        c = a.Num.CompareTo(b.Num);
        if (_sortDesc) c = -c;
        // Ties are broken by name.
        return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Array.Sort with a key array reorders arr in step with the keys.
    /// </summary>
    private void SortRows(List<Row> rows)
    {
        if (rows.Count < 2) return;
        // Keys are computed once per row, not on every comparison.
        var keys = new SortKey[rows.Count];
        var arr = rows.ToArray();
        for (int i = 0; i < arr.Length; i++)
            keys[i] = KeyOf(arr[i]);
        Array.Sort(keys, arr, Comparer<SortKey>.Create(CompareKeys));
        rows.Clear();
        rows.AddRange(arr);
    }

    /// <summary>
    /// Recursive: after each expanded folder's row come its own sorted children. Links are never
    /// descended.
    /// </summary>
    private void AppendChildren(List<Row> output, DirNode dir, int depth)
    {
        var all = new List<Row>(dir.Children.Length + 4);
        foreach (var child in dir.Children)
            all.Add(GetDirRow(child, depth));
        all.AddRange(GetFileRows(dir, depth));

        SortRows(all);

        foreach (var r in all)
        {
            output.Add(r);
            // Link folders are never expanded into, even when marked expanded.
            if (r.Kind == RowKind.Dir && r.IsExpanded && !r.Dir!.IsLink)
                AppendChildren(output, r.Dir, depth + 1);
        }
    }

    // The ListView's own scroll viewer, used to keep the scroll position across changes.
    private ScrollViewer? TreeScroller => FindChild<ScrollViewer>(Tree);

    // The first visual descendant of type T, depth first.
    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Returns the first match in depth-first order, or null when there is none, for example
        // before the ListView's template is applied.
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if ((child as T ?? FindChild<T>(child)) is { } found) return found;
        }
        return null;
    }

    /// <summary>
    /// Remembers the selected row and the vertical scroll offset, applies the change, selects the
    /// row again if it is still listed, then restores the offset.
    /// </summary>
    private void PreserveView(Action change)
    {
        var anchor = Tree.SelectedItem as Row;
        var scroller = TreeScroller;
        var scrollY = scroller?.VerticalOffset ?? 0;

        _suppressSelection = true;                          // ItemsSource changes also raise a selection event
        try
        {
            change();
            // If the change removed the anchor, for example by collapsing its parent, the
            // selection is not restored.
            if (anchor is not null && !ReferenceEquals(Tree.SelectedItem, anchor) && _rows.Contains(anchor))
                Tree.SelectedItem = anchor;
        }
        finally
        {
            _suppressSelection = false;
        }

        // The scroll offset is restored in pixels after suppression ends.
        scroller?.ScrollToVerticalOffset(scrollY);
    }

    // Rebuilds the row list from the tree — the cached Row objects are reused.
    private void RebuildRows()
    {
        // Without a root the list is emptied.
        if (_root is null)
        {
            _rows.ReplaceAll([]);
            return;
        }

        var next = new List<Row>(Math.Max(64, _rows.Count));
        var rootRow = GetDirRow(_root, 0);
        next.Add(rootRow);
        // A collapsed root shows only its own row.
        if (rootRow.IsExpanded) AppendChildren(next, _root, 1);

        // Replace only if the row order really changed; otherwise the selection and
        // the scroll position stay untouched.
        var same = next.Count == _rows.Count;
        // Compared by reference: the same rows in the same order mean nothing needs replacing.
        if (same)
            for (int i = 0; i < next.Count; i++)
                if (!ReferenceEquals(next[i], _rows[i])) { same = false; break; }

        if (!same)
            PreserveView(() => _rows.ReplaceAll(next));

        // Rows are refreshed even when the list stayed the same, so sizes and counts update during
        // a scan.
        foreach (var r in _rows) r.Refresh();
        UpdateSelectionText();
    }

    private void Expand(Row row)
    {
        // Only collapsed folder rows with children can expand.
        if (row.Kind != RowKind.Dir || row.IsExpanded || !row.HasChildren) return;
        var idx = _rows.IndexOf(row);
        row.IsExpanded = true;
        // A row not in the list lies under a collapsed folder. It is only marked expanded, and its
        // children appear once that folder opens.
        if (idx < 0) return;
        var list = new List<Row>();
        // The new rows, including children of folders already expanded below, go right after the
        // row.
        AppendChildren(list, row.Dir!, row.Depth + 1);

        PreserveView(() => _rows.InsertRange(idx + 1, list));
    }

    private void Collapse(Row row)
    {
        if (!row.IsExpanded) return;
        var idx = _rows.IndexOf(row);
        row.IsExpanded = false;
        if (idx < 0) return;

        // Every following row with greater depth is a descendant. Example: a depth-1 row at index
        // 4, rows 5–8 at depth 2–3 and row 9 at depth 1 means rows 5–8 are removed.
        int end = idx + 1;
        while (end < _rows.Count && _rows[end].Depth > row.Depth) end++;

        PreserveView(() => _rows.RemoveRange(idx + 1, end - idx - 1));
    }

    private void Toggle(Row row)
    {
        if (row.IsExpanded) Collapse(row);
        else Expand(row);
    }

    // Expands the tree down to a node and returns its row (or the deepest row reached).
    private Row? RevealNode(DirNode node)
    {
        // Returns null when there is no scan or the node is not under the current root.
        if (_root is null) return null;

        var chain = new Stack<DirNode>();
        var n = node;
        // Collects the ancestors from the node up to, but not including, the root.
        while (n is not null && n != _root)
        {
            chain.Push(n);
            n = n.Parent;
        }
        // Reaching null means the node was detached or belongs to an older scan.
        if (n is null) return null;             // not under the current root

        var row = GetDirRow(_root, 0);
        while (chain.Count > 0)
        {
            var d = chain.Pop();
            // Expanding the current row creates the child rows through GetDirRow, so the next
            // lookup in _dirRows can find them.
            if (!row.IsExpanded) Expand(row);
            if (!_dirRows.TryGetValue(d, out var r)) return row;  // no row yet; stop at the deepest one
            row = r;
        }
        return row;
    }

    /// <summary>
    /// Selects the row and scrolls it into view.
    /// </summary>
    private void SelectRow(Row row)
    {
        Tree.SelectedItem = row;
        Tree.ScrollIntoView(row);
    }

    private void Expander_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is Row row)
            Toggle(row);
        // Marked handled so the click does not also reach the row below.
        e.Handled = true;
    }

    // True when the click came from a button inside a row (e.g. the expander), which handles it itself.
    private static bool IsInsideButton(object? source)
    {
        // Walks up the visual tree: a button first means true, the row container first means
        // false. A non-visual element such as a text run stops the walk with false.
        for (var d = source as DependencyObject; d is not null;)
        {
            if (d is ButtonBase) return true;
            if (d is ListViewItem) return false;
            d = d is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                : null;
        }
        return false;
    }

    /// <summary>
    /// Double-click toggles a folder and shows a file in Explorer; summary rows do nothing.
    /// </summary>
    private void Tree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (IsInsideButton(e.OriginalSource)) return;
        if (Tree.SelectedItem is not Row row) return;

        if (row.Kind == RowKind.Dir)
        {
            Toggle(row);
        }
        else if (row.Kind == RowKind.File)
        {
            FileOps.SelectInExplorer(row.FullPath);
        }
    }

    private void Tree_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Tree.SelectedItem is not Row row) return;
        // Delete: recycle bin, Shift+Delete: permanent.

        switch (e.Key)
        {
            case Key.Delete:
                // DeleteRowAsync ignores summary rows and refuses to delete the scan root.
                _ = DeleteRowAsync(row, e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Shift));
                e.Handled = true;
                break;
            case Key.Right:
                // Marked handled only when it expanded something; otherwise Right keeps its
                // default behaviour.
                if (row.Kind == RowKind.Dir && !row.IsExpanded && row.HasChildren)
                {
                    Expand(row);
                    e.Handled = true;
                }
                break;
            case Key.Left:
                // Left collapses an expanded row, otherwise jumps to its parent's row if shown.
                // The key is always handled.
                if (row.IsExpanded) Collapse(row);
                else
                {
                    var parent = row.Kind == RowKind.Dir ? row.Dir!.Parent : row.Owner;
                    if (parent is not null && _dirRows.TryGetValue(parent, out var prow) && _rows.Contains(prow))
                        SelectRow(prow);
                }
                e.Handled = true;
                break;
            case Key.Enter:
                if (row.Kind == RowKind.Dir) Toggle(row);
                e.Handled = true;
                break;
            case Key.F5:
                // F5 rescans folder rows only.
                if (row.Kind == RowKind.Dir) _ = RescanNodeAsync(row.Dir!);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Buttons and selection text always follow the selection; the map follows only a selection the
    /// user made in the tree.
    /// </summary>
    private void Tree_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateActionButtons();
        UpdateSelectionText();

        if (_suppressSelection || _selectingFromMap) return;             // a click on the map already chose the map root
        if (Tree.SelectedItem is Row row)
        {
            // A file row moves the map to its folder; a link folder leaves the map as it is.
            var dir = row.Kind == RowKind.Dir ? row.Dir : row.Owner;
            if (dir is not null && !dir.IsLink && dir != Map.Root)
            {
                Map.SetRoot(dir);
                UpdateMapHeader();
            }
        }
    }

    // Updates the text of the header in place: the columns keep their width and position.
    private void UpdateHeaderCaptions()
    {
        // The column whose header tag matches _sortHeaderTag gets a direction arrow; every other
        // column gets its plain caption.
        if (Tree.View is not GridView gv) return;
        for (int i = 0; i < gv.Columns.Count && i < HeaderKeys.Length; i++)
        {
            if (gv.Columns[i].Header is not GridViewColumnHeader header) continue;
            var caption = Loc.T(HeaderKeys[i]);
            header.Content = header.Tag as string == _sortHeaderTag
                ? caption + (_sortDesc ? "  ▼" : "  ▲")
                : caption;
        }
    }

    private void TreeHeader_Click(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not GridViewColumnHeader { Tag: string tag }) return;

        // The percent column sorts by size, but keeps its own tag so the arrow shows on the column
        // that was clicked.
        var key = tag == "pct" ? "size" : tag;
        // Clicking the column already sorted reverses the order.
        if (_sortKey == key)
            _sortDesc = !_sortDesc;
        else
        {
            _sortKey = key;
            // Name sorts ascending first, the other columns descending.
            _sortDesc = key != "name";
        }
        _sortHeaderTag = tag;
        UpdateHeaderCaptions();
        RebuildRows();
    }

    private void CollapseAll_Click(object sender, RoutedEventArgs e)
    {
        if (_root is null) return;
        // Both row and node flags are cleared, since GetDirRow copies the node's flag into the row
        // on the next rebuild.
        foreach (var r in _dirRows.Values) r.IsExpanded = false;
        foreach (var d in _dirRows.Keys) d.IsExpanded = false;
        // The root stays expanded, so its direct children stay in view.
        _root.IsExpanded = true;
        RebuildRows();
        if (_rows.Count > 0) SelectRow(_rows[0]);
    }

    // ---------------- status/selection display ----------------

    private void UpdateSelectionText()
    {
        if (Tree.SelectedItem is Row r)
        {
            // File counts are shown for folder rows only.
            var extra = r.Kind == RowKind.Dir ? Loc.F("SelFiles", r.Files) : "";
            SelectionText.Text = r.FullPath + "  ·  " + r.Size + extra;
        }
        else
        {
            SelectionText.Text = _root?.FullPath ?? Loc.T("NoSelection");
        }
    }

    // ---------------- treemap ----------------

    private bool IsScanning => _isScanning;

    /// <summary>
    /// Map header: the map root's path and size, and the Up button, enabled only below the scan
    /// root.
    /// </summary>
    private void UpdateMapHeader()
    {
        var root = Map.Root;
        MapTitle.Text = root?.FullPath ?? "";
        MapSize.Text = root is null ? "" : FileOps.FormatSize(Interlocked.Read(ref root.Size));
        MapUpBtn.IsEnabled = root is not null && _root is not null && root != _root && root.Parent is not null;
    }

    /// <summary>
    /// Moves the map one level up, never above the scan root.
    /// </summary>
    private void MapUp_Click(object sender, RoutedEventArgs e)
    {
        var parent = Map.Root?.Parent;
        if (parent is not null && _root is not null && Map.Root != _root)
        {
            Map.SetRoot(parent);
            UpdateMapHeader();
        }
    }

    // The row menu is offered on the map only when the click selected exactly that item.
    private void Map_ContextMenuOpening(object? sender, ContextMenuEventArgs e)
    {
        // Marking the event handled stops the shared row menu from opening.
        if (!_mapClickExact)
            e.Handled = true;
    }

    /// <summary>
    /// True while a map click selects a tree row, so Tree_SelectionChanged does not move the map
    /// root.
    /// </summary>
    private bool _selectingFromMap;
    /// <summary>
    /// True only when the last map click selected the clicked item's own row.
    /// </summary>
    private bool _mapClickExact;

    // A click on the map selects the matching row in the tree, expanding it into view.
    private void Map_ItemClicked(TreemapItem it)
    {
        // Reset on every click, so the menu is offered only when this click finds an exact row.
        _mapClickExact = false;
        _selectingFromMap = true;                   // the map root stays as it is
        try
        {
            // A folder piece carries its node. File and remainder pieces carry only their owner
            // folder.
            if (it.Node is not null)
            {
                var row = RevealNode(it.Node);
                if (row is not null)
                {
                    SelectRow(row);
                    // A folder with no row yet selects its deepest shown ancestor, and the row
                    // menu stays closed.
                    _mapClickExact = row.Dir == it.Node;
                }
            }
            else
            {
                // Reveals the owning folder first; without a row for it nothing is selected.
                var owner = RevealNode(it.Owner!);
                if (owner is null) return;
                var target = owner;
                if (it.FilePath is not null)
                {
                    // Expanding the owner creates its file rows, so the lookup in _fileRows below
                    // can find the file by name.
                    if (!owner.IsExpanded) Expand(owner);
                    var name = Path.GetFileName(it.FilePath);
                    if (_fileRows.TryGetValue(it.Owner!, out var files)
                        && files.FirstOrDefault(f => f.Kind == RowKind.File &&
                            string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) is { } fr)
                    {
                        target = fr;
                        _mapClickExact = true;              // the file's own row was found
                    }
                }
                SelectRow(target);
            }
        }
        finally
        {
            _selectingFromMap = false;
        }
    }

    private void Map_ItemDoubleClicked(TreemapItem it)
    {
        // Double-clicking a folder with subfolders or files zooms the map into it, links excepted.
        // A file piece is shown in Explorer, and a remainder piece does nothing.
        if (it.Node is not null && !it.Node.IsLink && (it.Node.Children.Length > 0 || it.Node.OwnFiles > 0))
        {
            Map.SetRoot(it.Node);
            UpdateMapHeader();
        }
        else if (it.FilePath is not null)
        {
            FileOps.SelectInExplorer(it.FilePath);
        }
    }

    private void Map_HoverChanged(TreemapItem? it)
    {
        if (it is null)
        {
            MapHover.Text = Loc.T("MapHint");
            return;
        }
        // Percent of the current map root: a 200 MB piece in an 800 MB root shows 25.0%.
        var rootSize = Map.Root is null ? 0 : Interlocked.Read(ref Map.Root.Size);
        var pct = rootSize > 0 ? it.Size * 100.0 / rootSize : 0;
        // A file piece and the remainder piece have no node — show the file, or else its folder.
        var path = it.Node?.FullPath ?? it.FilePath ?? it.Owner!.FullPath;
        MapHover.Text = $"{it.Label}  ·  {FileOps.FormatSize(it.Size)}  ·  {pct:0.0}%  ·  {path}";
    }
}
