using System;

namespace Nordaren;

// A premium request failure; UsedUp marks an exhausted allowance.
sealed class PremiumException : Exception
{
    public PremiumException(string message, bool usedUp) : base(message)
    {
        // UsedUp lets callers tell an exhausted allowance apart from other failures.
        UsedUp = usedUp;
    }

    public bool UsedUp { get; }
}
