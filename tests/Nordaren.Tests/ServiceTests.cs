/*
 * Sends feedback, reviews, pronunciation fixes, listening totals and premium speech through the
 * app's own code to the local service the base class starts for each test. It then checks what
 * NordarenService kept or granted. The Feedback send calls return null on success and a message
 * for the person otherwise.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Nordaren.Core;
using Nordaren.Stubs;

namespace Nordaren.Tests;

// Feedback, reviews, shared fixes, listening and premium speech, sent by the app's own code to the
// service stand-in on 127.0.0.1.
public class ServiceTests : ServiceStandIn
{

    // ReportBody and ReviewBody read DashboardWindow.Version, and a WPF window can't be loaded here, so
    // these are the bodies they write: every key of a report with a note, and of a review.
    static Dictionary<string, string?> Report() => new()
    {
        ["install"] = "install-1", ["source"] = "windows", ["app"] = "Word", ["problem"] = Feedback.Code(Feedback.Problem.SkippedText),
        ["mode"] = "highlight", ["origin"] = "highlight", ["version"] = "1.0.0", ["note"] = "It stopped early.",
    };

    static Dictionary<string, object?> Review() => new()
    {
        ["install"] = "install-1", ["source"] = "windows", ["stars"] = 5, ["version"] = "1.0.0", ["show"] = true,
        ["text"] = "Lovely.", ["name"] = "Ann",
    };

    [Fact]
    public async Task ReportAndReviewKept()
    {
        Assert.Null(await Feedback.SendAsync(Report()));
        var report = Assert.Single(NordarenService.Reports);
        Assert.Equal(["Word", "skipped-text", "It stopped early."], new[] { "app", "problem", "note" }.Select(k => (string?)report[k]));

        Assert.Null(await Feedback.SendReviewAsync(Review()));
        var review = Assert.Single(NordarenService.Reviews);
        Assert.Equal((5, "Lovely.", true), ((int)review["stars"]!, (string?)review["text"], (bool)review["show"]!));
    }

    // What the person is told when the service refuses or can't be reached.
    [Theory]
    [InlineData("report", "problem", "The report wasn't accepted.")]
    [InlineData("review", "show", "The review wasn't accepted.")]
    [InlineData("report", null, "Couldn't reach the server. Try again later.")]
    public async Task Refusals(string kind, string? dropped, string said)
    {
        // With no key to drop, the service is stopped, which gives the can't-reach message.
        // Otherwise one required key is removed so the service refuses. Both bodies lose the key,
        // but only the one named by kind is sent.
        if (dropped is null) await _service.StopAsync();
        var report = Report();
        var review = Review();
        if (dropped is not null) { report.Remove(dropped); review.Remove(dropped); }
        Assert.Equal(said, kind == "report" ? await Feedback.SendAsync(report) : await Feedback.SendReviewAsync(review));
        // Neither a refusal nor a failed connection stores anything.
        Assert.Empty(NordarenService.Reports.Concat(NordarenService.Reviews));
    }

    [Fact]
    public async Task SharedFixesComeBack()
    {
        Feedback.Suggest("install-1", new PronunciationRule("GIF", "jif"));
        List<PronunciationRule>? shared = [];
        // Suggest is not awaited, so SharedAsync is polled up to 100 times, 20 ms apart. The loop
        // also ends early if SharedAsync gives null.
        for (int i = 0; i < 100 && shared is { Count: 0 }; i++)
        {
            await Task.Delay(20);
            shared = await Feedback.SharedAsync();
        }
        Assert.Equal([("GIF", "jif")], shared!.Select(r => (r.Word, r.SayAs)));
        await _service.StopAsync();
        // Once the service is stopped, SharedAsync gives null rather than an empty list.
        Assert.Null(await Feedback.SharedAsync());
    }

    // AppController makes WPF things when built, so the listening call is run on one that never was
    // built, holding only the settings and stats it reads.
    static async Task<SharedListening?> Share(string seat, int words, int day)
    {
        var stats = new ListeningStats();
        // Seconds are words / 3, so 300 words on 1 March record 100 s.
        stats.Record(words, words / 3.0, new DateTime(2025, 3, day));
        // The constructor is skipped, so Settings and Stats are set through their auto-property
        // backing fields. SendListeningAsync, which is not public, is invoked by reflection.
        var app = (AppController)RuntimeHelpers.GetUninitializedObject(typeof(AppController));
        var store = StatsStore.InMemory(stats, []);
        typeof(AppController).GetField("<Settings>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(app, new AppSettings { ListeningId = seat });
        typeof(AppController).GetField("<Stats>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(app, store);
        await (Task)typeof(AppController).GetMethod("SendListeningAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(app, ["plus-key"])!;
        // Others is what the call stored about other computers, and null when there are none.
        return store.Others;
    }

    [Fact]
    public async Task ListeningSharedBetweenComputers()
    {
        NordarenService.Grant("plus-key", plan: "Plus");
        Assert.Null(await Share("desk", 300, 1));
        // The laptop sees only the desk: 300 words, 100 s, one computer. When the desk sends
        // again, it sees the laptop's 120 words, not its own.
        var others = await Share("laptop", 120, 2);
        Assert.Equal((300, 100.0, 1), (others!.Words, others.Seconds, others.Computers));
        Assert.Equal(300, others.Days["2025-03-01"]);
        Assert.Equal(120, (await Share("desk", 330, 1))!.Words);
    }

    [Fact]
    public async Task PremiumSpeechRefusedThenStreamed()
    {
        const string text = "Read this aloud.";
        var left = new List<int>();
        var sound = new MemoryStream();
        IReadOnlyList<WordTime>? words = null;
        Task Speak() => PremiumSpeech.StreamAsync(new PremiumRoute("trial-code", "voice-1", left.Add), PacePreset.Slow, text,
            (pcm, w) => { sound.Write(pcm); words = w; }, CancellationToken.None, times: true, firstOfReading: true);

        // Before Grant, the trial code has no minutes, so the call throws with UsedUp set and
        // writes no sound.
        var refused = await Assert.ThrowsAsync<PremiumException>(Speak);
        Assert.True(refused.UsedUp);
        Assert.Equal(0, sound.Length);

        NordarenService.Grant("trial-code", minutes: 1);
        await Speak();
        var clip = new PcmClip(PremiumSpeech.Format, sound.ToArray(), words);
        // Slow asks the model for 0.85: 16 units at 12.75 a second.
        Assert.Equal(2 * (int)Math.Round(16 / 12.75 * 24_000), clip.Data.Length);
        // Each character is one unit here. "this" starts after 5 units, 5 / 12.75 = 0.392 s, and
        // "aloud." starts after 10.
        Assert.Equal([(0.0, "Read"), (0.392, "this"), (0.784, "aloud.")],
            clip.Words!.Select(w => (w.Seconds, text.Substring(w.Spoken.Location, w.Spoken.Length))));
        // The route's callback gets exactly one value: 900 less the 16 units spoken.
        Assert.Equal([900 - 16], left);
    }
}
