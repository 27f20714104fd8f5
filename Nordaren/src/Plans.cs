namespace Nordaren;

/// <summary>
/// Where to send someone who wants to buy a plan or an extra pack of hours, with the prices shown
/// beside each link. The desktop app holds no card details and never takes payments itself.
/// </summary>
internal static class Plans
{
    // Premium plan purchase links.
    public const string MonthlyUrl = "https://buy.stripe.com/PREMIUM_MONTHLY_LINK";
    public const string YearlyUrl = "https://buy.stripe.com/PREMIUM_YEARLY_LINK";

    // Human prices, so nobody's card is charged an amount they never saw.
    public const string MonthlyPrice = "$9.99 a month";
    public const string YearlyPrice = "$79 a year";
    /// <summary>
    /// Max at $249 a year works out to about $20.75 a month against $24.99 monthly; Premium at $79
    /// a year is about $6.58 a month against $9.99.
    /// </summary>
    public const int PremiumHours = 5; // voice-hours included a month on either interval

    // Nordaren Max, the higher tier: fifteen voice-hours a month, not counting extra packs.
    public const string MaxMonthlyUrl = "https://buy.stripe.com/MAX_MONTHLY_LINK";
    public const string MaxYearlyUrl = "https://buy.stripe.com/MAX_YEARLY_LINK";
    public const string MaxMonthlyPrice = "$24.99 a month";
    public const string MaxYearlyPrice = "$249 a year";
    public const int MaxHours = 15;

    // A sample of the premium voice, so it can be heard before anyone pays.
    public const string VoiceSampleUrl = "https://nordaren.example/media/voice-wyatt.mp3";

    // The recovery page on the website.
    public const string RecoverPageUrl = "https://nordaren.example/recover";

    // The website's pricing section, with every plan and pack compared.
    public const string ComparePlansUrl = "https://nordaren.example/#pricing";

    // One-off hour packs, on top of a plan's monthly hours, with their prices shown before card details.
    public static readonly (int Hours, string Price, string Url)[] ExtraPacks =
    {
        (1, "$3.29", "https://buy.stripe.com/EXTRA_PACK_1_LINK"),
        (3, "$8.99", "https://buy.stripe.com/EXTRA_PACK_3_LINK"),
        (5, "$14.49", "https://buy.stripe.com/EXTRA_PACK_5_LINK"),
    };
}
