using System;
using System.Collections.Generic;
using System.Linq;

namespace Nordaren.Core;

/// <summary>
/// The premium narrator used by default.
/// </summary>
public static class DefaultPremiumVoice
{
    /// <summary>Its voice ID.</summary>
    public const string Id = "FrS6cKLB1wg4WYgPa9GW";
    /// <summary>Its catalog name.</summary>
    public const string Name = "Wyatt - Seasoned Mentor";

    /// <summary>
    /// The voice to use among the given ones: this voice if it is there (by ID or by name),
    /// otherwise the alphabetically first one, or this voice when none are given.
    /// </summary>
    public static (string Id, string Name) Choose(IEnumerable<(string Id, string Name)> voices)
    {
        var all = voices.ToList();
        // The first voice that matches by ID or by its "Wyatt" name prefix wins, in the order
        // given.
        foreach (var v in all)
            if (v.Id == Id || v.Name.StartsWith("Wyatt", StringComparison.Ordinal)) return v;
        // An ordinal comparison sorts uppercase before lowercase. An empty list falls back to this
        // voice even if no catalog has it.
        return all.Count > 0 ? all.MinBy(v => v.Name, StringComparer.Ordinal) : (Id, Name);
    }
}
