/*
 * Tests the process-wide language state in Loc. SetLanguage switches, saves to settings and raises
 * LanguageChanged; UseForSession switches without saving; T looks up a string and F formats one.
 * Each test puts English back in finally, since later tests read the same state.
 */
using System.Globalization;
using Diskat.Core;
using Xunit;

namespace Diskat.Tests;

public class LocTests
{
    [Fact]
    public void SetLanguage_switches_remembers_and_tells()
    {
        int raised = 0;
        Action onChange = () => raised++;
        // The handler is removed in finally, so later language changes do not count into this
        // closure.
        Loc.LanguageChanged += onChange;
        try
        {
            Loc.SetLanguage("fr");
            Assert.Equal(("fr", 1), (Loc.Lang, raised));
            Assert.Equal(Strings.Fr["Scan"], Loc.T("Scan"));
            Assert.Equal("fr", Settings.Current.Language);
            // SetLanguage has already written the settings file under the roaming application data
            // folder when it returns.
            var saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Diskat", "settings.json");
            Assert.Contains("\"fr\"", File.ReadAllText(saved));

            // A code with no table changes nothing.
            Loc.SetLanguage("xx");
            Assert.Equal(("fr", 1), (Loc.Lang, raised));
        }
        finally
        {
            Loc.LanguageChanged -= onChange;
            Loc.SetLanguage("en");
        }
    }

    [Fact]
    public void UseForSession_switches_without_remembering()
    {
        // English is stored first, so the check below shows that UseForSession left the saved
        // choice alone.
        Settings.Current.Language = "en";
        Loc.UseForSession("de");
        try
        {
            Assert.Equal("de", Loc.Lang);
            Assert.Equal("Scannen", Loc.T("Scan"));
            Assert.Equal("en", Settings.Current.Language);
        }
        finally
        {
            Loc.UseForSession("en");
        }
    }

    [Fact]
    public void T_falls_back_to_the_key_and_F_formats()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal("NoSuchKey", Loc.T("NoSuchKey"));
            // Under the invariant culture 1.46 prints as 1.5, so the seconds figure is formatted
            // with one decimal.
            Assert.Equal("1 GB  ·  3 files  ·  2 folders  ·  1.5s", Loc.F("Stats", "1 GB", 3, 2, 1.46));
            Assert.Equal(11, Loc.Languages.Select(l => l.Code).Distinct().Count());
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
