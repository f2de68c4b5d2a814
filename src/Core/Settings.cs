/*
 * Keeps one process-wide settings instance, loaded from the user's JSON file the first time
 * Current is used, and writes it back on demand; a missing or unreadable file gives default
 * values, and failed saves are ignored.
 */
using System.Text.Json;

namespace Diskat.Core;

/// <summary>
/// Per-user settings persisted as JSON under
/// %APPDATA%\Diskat\settings.json.
/// </summary>
public sealed class Settings
{
    /// <summary>
    /// The folder is created only by Save, so Load simply falls back to defaults if it does not
    /// exist.
    /// </summary>
    static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Diskat", "settings.json");

    public static Settings Current { get; } = Load();

    public bool CheckForUpdatesOnStartup { get; set; } = true;
    public DateTime? LastUpdateCheckUtc { get; set; }
    /// <summary>
    /// The two-letter code the user chose in the language menu; null follows the system.
    /// </summary>
    public string? Language { get; set; }

    static Settings Load()
    {
        try
        {
            // A file that contains the JSON literal null deserialises to null, and the fallback
            // turns that into defaults.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch
        {
            // A corrupt or unreadable file degrades to defaults rather than
            // taking the app down with an exception at startup.
        }
        return new Settings();
    }

    public void Save()
    {
        try
        {
            // Needed on the first save, when the Diskat folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Best-effort: losing a setting must never surface as an error.
        }
    }
}
