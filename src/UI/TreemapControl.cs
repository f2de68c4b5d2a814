/*
 * The space map: the folder in Root as a squarified treemap, each subfolder a tile sized by its
 * bytes and holding its own subfolders a few levels deep. The map root's own files get a tile
 * each; deeper down, a folder's files share one tile. Pieces too small to see fold into one tile.
 * The tiles are drawn into a DrawingVisual as soon as they are laid out, so the control can be
 * rendered to a bitmap without a layout pass (the PDF report does that).
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Diskat.Core;

namespace Diskat.UI;

public sealed class TreemapControl : FrameworkElement
{
    private const int MaxDepth = 3;              // folder levels drawn inside each other
    private const double MinArea = 36;           // a piece under 6×6 px folds into "more items"
    private const double Pad = 2, LabelHeight = 14;

    private static readonly Color[] Hues =
    {
        Color.FromRgb(79, 141, 245), Color.FromRgb(47, 181, 156), Color.FromRgb(108, 184, 74),
        Color.FromRgb(242, 177, 46), Color.FromRgb(240, 127, 60), Color.FromRgb(229, 86, 91),
        Color.FromRgb(217, 92, 168), Color.FromRgb(155, 108, 224),
    };

    private readonly DrawingVisual _visual = new();
    private readonly Dictionary<(int, int), Brush> _fills = new();
    private static readonly Pen Edge = Frozen(new Pen(Brushes.White, 1));
    private List<TreemapItem> _items = new();
    private TreemapItem? _hover;

    public TreemapControl() => AddVisualChild(_visual);

    public DirNode? Root { get; private set; }

    public event Action<TreemapItem?>? HoverChanged;
    public event Action<TreemapItem>? ItemClicked;
    public event Action<TreemapItem>? ItemDoubleClicked;

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _visual;

    public void SetRoot(DirNode root)
    {
        Root = root;
        Redraw();
    }

    /// <summary>Lays the map out again from the nodes' current sizes and draws it.</summary>
    public void Redraw()
    {
        var area = new Rect(0, 0, ActualWidth, ActualHeight);
        _items = new List<TreemapItem>();
        if (Root is not null && area.Width >= 1 && area.Height >= 1)
            LayOut(Root, area, 0, -1, _items);

        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        using var dc = _visual.RenderOpen();
        // A transparent ground, so the mouse is seen over the whole control.
        dc.DrawRectangle(Brushes.Transparent, null, area);
        foreach (var it in _items)
        {
            dc.DrawRectangle(Fill(it.Color, it.Depth), Edge, it.Rect);
            if (it.Rect.Width < 24 || it.Rect.Height < LabelHeight) continue;
            var text = new FormattedText(it.Label, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 11, Brushes.White, dpi)
            {
                MaxTextWidth = it.Rect.Width - 6,
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis,
            };
            dc.DrawText(text, new Point(it.Rect.X + 3, it.Rect.Y + 1));
        }
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        Redraw();
    }

    // Folders get the size they hold; links and empty folders take no room.
    private static void LayOut(DirNode dir, Rect area, int depth, int color, List<TreemapItem> items)
    {
        var pieces = new List<TreemapItem>();
        foreach (var c in dir.Children)
        {
            var size = Interlocked.Read(ref c.Size);
            if (!c.IsLink && size > 0)
                pieces.Add(new TreemapItem { Node = c, Owner = dir, Size = size, Label = c.Name });
        }
        if (depth == 0)
        {
            foreach (var f in FileOps.ListFiles(dir.FullPath))
                if (f.Size > 0)
                    pieces.Add(new TreemapItem { FilePath = Path.Join(dir.FullPath, f.Name), Owner = dir, Size = f.Size, Label = f.Name });
        }
        else if (dir.OwnSize > 0)
        {
            pieces.Add(new TreemapItem
            {
                IsFileGroup = true, Owner = dir, Size = dir.OwnSize,
                Label = Loc.F("MapFiles", FileOps.FormatCount(dir.OwnFiles)),
            });
        }
        if (pieces.Count == 0) return;

        pieces.Sort((a, b) => b.Size.CompareTo(a.Size));
        double scale = area.Width * area.Height / pieces.Sum(p => (double)p.Size);
        int keep = pieces.Count;
        while (keep > 1 && pieces[keep - 1].Size * scale < MinArea) keep--;
        if (keep < pieces.Count)
        {
            var rest = pieces.Skip(keep).ToList();
            pieces.RemoveRange(keep, rest.Count);
            pieces.Add(new TreemapItem
            {
                Owner = dir, Size = rest.Sum(p => p.Size),
                Label = Loc.F("MapOthers", FileOps.FormatCount(rest.Count)),
            });
        }

        Squarify(pieces, area, scale);
        for (int i = 0; i < pieces.Count; i++)
        {
            var it = pieces[i];
            it.Depth = depth;
            it.Color = depth == 0 ? i : color;
            items.Add(it);
            // Its subfolders go below the label, inside its edges.
            var inner = new Rect(it.Rect.X + Pad, it.Rect.Y + LabelHeight,
                Math.Max(0, it.Rect.Width - 2 * Pad), Math.Max(0, it.Rect.Height - LabelHeight - Pad));
            if (it.Node is not null && depth + 1 < MaxDepth && inner.Width >= 12 && inner.Height >= 12)
                LayOut(it.Node, inner, depth + 1, it.Color, items);
        }
    }

    // Rows of tiles along the shorter side, each row grown while that keeps its tiles closer to
    // square. scale turns bytes into square pixels.
    private static void Squarify(List<TreemapItem> pieces, Rect area, double scale)
    {
        int i = 0;
        while (i < pieces.Count)
        {
            double side = Math.Min(area.Width, area.Height);
            int end = i;
            double sum = 0, worst = double.MaxValue, max = 0, min = double.MaxValue;
            while (end < pieces.Count)
            {
                double a = pieces[end].Size * scale;
                double s = sum + a, hi = Math.Max(max, a), lo = Math.Min(min, a);
                double ratio = Math.Max(side * side * hi / (s * s), s * s / (side * side * lo));
                if (end > i && ratio > worst) break;
                (worst, sum, max, min) = (ratio, s, hi, lo);
                end++;
            }

            bool column = area.Width >= area.Height;    // the row stands at the left as a column
            double thick = side > 0 ? sum / side : 0, pos = 0;
            for (int k = i; k < end; k++)
            {
                double len = thick > 0 ? pieces[k].Size * scale / thick : 0;
                pieces[k].Rect = column
                    ? new Rect(area.X, area.Y + pos, thick, len)
                    : new Rect(area.X + pos, area.Y, len, thick);
                pos += len;
            }
            area = column
                ? new Rect(area.X + thick, area.Y, Math.Max(0, area.Width - thick), area.Height)
                : new Rect(area.X, area.Y + thick, area.Width, Math.Max(0, area.Height - thick));
            i = end;
        }
    }

    // One hue for each top-level tile, lighter at each level down.
    private Brush Fill(int color, int depth)
    {
        if (!_fills.TryGetValue((color, depth), out var brush))
        {
            var c = Hues[color % Hues.Length];
            var t = Math.Min(0.6, depth * 0.18);
            byte Lighten(byte v) => (byte)(v + (255 - v) * t);
            _fills[(color, depth)] = brush = Frozen(new SolidColorBrush(Color.FromRgb(Lighten(c.R), Lighten(c.G), Lighten(c.B))));
        }
        return brush;
    }

    private static T Frozen<T>(T f) where T : Freezable
    {
        f.Freeze();
        return f;
    }

    // The innermost tile under the point: tiles are listed before the tiles inside them.
    private TreemapItem? ItemAt(Point p)
    {
        for (int i = _items.Count - 1; i >= 0; i--)
            if (_items[i].Rect.Contains(p)) return _items[i];
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var it = ItemAt(e.GetPosition(this));
        if (it != _hover)
        {
            _hover = it;
            HoverChanged?.Invoke(it);
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        _hover = null;
        HoverChanged?.Invoke(null);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (ItemAt(e.GetPosition(this)) is not { } it) return;
        if (e.ClickCount == 2) ItemDoubleClicked?.Invoke(it);
        else ItemClicked?.Invoke(it);
    }

    // Selects before the context menu opens, which happens on the button's release.
    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        if (ItemAt(e.GetPosition(this)) is { } it) ItemClicked?.Invoke(it);
    }
}
