using Nordaren.Core;

namespace Nordaren.Tests;

public class PremiumTests
{
    // Voices as "id:name|id:name".
    [Theory]
    [InlineData("a:Zed|FrS6cKLB1wg4WYgPa9GW:Renamed", "FrS6cKLB1wg4WYgPa9GW")]
    [InlineData("x:Zed|y:Wyatt - New", "y")]
    [InlineData("x:bob|y:alice|z:Alice", "z")]
    [InlineData("", DefaultPremiumVoice.Id)]
    public void DefaultVoice(string voices, string chosen)
    {
        // An entry without a ':' would throw here. An empty string gives no voices, so the last
        // row expects the fallback DefaultPremiumVoice.Id.
        var list = voices.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(v => (v.Split(':')[0], v.Split(':')[1]));
        Assert.Equal(chosen, DefaultPremiumVoice.Choose(list).Id);
    }

    [Theory]
    [InlineData("pNInz6obpgDQGcFmaJgB", "Wyatt - Seasoned Mentor")]
    [InlineData(DefaultPremiumVoice.Id, null)]
    [InlineData(null, null)]
    public void RetiredVoice(string? stored, string? replacement)
        => Assert.Equal(replacement, RetiredVoices.Replacement(stored)?.Name);

    [Fact]
    public void EveryRetiredVoiceReplaced()
        => Assert.All(RetiredVoices.Replacements.Keys, id => Assert.NotNull(RetiredVoices.Replacement(id)));

    [Fact]
    public void PremiumTimeSpends()
    {
        // The first assert is worked out as: (9000 − 3000) / 1000 = 6 included minutes left. (6000
        // + 2500) / 1000 = 8.5 is shown as 8 minutes in all. 3000 of 9000 is a third used.
        var time = new PremiumTime(3000, 9000, 1000, ExtraChars: 2500);
        Assert.Equal((6, 8, 1 / 3.0), (time.IncludedMinutesLeft, time.MinutesLeft, time.FractionUsed));
        // The 6000 empties the included time, so 9000 are used. The 100 after it comes out of the
        // extra characters: 2500 − 100 = 2400, which is 2 whole minutes.
        time = time.Spend(6000).Spend(100);
        Assert.Equal((9000, 2400), (time.UsedChars, time.ExtraChars));
        Assert.Equal((0, 2, 1.0), (time.IncludedMinutesLeft, time.MinutesLeft, time.FractionUsed));
        // With no extra bought, spending past the limit still counts, so 9000 + 500 gives 9500.
        Assert.Equal(9500, new PremiumTime(9000, 9000, 0).Spend(500).UsedChars);   // nothing bought
        // A zero limit reads as fully used rather than dividing by zero. With a third argument of
        // 0, 500 extra characters come back as 500.
        Assert.Equal((1.0, 500), (new PremiumTime(0, 0, 0).FractionUsed, new PremiumTime(0, 0, 0, 500).MinutesLeft));
        // Text switches to hours at 60 minutes: 125 gives "2 h 5 min".
        Assert.Equal(["59 min", "1 h 0 min", "2 h 5 min"], new[] { 59, 60, 125 }.Select(PremiumTime.Text));
    }

    /// <summary>
    /// Used up once no more than 300 characters remain. 8700 of 9000 leaves 300 and counts; 8699
    /// does not. Buying 300 more lifts 8701 back out. With no included time, 299 bought is already
    /// used up. A zero limit with nothing bought is not.
    /// </summary>
    [Theory]
    [InlineData(8699, 9000, 0, false, false)]
    [InlineData(8700, 9000, 0, false, true)]
    [InlineData(8701, 9000, 300, false, false)]
    [InlineData(0, 9000, 299, true, true)]
    [InlineData(0, 0, 0, false, false)]
    public void UsedUp(int used, int limit, int bought, bool noIncluded, bool usedUp)
        => Assert.Equal(usedUp, PremiumTime.UsedUp(used, limit, bought, noIncluded));

    /// <summary>
    /// Each row reads: the subscribed key leads, else the own code, else the added code. Otherwise
    /// the key leads only when endedHasHours, and is dropped when neither holds. A code given both
    /// as own and added appears once. CodeToBuyOn follows the added code.
    /// </summary>
    [Theory]
    [InlineData("K", true, false, "O", "A", "K", "O,A", "A")]
    [InlineData("K", false, false, "O", "A", "O", "A,K", "A")]
    [InlineData("K", false, false, null, "A", "A", "K", "A")]
    [InlineData("K", false, true, null, null, "K", "", null)]
    [InlineData("K", false, false, null, null, null, "", null)]
    [InlineData(null, true, false, null, null, null, "", null)]
    [InlineData("K", false, false, "O", "O", "O", "K", "O")]
    public void KeysAndCodes(string? key, bool subscribed, bool endedHasHours, string? own, string? added,
        string? primary, string also, string? buyOn)
    {
        var holder = new PremiumHolder(key, subscribed, endedHasHours, own, added);
        Assert.Equal((primary, also, buyOn), (holder.Primary, string.Join(",", holder.Also), holder.CodeToBuyOn));
    }

    /// <summary>
    /// Package is 24 lowercase hex characters. Token is 32 characters of letters, digits, '-' and
    /// '_'. The rows below break one rule each: capital hex, a lowercase prefix, an extra part, a
    /// non-ASCII letter, a 31-character token.
    /// </summary>
    private const string Package = "0123456789abcdef01234567", Token = "abcdefghijklmnopqrstuvwxyz-_0123";

    [Theory]
    [InlineData(" TRIAL1." + Package + " .\t" + Token + "\n", "TRIAL1." + Package + "." + Token)]
    [InlineData("TRIAL1.0123456789ABCDEF01234567." + Token, null)]
    [InlineData("trial1." + Package + "." + Token, null)]
    [InlineData("TRIAL1." + Package + "." + Token + ".x", null)]
    [InlineData("TRIAL1." + Package + "." + "abcdefghijklmnopqrstuvwxyzé_0123", null)]
    [InlineData("TRIAL1." + Package + "." + "abcdefghijklmnopqrstuvwxyz_0123", null)]
    public void HoursCodes(string raw, string? cleaned)
    {
        // Whitespace anywhere, including around the dots, is removed, not refused.
        Assert.Equal(cleaned, HoursCode.Cleaned(raw));
        // The raw text is passed when cleaning fails, to show BuyId refuses it on its own too.
        Assert.Equal(cleaned is null ? null : "free_" + Package, HoursCode.BuyId(cleaned ?? raw));
    }

    /// <summary>
    /// Only status 200 with a JSON object whose "active" is a real boolean is decided. A quoted
    /// "true", an array, cut-off JSON, no body or another status all stay Unknown.
    /// </summary>
    [Theory]
    [InlineData(200, "{\"active\":true}", SubscriptionReply.Active)]
    [InlineData(200, "{\"active\":false}", SubscriptionReply.Inactive)]
    [InlineData(200, "{\"active\":\"true\"}", SubscriptionReply.Unknown)]
    [InlineData(200, "[false]", SubscriptionReply.Unknown)]
    [InlineData(200, "{\"active\":fal", SubscriptionReply.Unknown)]
    [InlineData(200, null, SubscriptionReply.Unknown)]
    [InlineData(500, "{\"active\":false}", SubscriptionReply.Unknown)]
    public void SubscriptionAnswers(int? status, string? body, SubscriptionReply reply)
        => Assert.Equal(reply, SubscriptionReplies.Classify(status, body));

    [Fact]
    public void SubscriptionRechecks()
    {
        // The delay doubles from 120 s after the first failure: 4 failures give 120 × 2³ = 960. 5
        // would give 1920 and are held at 1800.
        Assert.Equal([120, 120, 960, 1800, 1800], new[] { 0, 1, 4, 5, 40 }.Select(f => SubscriptionReplies.RetryDelay(f).TotalSeconds));
        var now = new DateTime(2024, 5, 1, 12, 0, 0);
        // A check is skipped only with false then true and a last check under 3 hours ago. At
        // exactly 3 hours, or with no last check, it runs.
        Assert.True(SubscriptionReplies.SkipCheck(false, true, now.AddHours(-2.9), now));
        Assert.False(SubscriptionReplies.SkipCheck(false, true, now.AddHours(-3), now));
        Assert.False(SubscriptionReplies.SkipCheck(true, true, now, now));
        Assert.False(SubscriptionReplies.SkipCheck(false, false, now, now));
        Assert.False(SubscriptionReplies.SkipCheck(false, true, null, now));
    }
}
