using System;
using System.Collections.Generic;
using System.Linq;

namespace Nordaren.Core;

public sealed record PronunciationRule(string Word, string SayAs)
{
    public Guid Id { get; init; } = Guid.NewGuid();
}

public static class Pronunciations
{
    /// <summary>The words to say differently, each with what is said in their place; longest words first, whole words only, case-insensitive.</summary>
    public static IReadOnlyList<PronunciationRule> Rules
    {
        get => _rules;
        // Compiled once when set, so Apply on each copy reuses the regex.
        set { _rules = value; _compiled = Compile(value); }
    }

    /// <summary>What goes to the voice from what was copied.</summary>
    public static string Apply(string s) => Apply(s, _compiled);

    /// <summary>The text with the given rules applied.</summary>
    public static string Apply(string s, IEnumerable<PronunciationRule> rules) => Apply(s, Compile(rules));

    private static string Apply(string s, (System.Text.RegularExpressions.Regex? Regex, string[] SayAs) rules)
    {
        // Nothing to do with no rules or empty text; the input is returned as is.
        if (rules.Regex is null || s.Length == 0) return s;
        // One pass, each rule its own group, so what a rule put in is never rewritten by a shorter one.
        return rules.Regex.Replace(s, m => rules.SayAs[Enumerable.Range(0, rules.SayAs.Length).First(k => m.Groups[k + 1].Success)]);
    }

    /// <summary>The rules trimmed, without those whose word or replacement is empty, as the alternatives of one pattern, longest words first so "app store" is replaced before "app" could be replaced in the middle of it; each matches whole words only, ignoring case.</summary>
    private static (System.Text.RegularExpressions.Regex? Regex, string[] SayAs) Compile(IEnumerable<PronunciationRule> rules)
    {
        var kept = rules.Select(r => (Word: r.Word.Trim(), SayAs: r.SayAs.Trim()))
                        .Where(r => r.Word.Length > 0 && r.SayAs.Length > 0)
                        .OrderByDescending(r => r.Word.Length)
                        .ToList();
        return (kept.Count == 0 ? null : new System.Text.RegularExpressions.Regex(
                    string.Join("|", kept.Select(r => @"((?<![\p{L}\p{N}])" + System.Text.RegularExpressions.Regex.Escape(r.Word) + @"(?![\p{L}\p{N}]))")),
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant),
                kept.Select(r => r.SayAs).ToArray());
    }

    /// <summary>Your own rules, followed, when shared ones are used, by the shared rules whose word you don't already have (trimmed, ignoring case) — so your version of a word always wins.</summary>
    public static List<PronunciationRule> Combined(IEnumerable<PronunciationRule> mine, IEnumerable<PronunciationRule> shared, bool useShared)
    {
        var owned = mine.ToList();
        if (!useShared) return owned;
        // Trimmed and lower-cased in the invariant culture, the same way shared words are compared
        // below.
        var words = owned.Select(r => r.Word.Trim().ToLowerInvariant()).ToHashSet();
        var result = new List<PronunciationRule>();
        result.AddRange(owned);
        result.AddRange(shared.Where(r => !words.Contains(r.Word.Trim().ToLowerInvariant())));
        return result;
    }

    private static IReadOnlyList<PronunciationRule> _rules = Array.Empty<PronunciationRule>();
    private static (System.Text.RegularExpressions.Regex? Regex, string[] SayAs) _compiled = (null, []);
}
