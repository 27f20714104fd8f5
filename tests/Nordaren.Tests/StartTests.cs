using Nordaren.Core;

namespace Nordaren.Tests;

// Starting Nordaren: the nordaren:// link it is started with, when a waiting update may install, the
// shortcuts and reading key as Settings and the tray name them, and the settings file.
public class StartTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("nordaren-start-").FullName;

    public StartTests() => AppSettings.Folder = _folder;

    public void Dispose() => Directory.Delete(_folder, true);

    // The arguments, space-separated; the key is read from the last one.
    [Theory]
    [InlineData("NORDAREN://activate?from=email&key=LIC1.a%2Db.c", "NORDAREN://activate?from=email&key=LIC1.a%2Db.c", "LIC1.a-b.c")]
    [InlineData("nordaren://activate", "nordaren://activate", null)]
    [InlineData("nordaren://activate?key=", "nordaren://activate?key=", null)]
    [InlineData("--background https://nordaren.example/activate?key=LIC1.a.b", null, null)]
    public void LinkAtStart(string args, string? link, string? key)
    {
        var argv = args.Split(' ');
        Assert.Equal(link, ActivationLink.In(argv));
        Assert.Equal(key, ActivationLink.KeyIn(argv[^1]));
    }

    // The last reading ended at 14:00.
    [Theory]
    [InlineData(true, false, false, 15, true)]
    [InlineData(false, false, false, 60, false)] // nothing downloaded
    [InlineData(true, true, false, 60, false)]   // reading
    [InlineData(true, false, true, 60, false)]   // a Nordaren window open
    [InlineData(true, false, false, 14, false)]  // still too soon
    public void UpdateInstallsWhenIdle(bool waiting, bool reading, bool window, int minutesLater, bool installs)
    {
        var lastBusy = new DateTime(2025, 3, 1, 14, 0, 0);
        Assert.Equal(installs, Updates.MayInstallNow(waiting, reading, window, lastBusy, lastBusy.AddMinutes(minutesLater)));
    }

    // Each label the Settings lists and the tray show names the keys registered for it (Alt 1, Ctrl 2,
    // Shift 4), and finds its combination again; an unassigned or unknown label finds none.
    [Fact]
    public void ShortcutLabelsNameTheirKeys()
    {
        foreach (var presets in new[] { HotkeyCombo.ReadPresets, HotkeyCombo.SavePresets, HotkeyCombo.PausePresets, HotkeyCombo.StopPresets })
        {
            foreach (var combo in presets)
            {
                var key = combo.Vk switch { 0x20 => "Space", 0xBE => ".", var vk => ((char)vk).ToString() };
                var named = ((combo.Modifiers & 2) != 0 ? "Ctrl+" : "") + ((combo.Modifiers & 1) != 0 ? "Alt+" : "")
                    + ((combo.Modifiers & 4) != 0 ? "Shift+" : "") + key;
                Assert.Equal(named, combo.Label);
                Assert.Same(combo, HotkeyCombo.Find(presets, combo.Label));
            }

            Assert.Null(HotkeyCombo.Find(presets, null!));
            Assert.Null(HotkeyCombo.Find(presets, "Ctrl+Shift+Q"));
        }
    }

    // Modifiers: Ctrl 1, Alt 2, Shift 4, Windows 8. A null label is a refused key, whose modifiers drop.
    [Theory]
    [InlineData("F6", 0, 17, "Ctrl + F6")]            // only the low four bits are modifiers
    [InlineData("Custom", 0x2D, 0, "Insert")]
    [InlineData("Custom", 'A', 4, null)]              // Shift still types
    [InlineData("Custom", 0, 1, null)]                // no key captured
    [InlineData("F6", 0, 2, null)]                    // letting go of Alt opens the menu
    public void HoldKeyAsSettingsGiveIt(string holdKey, int code, int mods, string? label)
    {
        var settings = new AppSettings { HoldKey = holdKey, HoldKeyCode = code == 0 ? null : code, HoldKeyMods = mods };
        Assert.Equal(label is null ? KeyMods.None : (KeyMods)(mods & 15), settings.HoldKeyModsInUse);
        if (label is not null)
        {
            Assert.Equal(label, settings.HoldKeyLabel);
        }
    }

    [Fact]
    public void SettingsSurviveARestart()
    {
        var first = AppSettings.Load();
        Assert.True(first.IsNewInstall);
        first.HoldKeyValue = HoldKeyChoice.Custom;
        first.HoldKeyCode = 0x77;
        first.HoldKeyMods = 1;
        first.ShortcutEnabled = false;
        first.ReadHotkey = "Ctrl+Alt+Space";
        first.StopHotkey = "Alt+Shift+X";
        first.InstantStart = false;
        first.WelcomeShown = true;
        first.Exclusions = ["notepad"];
        first.Save();

        var again = AppSettings.Load();
        Assert.False(again.IsNewInstall);
        Assert.Equal(("Ctrl + F8", false, "Ctrl+Alt+Space", null, "Alt+Shift+X", false, true),
            (again.HoldKeyLabel, again.ShortcutEnabled, again.ReadHotkey, (string?)again.PauseHotkey, again.StopHotkey,
                again.InstantStart, again.WelcomeShown));
        Assert.Equal(["notepad"], again.Exclusions);
    }

    // A file that fails to load once, say for one malformed value, is kept for the next start.
    [Fact]
    public void UnreadableSettingsAreKept()
    {
        var path = Path.Combine(_folder, "settings.json");
        const string saved = """{"ReadHotkey":5,"InstallId":"install-1"}""";
        File.WriteAllText(path, saved);
        Assert.False(AppSettings.Load().IsNewInstall);
        Assert.Equal(saved, File.ReadAllText(path));
    }

    [Fact]
    public void RetiredVoiceMovesOnLoad()
    {
        File.WriteAllText(Path.Combine(_folder, "settings.json"),
            """{"PremiumVoiceId":"pNInz6obpgDQGcFmaJgB","PremiumVoiceName":"Adam"}""");
        var loaded = AppSettings.Load();
        Assert.Equal((DefaultPremiumVoice.Id, "Wyatt - Seasoned Mentor", false),
            (loaded.PremiumVoiceId, loaded.PremiumVoiceName, loaded.IsNewInstall));
        // Saved as it moved, so the next start reads the new voice from the file.
        Assert.Equal(DefaultPremiumVoice.Id, AppSettings.Load().PremiumVoiceId);
    }
}
