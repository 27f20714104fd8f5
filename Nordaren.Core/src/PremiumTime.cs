using System;

namespace Nordaren.Core;

/// <summary>
/// The one rule of when the included time counts as used up.
/// </summary>
public static class PremiumTimeRule
{
    /// <summary>
    /// Used up when there is no included time, or when less than 300 characters of the limit are left,
    /// and fewer than 300 bought characters remain.
    /// </summary>
    public static bool UsedUp(int used, int limit, int bought, bool noIncluded = false)
        => (noIncluded || (limit > 0 && !(used + 300 < limit)))      // close to the limit, or none included
           && bought < 300;
}

/// <summary>
/// How much time a month has left, derived from the characters counted, converted to minutes only for
/// display using <see cref="CharsPerMinute"/>.
/// </summary>
public sealed record PremiumTime(
    int UsedChars,
    int LimitChars,
    int CharsPerMinute,
    int ExtraChars = 0,
    bool ServerSaysUsedUp = false)
{
    /// <summary>
    /// Negative remainder counts as zero; a zero or negative rate divides by 1. Example: limit
    /// 9000, used 3000, 1000 per minute gives 6.
    /// </summary>
    public int IncludedMinutesLeft => Math.Max(0, LimitChars - UsedChars) / Math.Max(CharsPerMinute, 1);

    /// <summary>What you bought on top, in minutes.</summary>
    public int ExtraMinutes => ExtraChars / Math.Max(CharsPerMinute, 1);

    /// <summary>Minutes still left, included and bought together.</summary>
    public int MinutesLeft => (Math.Max(0, LimitChars - UsedChars) + ExtraChars) / Math.Max(CharsPerMinute, 1);

    /// <summary>
    /// The whole bar. An unknown limit shows as exhausted rather than misleadingly full.
    /// </summary>
    public double FractionUsed => LimitChars <= 0 ? 1 : Math.Min(1.0, (double)UsedChars / LimitChars);

    /// <summary>
    /// Whether the time is used up — delegating to the one rule in <see cref="PremiumTimeRule.UsedUp"/>.
    /// </summary>
    public static bool UsedUp(int used, int limit, int extra, bool noIncluded = false)
        => PremiumTimeRule.UsedUp(used, limit, extra, noIncluded);

    /// <summary>Counts characters against the included time while they fit or nothing was bought,
    /// otherwise against the bought characters.</summary>
    public PremiumTime Spend(int chars)
        => UsedChars + chars <= LimitChars || ExtraChars <= 0
            ? this with { UsedChars = UsedChars + chars }
            : this with { ExtraChars = Math.Max(0, ExtraChars - chars) };

    /// <summary>Minutes as display text, with hours from an hour on.</summary>
    public static string Text(int minutes)
        => minutes < 60 ? $"{minutes} min" : $"{minutes / 60} h {minutes % 60} min";
}
