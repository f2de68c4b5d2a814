/*
 * The fonts of the PDF report. The core build of PDFsharp finds no fonts by itself, so Install
 * hands it the fonts installed in Windows, found through WPF, which also tells which family has a
 * glyph for a character. PDFsharp reads no font collections (.ttc, as most CJK fonts come), so a
 * face from one is handed on as a font of its own, made by WPF's subsetter with every glyph kept.
 */
using System.Windows;
using System.Windows.Media;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace Diskat.UI;

public static class PdfFonts
{
    /// <summary>Tried in turn for symbols that Segoe UI lacks.</summary>
    public static readonly string[] OtherFallbacks = ["Segoe UI Symbol", "Segoe UI Emoji"];

    public static readonly string[] CjkFallbacks = ["Microsoft YaHei", "Yu Gothic", "Malgun Gothic"];

    private static readonly Lazy<HashSet<string>> Installed = new(() =>
        new(Fonts.SystemFontFamilies.Select(f => f.Source), StringComparer.OrdinalIgnoreCase));

    // Keyed by family and weight. Exports run one at a time, so it needs no lock.
    private static readonly Dictionary<string, GlyphTypeface?> Faces = new();

    private static bool _installed;

    public static void Install()
    {
        if (_installed) return;
        GlobalFontSettings.FontResolver = new Resolver();
        _installed = true;
    }

    public static bool IsAvailable(string family) => Face(family, false) is not null;

    public static bool Covers(string family, int codePoint) =>
        Face(family, false)?.CharacterToGlyphMap.ContainsKey(codePoint) == true;

    private static string Key(string family, bool bold) => bold ? family + "|bold" : family;

    // The face that WPF draws for the family, or null where the family is not installed.
    private static GlyphTypeface? Face(string family, bool bold)
    {
        var key = Key(family, bold);
        if (!Faces.TryGetValue(key, out var face))
        {
            var typeface = new Typeface(new FontFamily(family), FontStyles.Normal,
                bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            Faces[key] = face = Installed.Value.Contains(family) && typeface.TryGetGlyphTypeface(out var g) ? g : null;
        }
        return face;
    }

    private sealed class Resolver : IFontResolver
    {
        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        {
            if (Face(familyName, bold) is not { } face) return null;
            // A family with no bold face gets its regular one drawn bolder, as WPF draws it.
            return new FontResolverInfo(Key(familyName, bold),
                (face.StyleSimulations & StyleSimulations.BoldSimulation) != 0 ? XStyleSimulations.BoldSimulation : XStyleSimulations.None);
        }

        public byte[]? GetFont(string faceName)
        {
            var bold = faceName.EndsWith("|bold", StringComparison.Ordinal);
            var face = Face(bold ? faceName[..^5] : faceName, bold)!;
            var file = face.FontUri.LocalPath;
            return file.EndsWith(".ttc", StringComparison.OrdinalIgnoreCase)
                ? face.ComputeSubset(Enumerable.Range(0, face.GlyphCount).Select(i => (ushort)i).ToArray())
                : File.ReadAllBytes(file);
        }
    }
}
