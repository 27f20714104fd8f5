using System.Collections.Generic;
using System.Linq;

namespace Nordaren.Core;

/// <summary>
/// What is stored locally about premium: the subscription key, whether it is subscribed, whether a key
/// whose subscription ended still has hours, and the codes tied to it.
/// </summary>
public sealed record PremiumHolder
{
    public PremiumHolder(string? key = null, bool subscribed = false, bool endedKeyHasHours = false,
                         string? ownCode = null, string? addedCode = null)
    {
        Key = key;
        // A subscribed flag without a key is dropped, so Primary never returns a null key while
        // Subscribed is true.
        Subscribed = subscribed && key is not null;
        EndedKeyHasHours = endedKeyHasHours;
        OwnCode = ownCode;
        // An added code equal to your own is stored as null, so Also never lists the same code
        // twice.
        AddedCode = addedCode == ownCode ? null : addedCode;
    }

    public string? Key { get; }

    /// <summary>Only ever true while there is a key.</summary>
    public bool Subscribed { get; }
    public bool EndedKeyHasHours { get; }

    /// <summary>The code tied to the key you have right now, or null if we don't know one.</summary>
    public string? OwnCode { get; }

    /// <summary>A code tied to a key you added; null when it is the same as <see cref="OwnCode"/>.</summary>
    public string? AddedCode { get; }

    /// <summary>The key while subscribed; otherwise your own code, else the added one, else the key if
    /// its hours have not ended, else null.</summary>
    public string? Primary => Subscribed ? Key : (OwnCode ?? AddedCode ?? (EndedKeyHasHours ? Key : null));

    /// <summary>Every other code besides <see cref="Primary"/>.</summary>
    public IReadOnlyList<string> Also => Primary is { } p
        ? new[] { OwnCode, AddedCode, Key }.OfType<string>().Where(c => c != p).ToList()
        : new List<string>();

    /// <summary>The added code, else your own.</summary>
    public string? CodeToBuyOn => AddedCode ?? OwnCode;

    /// <summary>What the copy button copies — the same as <see cref="CodeToBuyOn"/>.</summary>
    public string? CodeToCopy => CodeToBuyOn;
}
