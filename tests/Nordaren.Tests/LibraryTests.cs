using Nordaren.Core;

namespace Nordaren.Tests;

public sealed class LibraryTests : IDisposable
{
    // The queue and the stats live in the application-data folder, XDG_CONFIG_HOME here; StatsStore takes
    // its path once, so every test of this class uses the same folder, emptied after each.
    static readonly string Home = Path.Combine(Path.GetTempPath(), "nordaren-library-" + Environment.ProcessId);
    readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    readonly string _folder = AppSettings.Folder;
    static readonly DateTime Day = new(2024, 3, 10, 18, 0, 0);

    public LibraryTests()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
        AppSettings.Folder = Path.Combine(Home, "Nordaren");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _xdg);
        AppSettings.Folder = _folder;
        Directory.Delete(Home, true);
    }

    [Fact]
    public void QueuePlaysOnAndSurvivesReload()
    {
        var queue = QueueStore.Load();
        int changes = 0;
        queue.Changed += () => changes++;
        QueueItem Item(string text) => new(Guid.NewGuid(), Day, "Word", "WINWORD", text);
        var (a, b, c, again) = (Item("First one."), Item("Second one."), Item("Third one."), Item("First one."));
        foreach (var item in new[] { a, b, c, again }) queue.Add(item);
        Assert.Equal([b, c, again], queue.Items);

        // Play all starts at the first unheard; "Play from here" on c goes on after it only.
        Assert.Equal(b, queue.Next(a.Id));
        queue.MarkListened(c.Id);
        Assert.Equal(again, queue.Next(c.Id));
        queue.MarkListened(again.Id);
        Assert.Null(queue.Next(again.Id));
        Assert.Equal([b], queue.Unlistened);
        Assert.Equal(6, changes);

        var reloaded = QueueStore.Load();
        Assert.Equal(queue.Items, reloaded.Items);
        reloaded.ClearListened();
        Assert.Equal([b], reloaded.Items);
        reloaded.Remove(b.Id);
        Assert.Empty(QueueStore.Load().Items);
    }

    [Fact]
    public void StatsKeepTotalsHistoryAndOtherComputers()
    {
        var stats = StatsStore.Load();
        int changes = 0;
        stats.Changed += () => changes++;
        stats.Add(new ListenEntry(Day.AddDays(-1), "Word", 50, 20, false, "WINWORD"));
        stats.Add(new ListenEntry(Day, "Edge", 100, 40, true, "msedge"));
        stats.Add(new ListenEntry(Day, "Edge", 0, 5, true, "msedge"));   // nothing heard
        stats.SetOthers(new SharedListening(30, 10, new() { ["2024-03-10"] = 30 }, 1));
        Assert.Equal(3, changes);
        Assert.True(File.Exists(Path.Combine(AppSettings.Folder, "stats.json")));

        var reloaded = StatsStore.Load();
        var shown = reloaded.Shown;
        Assert.Equal((150, 180, 130, 2), (reloaded.Stats.TotalWords, shown.TotalWords, shown.WordsOn(Day), shown.CurrentStreak(Day)));
        Assert.Equal(["Edge", "Word"], HistoryGroup.Group(reloaded.Recent).Select(g => g.AppName));

        // Clearing the history keeps the totals.
        reloaded.ClearHistory();
        reloaded = StatsStore.Load();
        Assert.Empty(reloaded.Recent);
        Assert.Equal(180, reloaded.Shown.TotalWords);
    }

    [Theory]
    [InlineData("null")]
    [InlineData("[{ not json")]
    public void UnreadableFilesStartEmpty(string content)
    {
        Directory.CreateDirectory(AppSettings.Folder);
        File.WriteAllText(Path.Combine(AppSettings.Folder, "queue.json"), content);
        File.WriteAllText(Path.Combine(AppSettings.Folder, "stats.json"), content);
        Assert.Empty(QueueStore.Load().Items);
        var stats = StatsStore.Load();
        Assert.Equal((0, 0), (stats.Shown.TotalWords, stats.Recent.Count));
    }

    // Own fixes, the fetched shared ones and the switch, joined as ApplySettings joins them.
    [Theory]
    [InlineData(true, "Send the jif to sequel.")]
    [InlineData(false, "Send the jif to SQL.")]
    public void FixesAndAppVoicesSurviveReload(bool useShared, string said)
    {
        var s = AppSettings.Load();
        s.VoiceId = "voice-a";
        s.AppVoices.Add(new AppVoiceRule("WINWORD", "Word", "voice-b"));
        s.Pronunciations.Add(new PronunciationRule("GIF", "jif"));
        s.SharedPronunciations = [new("gif", "gift"), new("SQL", "sequel")];
        s.UseSharedPronunciations = useShared;
        s.Save();

        var t = AppSettings.Load();
        Assert.Equal(("voice-b", "voice-a"), (t.VoiceFor("winword"), t.VoiceFor("notepad")));
        try
        {
            Pronunciations.Rules = Pronunciations.Combined(t.Pronunciations, t.SharedPronunciations, t.UseSharedPronunciations);
            Assert.Equal(said, TextSegmenter.SpeechNormalized("Send the GIF to SQL."));
        }
        finally { Pronunciations.Rules = []; }
    }
}
