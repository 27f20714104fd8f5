/*
 * Checks listening statistics, history grouping and small usage-policy deciders against exact
 * expected values. Every date is an offset from one fixed evening, so day boundaries and streaks
 * never depend on the real clock.
 */
using Nordaren.Core;

namespace Nordaren.Tests;

public class StatsTests
{
    private static readonly DateTime Today = new(2024, 3, 10, 18, 0, 0);

    [Fact]
    public void CountedByDay()
    {
        var stats = new ListeningStats();
        // The negative count adds no words, but its 30 seconds still count: 120 words over 60
        // seconds gives the average of 120 per minute.
        stats.Record(120, 30, Today);
        stats.Record(-5, 30, Today.AddDays(-1));
        stats.Record(0, 0, Today.AddDays(-2));
        Assert.Equal((120, 60.0, 120), (stats.TotalWords, stats.TotalSeconds, stats.WordsOn(Today.Date)));
        Assert.Equal([(Today.Date.AddDays(-2), 0), (Today.Date.AddDays(-1), 0), (Today.Date, 120)], stats.RecentDays(3, Today));
        Assert.Equal(120, stats.AverageWpm);
        // The dash and the ellipsis are not words, but 42 is.
        Assert.Equal(3, ListeningStats.CountWords("Hello - world\t42 …"));
    }

    // Words on each day, oldest first, ending today.
    [Theory]
    [InlineData("5 5 0", 2)]      // today may still be in progress
    [InlineData("5 0 5 5", 2)]    // a missing day ends the streak
    [InlineData("5 5 0 0", 0)]
    public void Streaks(string days, int streak)
    {
        var stats = new ListeningStats();
        var words = days.Split(' ').Select(int.Parse).ToArray();
        // The last entry lands on Today, and each earlier one falls one day before the next.
        for (int i = 0; i < words.Length; i++) stats.Record(words[i], 1, Today.AddDays(i - words.Length + 1));
        Assert.Equal(streak, stats.CurrentStreak(Today));
    }

    [Fact]
    public void OtherComputersFoldedIn()
    {
        var stats = new ListeningStats();
        stats.Record(100, 10, Today);
        Assert.Same(stats, stats.With(null));
        // Shared day keys are yyyy-MM-dd strings, and the result is a new instance, so the
        // original still has 100 words today.
        var all = stats.With(new SharedListening(50, 20, new() { ["2024-03-10"] = 40, ["2024-03-09"] = 10 }, 2));
        Assert.Equal((150, 30.0, 140, 10), (all.TotalWords, all.TotalSeconds, all.WordsOn(Today), all.WordsOn(Today.AddDays(-1))));
        Assert.Equal(100, stats.WordsOn(Today));
        // With only 10 seconds of listening, no average is reported.
        Assert.Null(stats.AverageWpm);
    }

    [Fact]
    public void OldDaysPruned()
    {
        var stats = new ListeningStats();
        for (int i = 401; i >= 0; i--) stats.Record(1, 1, Today.AddDays(-i));
        // The daily map keeps 401 days and drops the oldest, while the total still counts all 402.
        Assert.Equal((401, 0, 1), (stats.DailyWords.Count, stats.WordsOn(Today.AddDays(-401)), stats.WordsOn(Today.AddDays(-400))));
        Assert.Equal(402, stats.TotalWords);
    }

    [Fact]
    public void HistoryGroups()
    {
        ListenEntry E(int hour, int minute, string app = "Word", bool selection = false, int day = 10) =>
            new(new DateTime(2024, 3, day, hour, minute, 0), app, 10, 5, selection, app + "-id");
        // Entries come newest first. Gaps of 10 and 14 minutes stay in one group, a 16-minute gap
        // starts a new one, and a selection reading or another app stands alone. The entry at
        // 23:58 on the day before is not joined to 0:05.
        var rows = HistoryGroup.Group([E(10, 20), E(10, 10), E(9, 56), E(9, 40), E(9, 38, selection: true), E(9, 30, "Mail"), E(0, 5), E(23, 58, day: 9)]);
        Assert.Equal(["Word 3 10:20 9:56", "Word 1 9:40 9:40", "Word 1 9:38 9:38", "Mail 1 9:30 9:30", "Word 1 0:05 0:05", "Word 1 23:58 23:58"],
            rows.Select(r => $"{r.AppName} {r.Count} {r.Date:H:mm} {r.Earliest:H:mm}"));
        Assert.Equal(30, rows[0].Words);
    }

    [Theory]
    [InlineData("de", true)]
    [InlineData("US", false)]
    [InlineData(null, false)]
    public void OptInRegions(string? region, bool optIn)
    {
        // Lowercase "de" is opt-in and null is not, and new installs are on exactly where the
        // region is not opt-in.
        Assert.Equal(optIn, UsagePolicy.IsOptInRegion(region!));
        Assert.Equal(!optIn, UsagePolicy.OnForNewInstall(region!));
    }

    [Theory]
    [InlineData(null, "first-reading", "2024-03-10")]
    [InlineData("2024-03-10", "", "2024-03-10")]
    [InlineData("2024-03-04", "came-back", "2024-03-04")]
    [InlineData("2024-03-03", "came-back week-later", "2024-03-03")]
    [InlineData("3/3/2024", "", "3/3/2024")]
    public void ReadingSteps(string? first, string steps, string kept)
    {
        // Today is March 10, so March 4 is six days back and March 3 is seven. A missing day
        // becomes today, and text not in yyyy-MM-dd form earns nothing and is returned as is.
        var (earned, day) = UsagePolicy.ReadingSteps(first, Today);
        Assert.Equal((steps, kept), (string.Join(" ", earned), day));
    }

    [Theory]
    [InlineData(10, false, true)]
    [InlineData(9, false, false)]
    [InlineData(50, true, false)]
    public void ReviewAsked(int readings, bool asked, bool ask)
        => Assert.Equal(ask, ReviewPrompt.ShouldAsk(readings, asked));

    /// <summary>
    /// Without leave to start, nothing happens. A fresh install starts even if it started before,
    /// and otherwise only a first start goes ahead.
    /// </summary>
    [Theory]
    [InlineData(false, true, false, FreeMinutesStart.Step.Nothing)]
    [InlineData(true, true, true, FreeMinutesStart.Step.Start)]
    [InlineData(true, false, false, FreeMinutesStart.Step.Start)]
    [InlineData(true, false, true, FreeMinutesStart.Step.Nothing)]
    public void FreeMinutes(bool canStart, bool justInstalled, bool startedBefore, FreeMinutesStart.Step step)
        => Assert.Equal(step, FreeMinutesStart.Decide(canStart, justInstalled, startedBefore));
}
