/*
 * Builds a PDF summary of a disk scan from a ReportData snapshot and also makes the images it
 * needs: a treemap rendered off screen and the app logo. Save drives a private Writer that lays
 * out pages top to bottom with a running vertical cursor, starting a new page (with its header)
 * whenever the next block would reach the footer band. All text passes through a font-run
 * splitter, so Latin, symbol and CJK characters each get a font that has their glyphs while
 * sharing one baseline. Page footers are drawn in a second pass over every page once the final
 * page count is known.
 */
using Diskat.Core;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Diskat.UI;

/// <summary>PDF export: summary report with treemap snapshot.</summary>
public static class PdfReport
{
    private static readonly XColor Accent = XColor.FromArgb(0x2F, 0x6F, 0xED);
    private static readonly XColor AccentSoft = XColor.FromArgb(0xE8, 0xF0, 0xFE);
    private static readonly XColor Ink = XColor.FromArgb(0x1F, 0x24, 0x30);
    private static readonly XColor Sub = XColor.FromArgb(0x6B, 0x72, 0x80);
    private static readonly XColor Line = XColor.FromArgb(0xE3, 0xE7, 0xEE);
    private static readonly XColor Card = XColor.FromArgb(0xF5, 0xF7, 0xFA);
    private static readonly XColor Warn = XColor.FromArgb(0xFF, 0xF4, 0xDD);
    private static readonly XColor WarnInk = XColor.FromArgb(0x8A, 0x5A, 0x00);
    private static readonly XColor[] AgeColors = {
        XColor.FromArgb(0x2F, 0x6F, 0xED),
        XColor.FromArgb(0x2E, 0xA8, 0xD6),
        XColor.FromArgb(0x2F, 0xB5, 0x9C),
        XColor.FromArgb(0xA3, 0xB8, 0x35),
        XColor.FromArgb(0xF2, 0xB1, 0x2E),
        XColor.FromArgb(0xF0, 0x7F, 0x3C),
    };

    // A4 portrait, in printer points.
    private const double PageW = 595.28, PageH = 841.89, Margin = 40, ContentW = PageW - 2 * Margin;
    private const double FooterH = 28;

    public static void Save(ReportData data, string path)
    {
        // Fonts are installed before any XFont is created, because Writer's font choice asks
        // PdfFonts which families are available and which code points they cover.
        PdfFonts.Install();
        var doc = new PdfDocument();
        doc.Info.Title = $"{Loc.T("PdfTitle")} - {data.RootPath}";
        doc.Info.Creator = "Diskat " + data.Version;
        doc.Info.Subject = data.RootPath;
        var w = new Writer(doc, data);
        // Build must run before FinishFooters: the footer pass walks the page list that Build
        // fills and prints the page total taken from it.
        w.Build();
        w.FinishFooters();
        doc.Save(path);
    }

    // ---- snapshot rendering -------------------------------------------------

    /// <summary>Renders a treemap to a bitmap without needing it on screen.</summary>
    public static BitmapSource RenderTreemap(DirNode root, double width, double height)
    {
        // The control is measured and arranged at the target size before SetRoot, so it has a
        // laid-out size when it is given data and then rendered here without ever being shown in a
        // window.
        var tm = new TreemapControl();
        tm.Measure(new Size(width, height));
        tm.Arrange(new Rect(0, 0, width, height));
        tm.SetRoot(root);
        // 2× for print: at 72 dpi the tile labels would turn to mush in the PDF.
        var dpi = 96.0 * 2;
        // At 192 dpi a bitmap of twice the pixel count still measures width × height in
        // device-independent units, so the PDF places it at the same size with double the detail;
        // for example, 500 × 300 becomes 1000 × 600 pixels.
        var bmp = new RenderTargetBitmap((int)(width * 2), (int)(height * 2), dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(tm);
        // PDF has no alpha: flatten onto white.
        return Jpeg(bmp);
    }

    /// <summary>
    /// Re-encodes a bitmap as an opaque JPEG, in memory, and returns it decoded again.
    /// </summary>
    private static BitmapSource Jpeg(BitmapSource src)
    {
        // Composite onto an opaque white surface first.
        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // White is painted first and the source drawn over it, so any transparent pixel ends
            // up white instead of black once the alpha is dropped.
            dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new Rect(0, 0, src.Width, src.Height));
            dc.DrawImage(src, new Rect(0, 0, src.Width, src.Height));
        }
        // The flattened copy keeps the source's pixel size and dpi, so the size of the image in
        // the PDF does not change.
        var flat = new RenderTargetBitmap(src.PixelWidth, src.PixelHeight, src.DpiX, src.DpiY, System.Windows.Media.PixelFormats.Pbgra32);
        flat.Render(dv);

        var enc = new JpegBitmapEncoder { QualityLevel = 92 };
        enc.Frames.Add(BitmapFrame.Create(flat));
        var ms = new MemoryStream();
        enc.Save(ms);
        ms.Position = 0;
        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so the image does not depend on the
        // MemoryStream afterwards; Freeze then makes it read-only and usable from other threads.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = ms;
        img.EndInit();
        img.Freeze();
        return img;
    }

    /// <summary>The header brand mark, captured from the running app so the
    /// report shows the same logo rather than a re-drawn approximation.
    /// Null when the resource is not found.</summary>
    public static BitmapSource? RenderLogo()
    {
        // Returns null both when the key is missing and when the resource is not an ImageSource.
        if (Application.Current.TryFindResource("LogoImage") is not System.Windows.Media.ImageSource src)
            return null;
        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen())
            dc.DrawImage(src, new Rect(0, 0, 96, 96));
        // 96 pixels at 96 dpi is 96 device-independent units; DrawHeader scales it down to 18
        // points.
        var bmp = new RenderTargetBitmap(96, 96, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(dv);
        bmp.Freeze();
        return bmp;
    }

    // ---- writer -------------------------------------------------------------

    private sealed class Writer
    {
        /// <summary>
        /// Writer is single-use. Its fields hold the drawing state for the page being written, so
        /// Build and then FinishFooters are called once each, in that order.
        /// </summary>
        private readonly PdfDocument _doc;
        private readonly ReportData _data;
        /// <summary>
        /// Every page added is kept here so FinishFooters can reopen each one and count the total.
        /// </summary>
        private readonly List<PdfPage> _pages = new();
        /// <summary>
        /// Points at the current page's graphics. NewPage replaces it, and FinishFooters aims it at
        /// each page in turn so the shared drawing helpers work there too.
        /// </summary>
        private XGraphics _g = null!;
        /// <summary>
        /// Converted from the logo bitmap on the first header and reused on every later page.
        /// </summary>
        private XImage? _logo;
        /// <summary>
        /// Vertical cursor in points from the top of the page; drawing code writes at _y and then
        /// advances it.
        /// </summary>
        private double _y;
        /// <summary>
        /// Cache keyed by the family actually used (after any substitution), the size and the
        /// boldness.
        /// </summary>
        private readonly Dictionary<(string, double, bool), XFont> _fonts = new();

        public Writer(PdfDocument doc, ReportData data) { _doc = doc; _data = data; }

        private void NewPage()
        {
            // The previous page's graphics are disposed before a new one is opened; on the first
            // call _g is still null.
            _g?.Dispose();
            var page = _doc.AddPage();
            page.Width = XUnit.FromPoint(PageW);
            page.Height = XUnit.FromPoint(PageH);
            _pages.Add(page);
            _g = XGraphics.FromPdfPage(page);
            // Each page starts at the top margin and then the header moves _y down by 40 points,
            // so content begins at 80.
            _y = Margin;
            DrawHeader();
        }

        private void Ensure(double height)
        {
            // The usable bottom is 841.89 − 40 − 28 = 773.89 points; a block that would pass it
            // starts a new page instead. A block taller than a whole page still gets a fresh page
            // but will overrun it.
            if (_y + height > PageH - Margin - FooterH)
                NewPage();
        }

        /// <summary>Hangul Jamo, compatibility Jamo and Hangul syllables.</summary>
        private static bool IsHangul(char c) =>
            (c >= '\u1100' && c <= '\u11FF') || (c >= '\u3130' && c <= '\u318F')
            || (c >= '\uAC00' && c <= '\uD7AF');

        /// <summary>
        /// Hiragana, Katakana and the Katakana phonetic extensions.
        /// </summary>
        private static bool IsKana(char c) =>
            (c >= '\u3040' && c <= '\u30FF') || (c >= '\u31F0' && c <= '\u31FF');

        /// <summary>
        /// Treats CJK punctuation, Han (including Extension A), compatibility ideographs and
        /// full/half-width forms as CJK as well as Kana and Hangul. Tested per char, so a code
        /// point above U+FFFF never counts.
        /// </summary>
        private static bool IsCjk(char c) =>
            IsHangul(c) || IsKana(c) || (c >= '\u3000' && c <= '\u303F')
            || (c >= '\u3400' && c <= '\u9FFF')
            || (c >= '\uF900' && c <= '\uFAFF') || (c >= '\uFF00' && c <= '\uFFEF');

        /// <summary>What draws a CJK run: the script decides, because each font
        /// carries a different Han repertoire. Kana and Hangul are exact.
        /// Otherwise the UI language picks SC / JP / KR for shared Han, and
        /// an English string mentioning 日本 still comes out SC.</summary>
        private static string CjkFamily(string s)
        {
            // The first Hangul or Kana character in the whole string decides, wherever it appears;
            // for example, "写真 と" contains Kana and so gets Yu Gothic for its Han too.
            foreach (char c in s)
            {
                if (IsHangul(c)) return "Malgun Gothic";
                if (IsKana(c)) return "Yu Gothic";
            }
            return Loc.Lang switch
            {
                "ja" => "Yu Gothic",
                "ko" => "Malgun Gothic",
                _ => "Microsoft YaHei",
            };
        }

        /// <summary>
        /// Returns a cached font for the given family, size and weight, using Segoe UI when the
        /// requested family is not available.
        /// </summary>
        private XFont Font(string family, double size, bool bold)
        {
            // The substitution happens before the cache lookup, so every unavailable family shares
            // the Segoe UI entries.
            if (!PdfFonts.IsAvailable(family))
                family = "Segoe UI";
            if (_fonts.TryGetValue((family, size, bold), out var f)) return f;
            // Unicode encoding is used so characters beyond a single-byte code page can be
            // written.
            f = new XFont(family, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular,
                new XPdfFontOptions(PdfFontEncoding.Unicode));
            _fonts[(family, size, bold)] = f;
            return f;
        }

        /// <summary>The family a code point belongs under. Shared Han goes to
        /// the UI language's font; whatever that font lacks is settled per
        /// code point by Covers(), so a mixed run can split and still line
        /// up. Symbols the default font skips fall through each remaining
        /// family in turn, ending where it started if nothing covers them.</summary>
        private static string FamilyFor(int cp, Func<string> preferredCjk)
        {
            // Code points above U+FFFF are handled by the non-CJK branch, even ideographs.
            if (cp > 0xFFFF || !IsCjk((char)cp))
            {
                // Anything below U+0250 (Basic Latin to Latin Extended-B) goes to Segoe UI without
                // a coverage check.
                if (cp < 0x250 || PdfFonts.Covers("Segoe UI", cp)) return "Segoe UI";
                foreach (var f in PdfFonts.OtherFallbacks)
                    if (PdfFonts.Covers(f, cp)) return f;
                return "Segoe UI";
            }
            // preferredCjk is only called for CJK code points, so the string-wide scan in
            // CjkFamily runs only when needed.
            var primary = preferredCjk();
            if (PdfFonts.Covers(primary, cp)) return primary;
            foreach (var f in PdfFonts.CjkFallbacks)
                if (PdfFonts.Covers(f, cp)) return f;
            return primary;
        }

        /// <summary>Splits text into single-font runs. Spaces keep the current
        /// family so they don't break a run.</summary>
        private List<(string, XFont)> Runs(string s, double size, bool bold)
        {
            var runs = new List<(string, XFont)>();
            // Computed at most once per call through ??=, then reused for every later CJK code
            // point.
            string? cjk = null;
            string? cur = null;
            int start = 0;
            for (int i = 0; i < s.Length;)
            {
                // A well-formed surrogate pair advances two chars and is looked up as one code
                // point; a lone surrogate is taken as a single char.
                int step = char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]) ? 2 : 1;
                int cp = step == 2 ? char.ConvertToUtf32(s[i], s[i + 1]) : s[i];
                // A space takes the current family so "ab 日本" splits into "ab " and "日本" (when the
                // CJK font covers them), not three runs. A leading space still goes through
                // FamilyFor.
                string fam = cp == ' ' && cur != null ? cur : FamilyFor(cp, () => cjk ??= CjkFamily(s));
                if (cur != null && fam != cur)
                {
                    // A family change closes the current run at i; the new run starts at that same
                    // character.
                    runs.Add((s[start..i], Font(cur, size, bold)));
                    start = i;
                }
                cur = fam;
                i += step;
            }
            // An empty string produces no runs, so Measure returns 0 and Draw draws nothing.
            if (cur != null) runs.Add((s[start..], Font(cur, size, bold)));
            return runs;
        }

        /// <summary>
        /// Width is the sum of each run measured in its own font, matching how Draw advances x.
        /// </summary>
        private double Measure(string s, double size, bool bold)
        {
            var w = 0.0;
            foreach (var (t, f) in Runs(s, size, bold))
                w += _g.MeasureString(t, f).Width;
            return w;
        }

        /// <summary>Draws mixed-font lines so glyphs on one baseline keep it.</summary>
        private void Draw(string s, double x, double y, double size, XColor color, bool bold)
        {
            var brush = new XSolidBrush(color);
            // y is treated as the top of the line; the baseline is 1.08 × size below it, for
            // example 10.8 points for 10-point text. Every run uses the same baseline, so glyphs
            // from different fonts stay level.
            var baseline = y + size * 1.08;
            foreach (var (t, f) in Runs(s, size, bold))
            {
                _g.DrawString(t, f, brush, x, baseline);
                // x is advanced by each run's measured width, so the next font's run starts right
                // where the previous one ends.
                x += _g.MeasureString(t, f).Width;
            }
        }

        /// <summary>Draws one line of text and returns its width.
        /// Pass maxWidth to clip; pass right=true to align its right edge to x.</summary>
        private double Text(string s, double x, double y, double size, XColor color,
            bool bold = false, double maxWidth = 0, bool right = false, bool middleEllipsis = false)
        {
            // With maxWidth 0 the text is drawn unclipped.
            if (maxWidth > 0)
                s = middleEllipsis ? FitMiddle(s, size, bold, maxWidth) : Fit(s, size, bold, maxWidth);
            // The width returned is that of the clipped text, which is what callers use to place
            // something right after it.
            var w = Measure(s, size, bold);
            Draw(s, right ? x - w : x, y, size, color, bold);
            return w;
        }

        /// <summary>
        /// Returns s when it fits, otherwise the longest prefix plus "…" that fits; if not even one
        /// character fits the result is "…" alone, even if that is still too wide.
        /// </summary>
        private string Fit(string s, double size, bool bold, double width)
        {
            if (Measure(s, size, bold) <= width)
                return s;
            // Binary search: a linear scan would measure once per character.
            int lo = 0, hi = s.Length;
            while (lo < hi)
            {
                // Rounding mid up together with hi = mid − 1 makes the range shrink on every pass.
                // lo always holds a length known to fit (0 is assumed), so the loop ends with the
                // largest fitting prefix.
                int mid = (lo + hi + 1) / 2;
                if (Measure(s[..mid] + "…", size, bold) <= width) lo = mid;
                else hi = mid - 1;
            }
            return s[..lo] + "…";
        }

        /// <summary>For folder paths: the volume root and folder name are the
        /// useful parts, so the middle is elided.</summary>
        private string FitMiddle(string s, double size, bool bold, double width)
        {
            // Returns s when it fits, otherwise keeps as many characters as fit, split between the
            // start and the end around "…".
            if (Measure(s, size, bold) <= width)
                return s;
            int lo = 0, hi = s.Length;
            while (lo < hi)
            {
                int total = (lo + hi + 1) / 2;
                // The kept count is split with the extra character going to the tail; for example,
                // 7 kept characters become 3 at the start and 4 at the end.
                int head = total / 2, tail = total - head;
                if (Measure(s[..head] + "…" + s[(s.Length - tail)..], size, bold) <= width)
                    lo = total;
                else
                    hi = total - 1;
            }
            int h = lo / 2, t = lo - h;
            return s[..h] + "…" + s[(s.Length - t)..];
        }

        /// <summary>Word-wrap. CJK text has no spaces, so each wide character
        /// is a unit of its own.</summary>
        private List<string> Wrap(string s, double width, double size)
        {
            var lines = new List<string>();
            // Each '\n' starts a new paragraph and always starts a new line; an empty paragraph
            // gives an empty line.
            foreach (var para in s.Split('\n'))
            {
                var tokens = new List<string>();
                for (int i = 0; i < para.Length;)
                {
                    // Tokens are a run of spaces, a run of non-space non-CJK characters (a word),
                    // or one CJK character alone, so lines can break between any two CJK
                    // characters.
                    int j = i + 1;
                    if (para[i] == ' ')
                    {
                        while (j < para.Length && para[j] == ' ') j++;
                    }
                    else if (!IsCjk(para[i]))
                        while (j < para.Length && para[j] != ' ' && !IsCjk(para[j])) j++;
                    tokens.Add(para[i..j]);
                    i = j;
                }
                var cur = "";
                foreach (var tok in tokens)
                {
                    // Breaks only before a non-space token that would overflow a non-empty line. A
                    // space never causes a break and is trimmed off the line's end, and a word
                    // wider than the whole line is placed alone without being split.
                    if (cur.Length > 0 && Measure(cur + tok, size, false) > width && tok != " ")
                    {
                        lines.Add(cur.TrimEnd());
                        cur = tok.TrimStart();
                    }
                    else
                        cur += tok;
                }
                lines.Add(cur.TrimEnd());
            }
            return lines;
        }

        /// <summary>
        /// For 9-point text this gives 13.05 points between baselines.
        /// </summary>
        private static double LineHeight(double size) => size * 1.45;

        /// <summary>
        /// Draws the wrapped lines from y downwards and returns the height used. It neither
        /// advances _y nor checks for a page break; callers do both.
        /// </summary>
        private double Paragraph(string s, double x, double y, double width, double size, XColor color)
        {
            var lines = Wrap(s, width, size);
            for (int i = 0; i < lines.Count; i++)
                Draw(lines[i], x, y + i * LineHeight(size), size, color, false);
            return lines.Count * LineHeight(size);
        }

        private void Rect(double x, double y, double w, double h, XColor color, double radius = 0)
        {
            // Zero or negative sizes draw nothing, which lets proportional bars whose share is 0
            // be skipped.
            if (w <= 0 || h <= 0) return;
            var brush = new XSolidBrush(color);
            // The rounded-rectangle call takes the full corner ellipse size, hence twice the
            // radius.
            if (radius > 0)
                _g.DrawRoundedRectangle(brush, new XRect(x, y, w, h), new XSize(radius * 2, radius * 2));
            else
                _g.DrawRectangle(brush, new XRect(x, y, w, h));
        }

        private void HLine(double y, XColor color, double width = 0.75) =>
            _g.DrawLine(new XPen(color, width), Margin, y, PageW - Margin, y);

        private static string Count(long n) => FileOps.FormatCount(n);

        private static string Size(long n) => FileOps.FormatSize(n);

        /// <summary>
        /// Shares of 10% or more get no decimals and smaller ones get one, for example 37.4 → "37%"
        /// and 3.27 → "3.3%". The invariant culture keeps the dot whatever the UI language.
        /// </summary>
        private static string Pct(double p) =>
            (p >= 10 ? p.ToString("0", CultureInfo.InvariantCulture) : p.ToString("0.0", CultureInfo.InvariantCulture)) + "%";

        // ---- composition --------------------------------------------------

        public void Build()
        {
            // The first page must exist before any section draws, since every helper draws through
            // _g. Sections appear in the order called, and each one with no data returns without
            // drawing.
            NewPage();
            Summary();
            Treemap();
            Folders();
            Files();
            Types();
            Ages();
            Notes();
        }

        /// <summary>Repeated on every page so a continuation is identifiable.</summary>
        private void DrawHeader()
        {
            double x = Margin;
            if (_data.Logo != null)
            {
                // The first call converts the logo; later pages reuse the same XImage.
                _logo ??= XImage.FromBitmapSource(_data.Logo);
                _g.DrawImage(_logo, new XRect(x, _y - 2, 18, 18));
                x += 24;
            }
            Text("Diskat", x, _y, 11, Ink, true);
            // Right-aligned at the right margin, opposite the brand name.
            Text(Loc.T("PdfTitle"), PageW - Margin, _y + 1, 9, Sub, false, 0, true);
            _y += 22;
            HLine(_y, Line, 0.75);
            _y += 18;
        }

        private void Summary()
        {
            var path = _data.RootPath;
            // Short paths such as a drive root ("C:\") are shown as is; otherwise the last folder
            // name is shown, with trailing backslashes trimmed so "D:\Media\" gives "Media".
            var name = path.Length <= 3 ? path : Path.GetFileName(path.TrimEnd('\\'));
            Text(name, Margin, _y, 22, Ink, true, ContentW);
            _y += 31;
            Text(path, Margin, _y, 9.5, Sub, false, ContentW, middleEllipsis: true);
            _y += 15;
            // The date pattern comes from the localized strings but is formatted with the
            // invariant culture.
            var when = _data.ScannedLocal.ToString(Loc.T("DateFormat"), CultureInfo.InvariantCulture);
            Text(Loc.F("PdfScanned", when, _data.ScanSeconds), Margin, _y, 9.5, Sub, false, ContentW);
            _y += 24;

            // Each card holds a label, a value and an optional small note shown at the top right.
            var stats = new List<(string, string, string?)>
            {
                (Loc.T("PdfTotal"), Size(_data.TotalSize), null),
                (Loc.T("PdfFiles"), Count(_data.Files), null),
                (Loc.T("PdfFolders"), Count(_data.Folders), null),
            };
            // The free-space card is added only when a drive name is known and its total is
            // positive.
            if (_data.DriveName != null && _data.DriveTotal > 0)
                stats.Add((Loc.F("PdfFree", _data.DriveName), Size(_data.DriveFree), Loc.F("PdfFreeOf", Size(_data.DriveTotal))));

            // Cards share the content width with 10-point gaps; with four cards each is (515.28 −
            // 30) / 4 ≈ 121.3 points wide.
            double cardW = (ContentW - 10 * (stats.Count - 1)) / stats.Count;
            for (int i = 0; i < stats.Count; i++)
            {
                double cx = Margin + i * (cardW + 10);
                Rect(cx, _y, cardW, 58, Card, 6);
                double numW = 0;
                if (stats[i].Item3 is { } extra)
                    numW = Text(extra, cx + cardW - 12, _y + 10, 7.5, Sub, false, 0, right: true) + 6;
                Text(stats[i].Item1.ToUpper(CultureInfo.CurrentCulture), cx + 12, _y + 10, 7.5, Sub, true, cardW - 24 - numW);
                Text(stats[i].Item2, cx + 12, _y + 24, 17, Ink, true, cardW - 24);
            }
            _y += 70;

            var notes = new List<string>();
            if (_data.ScanStopped) notes.Add(Loc.T("PdfStopped"));
            if (_data.Blocked > 0) notes.Add(Loc.F("PdfIncomplete", Count(_data.Blocked)));
            // Each warning gets a box sized from the same wrap width, font size and line height
            // that Paragraph then uses, so the text fits its box.
            foreach (var msg in notes)
            {
                var h = Wrap(msg, ContentW - 24, 9).Count * LineHeight(9) + 16;
                Rect(Margin, _y, ContentW, h, Warn, 6);
                Paragraph(msg, Margin + 12, _y + 8, ContentW - 24, 9, WarnInk);
                _y += h + 8;
            }
            _y += 6;
        }

        private void SectionTitle(string title, double needBelow = 0)
        {
            // needBelow keeps the title on the same page as at least that much of the content
            // below it.
            Ensure(30 + needBelow);
            Text(title, Margin, _y, 13, Ink, true);
            _y += 22;
        }

        private void Treemap()
        {
            if (_data.Treemap == null) return;
            // Scales the image to the content width and keeps its aspect ratio; for example, 1200
            // × 700 pixels becomes about 515 × 301 points. Math.Max avoids dividing by zero for an
            // empty image.
            double h = ContentW * _data.Treemap.PixelHeight / Math.Max(1, _data.Treemap.PixelWidth);
            SectionTitle(Loc.T("PdfMap"), h);
            _g.DrawImage(XImage.FromBitmapSource(_data.Treemap), new XRect(Margin, _y, ContentW, h));
            _y += h + 22;
        }

        /// <summary>Header row: columns are (text, x, width, right-align).</summary>
        private void TableHeader(params (string, double, double, bool)[] cols)
        {
            // Headers are uppercased in the current culture. Right-aligned ones end at x + w and
            // are not clipped; left-aligned ones are clipped to w.
            foreach (var (t, x, w, right) in cols)
            {
                var s = t.ToUpper(CultureInfo.CurrentCulture);
                if (right)
                    Text(s, x + w, _y, 7.5, Sub, true, right: true);
                else
                    Text(s, x, _y, 7.5, Sub, true, w);
            }
            _y += 13;
            HLine(_y, Line, 0.75);
            _y += 5;
        }

        /// <summary>
        /// Draws a track the full width w, then fills the share clamped to 0–100%. The 1.5-point
        /// minimum keeps even a zero share visible.
        /// </summary>
        private void ShareBar(double x, double y, double w, double pct, XColor color)
        {
            Rect(x, y, w, 5, AccentSoft, 2.5);
            Rect(x, y, Math.Max(1.5, w * Math.Clamp(pct, 0, 100) / 100), 5, color, 2.5);
        }

        private void Folders()
        {
            if (_data.TopFolders.Count == 0) return;
            SectionTitle(Loc.T("PdfTopFolders"), 72);

            // Right-aligned columns end at their x, and their headers span x - 60 to x.
            double xNum = Margin, xName = 58, xBar = 330, xPct = 445, xSize = 505, xFiles = PageW - Margin;
            // Head is called again after every page break inside the table, so each page of the
            // table has its own header row.
            void Head() => TableHeader(
                ("#", xNum, 16, false), (Loc.T("PdfColName"), xName, xBar - xName - 10, false),
                (Loc.T("PdfColShare"), xBar, 80, false), (Loc.T("PdfColSize"), xSize - 60, 60, true),
                (Loc.T("PdfColFiles"), xFiles - 60, 60, true));
            Head();

            int rank = 0;
            foreach (var f in _data.TopFolders)
            {
                // The 18-point row height is checked before each row; rank keeps counting across
                // pages.
                if (_y + 18 > PageH - Margin - FooterH) { NewPage(); Head(); }
                rank++;
                // Shares are of the scan's total size; a zero total gives 0% rather than dividing
                // by zero.
                double pct = _data.TotalSize > 0 ? f.Size * 100.0 / _data.TotalSize : 0;
                Text(rank.ToString(CultureInfo.InvariantCulture), xNum, _y, 9, Sub);
                var nameCol = xBar - xName - 10;
                var label = f.IsOwnFiles ? Loc.T("PdfOwnFiles") : f.Name;
                var nameW = Text(label, xName, _y, 9.5, f.IsOwnFiles ? Sub : Ink, !f.IsOwnFiles, nameCol);
                if (f.Blocked)
                    Text("  " + Loc.T("PdfBlocked"), xName + nameW, _y + 1, 8, WarnInk, maxWidth: Math.Max(1, nameCol - nameW));
                ShareBar(xBar, _y + 4.5, 80, pct, Accent);
                Text(Pct(pct), xPct, _y, 8.5, Sub, right: true);
                Text(Size(f.Size), xSize, _y, 9.5, Ink, true, right: true);
                Text(Count(f.Files), xFiles, _y, 9, Sub, right: true);
                _y += 18;
            }
            _y += 16;
        }

        private void Files()
        {
            if (_data.TopFiles.Count == 0) return;
            SectionTitle(Loc.T("PdfTopFiles"), 72);

            double xName = Margin, xFolder = 230, xMod = 430, xSize = PageW - Margin;
            void Head() => TableHeader(
                (Loc.T("PdfColName"), xName, xFolder - xName - 10, false),
                (Loc.T("PdfColFolder"), xFolder, xMod - xFolder - 10, false),
                (Loc.T("PdfColModified"), xMod, 80, false),
                (Loc.T("PdfColSize"), xSize - 60, 60, true));
            Head();

            foreach (var r in _data.TopFiles)
            {
                if (_y + 17 > PageH - Margin - FooterH) { NewPage(); Head(); }
                Text(r.Name, xName, _y, 9, Ink, true, xFolder - xName - 8);
                Text(r.Folder, xFolder, _y, 8.5, Sub, false, xMod - xFolder - 8, middleEllipsis: true);
                // Times before 1980 are left blank; other times are converted to local time and
                // formatted with the localized pattern.
                var when = r.LastWriteUtc.Year >= 1980 ? r.LastWriteUtc.ToLocalTime().ToString(Loc.T("DateFormat"), CultureInfo.InvariantCulture) : "";
                Text(when, xMod, _y, 8.5, Sub, false, 80);
                Text(Size(r.Size), xSize, _y, 9, Ink, true, right: true);
                _y += 17;
            }
            _y += 16;
        }

        private void Types()
        {
            if (_data.Types.Count == 0) return;
            // Only the first 14 types get their own row; an empty extension is shown with a
            // localized label.
            var rows = _data.Types.Take(14).Select(t => (
                t.Extension.Length == 0 ? Loc.T("PdfNoExt") : t.Extension, t.Size, t.Count)).ToList();
            if (_data.Types.Count > 14)
            {
                var rest = _data.Types.Skip(14).ToList();
                // The remaining types are merged into one row that sums their sizes and counts;
                // for example, 20 types give 14 rows plus one for the other 6.
                rows.Add((Loc.F("PdfOtherTypes", Count(rest.Count)), rest.Sum(t => t.Size), rest.Sum(t => t.Count)));
            }
            // Shares are of all types, others row included.
            long total = _data.Types.Sum(t => t.Size);
            SectionTitle(Loc.T("PdfTypes"), 72);

            double xType = Margin, xBar = 190, xPct = 425, xFiles = 490, xSize = PageW - Margin;
            void Head() => TableHeader(
                (Loc.T("PdfColType"), xType, xBar - xType - 10, false), (Loc.T("PdfColShare"), xBar, 200, false),
                (Loc.T("PdfColFiles"), xFiles - 60, 60, true), (Loc.T("PdfColSize"), xSize - 60, 60, true));
            Head();

            foreach (var (ext, size, files) in rows)
            {
                if (_y + 17 > PageH - Margin - FooterH) { NewPage(); Head(); }
                double pct = total > 0 ? size * 100.0 / total : 0;
                Text(ext, xType, _y, 9.5, Ink, true, xBar - xType - 10);
                ShareBar(xBar, _y + 4.5, 200, pct, Accent);
                Text(Pct(pct), xPct, _y, 8.5, Sub, right: true);
                Text(Count(files), xFiles, _y, 9, Sub, right: true);
                Text(Size(size), xSize, _y, 9.5, Ink, true, right: true);
                _y += 17;
            }
            _y += 16;
        }

        private void Ages()
        {
            long total = _data.Ages.Sum(a => a.Size);
            if (total <= 0) return;
            // The space asked for covers the bar, the header and every row, so this section is
            // kept on one page; its rows do not check for page breaks themselves.
            SectionTitle(Loc.T("PdfAges"), 44 + _data.Ages.Count * 17);

            double x = Margin;
            for (int i = 0; i < _data.Ages.Count; i++)
            {
                // Widths are proportional to size, so the segments fill the content width exactly;
                // colors repeat after the sixth bucket.
                double w = ContentW * _data.Ages[i].Size / total;
                Rect(x, _y, w, 12, AgeColors[i % AgeColors.Length]);
                x += w;
            }
            _y += 22;

            double xPct = 370, xFiles = 470, xSize = PageW - Margin;
            TableHeader(
                (Loc.T("PdfColModified"), Margin, 200, false), (Loc.T("PdfColShare"), xPct - 60, 60, true),
                (Loc.T("PdfColFiles"), xFiles - 60, 60, true), (Loc.T("PdfColSize"), xSize - 60, 60, true));
            for (int i = 0; i < _data.Ages.Count; i++)
            {
                var a = _data.Ages[i];
                Rect(Margin, _y + 3, 8, 8, AgeColors[i % AgeColors.Length], 2);
                // Labels come from the localized keys "Age0", "Age1", and so on, by bucket index.
                Text(AgeLabel(i, _data.Ages.Count), Margin + 16, _y, 9.5, Ink, false, 200);
                Text(Pct(a.Size * 100.0 / total), xPct, _y, 8.5, Sub, right: true);
                Text(Count(a.Count), xFiles, _y, 9, Sub, right: true);
                Text(Size(a.Size), xSize, _y, 9.5, Ink, true, right: true);
                _y += 17;
            }
            _y += 16;
        }

        private static string AgeLabel(int i, int n) => Loc.T("Age" + Math.Min(i, n - 1));

        /// <summary>Adds a note when the statistics are out of date.</summary>
        private void Notes()
        {
            if (!_data.StatsStale) return;
            var text = Loc.T("PdfStale");
            // Only a margin's worth of space is ensured; a stale note longer than that can still
            // reach the footer band.
            Ensure(Margin);
            _y += Paragraph(text, Margin, _y, ContentW, 8.5, Sub) + 6;
        }

        public void FinishFooters()
        {
            // Closes the last page's graphics from Build so each page can be reopened for the
            // footer pass.
            _g?.Dispose();
            int total = _pages.Count;
            for (int i = 0; i < total; i++)
            {
                // Append mode draws on top of what the page already has instead of replacing it.
                // Assigning _g lets HLine and Text draw to this page, and the using declaration
                // disposes it at the end of each iteration.
                using var g = XGraphics.FromPdfPage(_pages[i], XGraphicsPdfPageOptions.Append);
                _g = g;
                // The footer text sits at 841.89 − 40 − 10 = 791.89 points, with its rule 6 points
                // above. This lies inside the band that Ensure keeps free.
                double fy = PageH - Margin - 10;
                HLine(fy - 6, Line, 0.75);
                Text("Diskat " + _data.Version + "  ·  product.example", Margin, fy, 8, Sub);
                // The page number is shown against the total, right-aligned at the margin; both
                // are known only now that every page exists.
                Text(Loc.F("PdfPage", i + 1, total), PageW - Margin, fy, 8, Sub, right: true);
            }
        }
    }
}
