namespace Nordaren.Core;

/// <summary>
/// When the app may ask for a review once.
///
/// The user is asked after a number of readings, and never again once asked.
/// </summary>
public static class ReviewPrompt
{
    public const int AfterReadings = 10;

    /// <summary>
    /// Ten or more readings and not yet asked: for example 10 readings asks, 9 does not, and once
    /// asked the answer stays false.
    /// </summary>
    public static bool ShouldAsk(int readingsDone, bool alreadyAsked) =>
        !alreadyAsked && readingsDone >= AfterReadings;
}

/// <summary>
/// Whether the free minutes of an account start now.
/// </summary>
public static class FreeMinutesStart
{
    public enum Step
    {
        /// <summary>Let it alone: nothing to start.</summary>
        Nothing,

        /// <summary>Start the free minutes for this account.</summary>
        Start,
    }

    /// <param name="canStart">The account may get free minutes at all.</param>
    /// <param name="justInstalled">First run of this app on this device.</param>
    /// <param name="startedBefore">The free minutes have already been started for this account.</param>
    public static Step Decide(bool canStart, bool justInstalled, bool startedBefore)
    {
        // An account that cannot get free minutes never starts them, even on a fresh install.
        if (!canStart)
            return Step.Nothing;

        // A fresh install starts them on its own.
        if (justInstalled)
            return Step.Start;

        // Otherwise only when they have not been started before.
        if (!startedBefore)
            return Step.Start;

        // Reached only when the account may start them, this is not a fresh install, and they were
        // started before.
        return Step.Nothing;
    }
}
