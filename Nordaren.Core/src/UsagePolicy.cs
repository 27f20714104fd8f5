using System.Globalization;

namespace Nordaren.Core;

/// <summary>
/// What usage is worth measuring, and in which regions it may be measured without consent.
///
/// Usage records are named steps stamped with a day only.
/// </summary>
public static class UsagePolicy
{
    /// <summary>Opt-in regions: measured only with the user's consent.</summary>
    public static readonly IReadOnlySet<string> OptInRegions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "AT", "BE", "BG", "HR", "CY", "CZ", "DK", "EE", "FI", "FR", "DE", "GR", "HU", "IE", "IT",
        "LV", "LT", "LU", "MT", "NL", "PL", "PT", "RO", "SK", "SI", "ES", "SE",
        "IS", "LI", "NO", "GB", "CH",
    };

    /// <summary>
    /// A null region is treated as outside the opt-in list, so measurement is on by default for it.
    /// </summary>
    public static bool IsOptInRegion(string region) => region is not null && OptInRegions.Contains(region);

    /// <summary>On for a first install outside the opt-in regions: measurement is opt-out there.</summary>
    public static bool OnForNewInstall(string region) => !IsOptInRegion(region);

    public const string Opened = "opened";
    public const string SetupDone = "setup-done";
    public const string FirstReading = "first-reading";
    public const string FirstFailure = "first-failure";
    public const string CameBack = "came-back";
    public const string WeekLater = "week-later";

    /// <summary>
    /// The steps a reading earns, and the day of the first reading to keep.
    ///
    /// Without a first reading day this is the first reading; otherwise a reading on a later day
    /// is a return, and one at least seven days after the first is a week later.
    /// </summary>
    public static (IReadOnlyList<string> Steps, string FirstReadingDay) ReadingSteps(
        string? firstReadingDay, DateTime today)
    {
        var day = Day(today);
        if (firstReadingDay is null)
            return ([FirstReading], day);

        var steps = new List<string>();
        // Both days are yyyy-MM-dd, so ordinal comparison orders them by date: "2024-03-02" is
        // after "2024-03-01".
        if (string.CompareOrdinal(day, firstReadingDay) > 0)
            steps.Add(CameBack);
        // Seven whole days from the first reading: a first day of the 1st earns a week later on
        // the 8th, not the 7th. An unparsable stored day earns no week-later step.
        if (DateTime.TryParseExact(firstReadingDay, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var start)
            && (today.Date - start.Date).TotalDays >= 7)
            steps.Add(WeekLater);
        // The stored first reading day is kept unchanged; a second reading on the first day earns
        // no steps at all.
        return (steps, firstReadingDay);
    }

    /// <summary>yyyy-MM-dd, invariant: the day a usage record is stamped with.</summary>
    public static string Day(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
