/*
 * Every text a user sees, looked up by key in the tables of Strings.cs. The language is chosen
 * once at start (the remembered choice, else the system's, else English) and can be switched
 * while the program runs; LanguageChanged tells the window to rebuild its texts.
 */
using System.Globalization;

namespace Diskat.Core;

public static class Loc
{
    public sealed record Language(string Code, string Name);

    /// <summary>
    /// Each language under its own name, as the language menu shows it.
    /// </summary>
    public static readonly IReadOnlyList<Language> Languages =
    [
        new("de", "Deutsch"), new("en", "English"), new("es", "Español"), new("fr", "Français"),
        new("id", "Bahasa Indonesia"), new("ja", "日本語"), new("ko", "한국어"), new("pt", "Português"),
        new("ru", "Русский"), new("vi", "Tiếng Việt"), new("zh", "中文"),
    ];

    // Declared before Lang, whose initialiser reads it.
    private static readonly Dictionary<string, Dictionary<string, string>> Tables = new()
    {
        ["de"] = Strings.De, ["en"] = Strings.En, ["es"] = Strings.Es, ["fr"] = Strings.Fr,
        ["id"] = Strings.Id, ["ja"] = Strings.Ja, ["ko"] = Strings.Ko, ["pt"] = Strings.Pt,
        ["ru"] = Strings.Ru, ["vi"] = Strings.Vi, ["zh"] = Strings.Zh,
    };

    public static string Lang { get; private set; } = Initial();

    public static event Action? LanguageChanged;

    private static string Initial()
    {
        if (Settings.Current.Language is { } saved && Tables.ContainsKey(saved)) return saved;
        var system = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return Tables.ContainsKey(system) ? system : "en";
    }

    /// <summary>
    /// A key missing from the current table falls back to English, and then to the key itself, so
    /// a gap shows up on screen instead of throwing.
    /// </summary>
    public static string T(string key) =>
        Tables[Lang].TryGetValue(key, out var text) || Strings.En.TryGetValue(key, out text) ? text : key;

    public static string F(string key, params object[] args) => string.Format(T(key), args);

    /// <summary>
    /// The choice from the language menu: kept for the next start.
    /// </summary>
    public static void SetLanguage(string code)
    {
        if (!Use(code)) return;
        Settings.Current.Language = code;
        Settings.Current.Save();
        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// The --lang option: this run only, nothing is remembered.
    /// </summary>
    public static void UseForSession(string code) => Use(code);

    // A code with no table changes nothing.
    private static bool Use(string code)
    {
        if (!Tables.ContainsKey(code)) return false;
        Lang = code;
        return true;
    }
}
