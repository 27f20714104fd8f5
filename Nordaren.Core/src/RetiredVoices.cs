/*
 * Maps voice IDs that are no longer offered to the ID of the voice that takes their place, and
 * turns such an ID into an (Id, Name) pair drawn from a fixed list. Replacement first looks the
 * stored ID up in Replacements, then scans Voices for the target ID to pick up its display name.
 * Several retired IDs share one replacement, so the map is many-to-one, and one entry points at
 * DefaultPremiumVoice.Id rather than a literal. Adding a replacement target means listing it in
 * Voices as well, or Replacement will not resolve it.
 */
using System.Collections.Generic;

namespace Nordaren.Core;

/// <summary>
/// Voices no longer in use, and the one that replaced each of them.
/// </summary>
public static class RetiredVoices
{
    /// <summary>
    /// The replacement's ID for each retired voice, by the ID it was stored as.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Replacements = new Dictionary<string, string>
    {
        ["pqHfZKP75CvOlQylNhV4"] = "FrS6cKLB1wg4WYgPa9GW",
        ["CwhRBWXzGAHq8TQ4Fs17"] = "gOupLcAkjEnguROwi4oS",
        ["EXAVITQu4vr4xnSDxMaL"] = "OZ0L6eISlOejga3XjDFt",
        ["FGY2WhTYpPnrIDTdsKH5"] = "WQP7cQUF5aAS6Axh5yaa",
        ["IKne3meq5aSn9XLyUdCD"] = "jSuBIjxMKhqIfb0wCK1F",
        ["JBFqnCBsd6RMkjVDRZzb"] = "6WwXjDDEMyNmFG95zycZ",
        ["N2lVS1w4EtoT3dr4eOWO"] = "wNrcUqZN35sbTl2vAQU2",
        ["SAz9YHcvj6GT2YYXdXww"] = "dvbL7qkNGZY1IqPGZAjM",
        ["SOYHLrjzK2X1ezoPC6cr"] = "10NkTYmU7tSz3Kkl3Lex",
        ["TX3LPaxmHKxFdv7VOQHJ"] = "ktkP7Nsj67dw2zcplQYt",
        ["Xb7hH8MSUJpSbSDYk0k2"] = "BFd5oBc2DDna33pSi4Gf",
        ["XrExE9yKIg1WjnnlVkGX"] = "QtY3JBOUKEB5xzrRfOKc",
        ["bIHbv24MWmeRgasZH58o"] = "7QN34D2r3hCNwbOYIeK0",
        ["cgSgspJ2msm6clMCkdW9"] = "g7LVvkPWALzPxOQbF6OE",
        ["cjVigY5qzO86Huf0OWal"] = "l7kNoIfnJKPg7779LI2t",
        ["iP95p4xoKVk53GoZ742B"] = "AaOhDHYJ1XLZk74lXhdE",
        ["nPczCjzI2devNBz1zQrb"] = "8dEUmyPMdDdK91vboYih",
        ["onwK4e9ZLuTAKqWW03F9"] = "fnYMz3F5gMEDGMWcH1ex",
        ["pFZP5JQG7iQjIQuC4Bku"] = "22N9cF8z0o7y23njdyaY",
        ["pNInz6obpgDQGcFmaJgB"] = DefaultPremiumVoice.Id,
        ["9BWtsMINqrJLrRacOk9x"] = "g7LVvkPWALzPxOQbF6OE",
        ["XB0fDUnXU5powFXDhCwa"] = "WQP7cQUF5aAS6Axh5yaa",
        ["21m00Tcm4TlvDq8ikWAM"] = "OZ0L6eISlOejga3XjDFt",
    };

    /// <summary>
    /// The voices a replacement can point at.
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Name)> Voices =
    [
        ("FrS6cKLB1wg4WYgPa9GW", "Wyatt - Seasoned Mentor"),
        ("BFd5oBc2DDna33pSi4Gf", "Alicia - Polished Global Anchor"),
        ("jSuBIjxMKhqIfb0wCK1F", "Baxter - Dry Calm Aussie"),
        ("AaOhDHYJ1XLZk74lXhdE", "Caleb - Trusted Guide"),
        ("wNrcUqZN35sbTl2vAQU2", "Callum - Conversational and Warm"),
        ("gOupLcAkjEnguROwi4oS", "Darian - Warm Grounded Storyteller"),
        ("l7kNoIfnJKPg7779LI2t", "Eddie - Natural and Helpful"),
        ("WQP7cQUF5aAS6Axh5yaa", "Elara - Crisp Pro Narrator"),
        ("6WwXjDDEMyNmFG95zycZ", "Eldrin - Crisp British Baritone"),
        ("dvbL7qkNGZY1IqPGZAjM", "Elowen - Upbeat Modern Narrator"),
        ("fnYMz3F5gMEDGMWcH1ex", "Finley - Articulate Anchor"),
        ("22N9cF8z0o7y23njdyaY", "Florence - Atmospheric Storyteller"),
        ("g7LVvkPWALzPxOQbF6OE", "Jade - Upbeat and Natural"),
        ("10NkTYmU7tSz3Kkl3Lex", "Kaelen - Amateur Warrior"),
        ("ktkP7Nsj67dw2zcplQYt", "Lawrence - Bright and Informative"),
        ("QtY3JBOUKEB5xzrRfOKc", "Maisie - Friendly Casual Neighbor"),
        ("8dEUmyPMdDdK91vboYih", "Sawyer - Midnight Storyteller"),
        ("OZ0L6eISlOejga3XjDFt", "Talia - Warm Soft Guide"),
        ("7QN34D2r3hCNwbOYIeK0", "Warren - Effortless and Cool"),
    ];

    /// <summary>
    /// The voice that replaces <paramref name="id"/>, or null when it is not retired or its
    /// replacement is not among <see cref="Voices"/>.
    /// </summary>
    public static (string Id, string Name)? Replacement(string? id)
    {
        // The null check comes first because a Dictionary throws on a null key. The lookup uses
        // the default string comparer, so the stored ID must match a key exactly, case included.
        if (id is null || !Replacements.TryGetValue(id, out var to)) return null;
        // This is a linear scan that returns the first Voices entry whose Id equals the target.
        // The name returned comes from this list, not from any other catalog.
        foreach (var v in Voices)
            if (v.Id == to) return v;
        // Reached only when a target ID is missing from Voices, so a retired ID is then treated
        // the same as one with no replacement.
        return null;
    }
}
