using System.Text.RegularExpressions;

namespace Nordaren.Core;

public static partial class TextSegmenter
{
    // Paragraphs are the protected boundary. A news wire often says one
    // paragraph and hard-wraps the next at a fixed width; joining wrapped
    // lines back up before segmenting is what makes sentences survive.
    // Spaces, tabs and no-break spaces around each line are trimmed.
    public static List<string> Paragraphs(string text)
    {
        var result = new List<string>();
        string? current = null;
        // CRLF is matched before a lone CR or LF, so a Windows line break splits once and never
        // leaves an empty line that would end the paragraph.
        foreach (var piece in NewLine().Split(text))
        {
            var line = piece.Trim([' ', '\t', '\u00A0']);
            if (line.Length == 0)
            {
                // A blank line closes the paragraph; runs of blank lines add nothing, because
                // current is already null.
                if (current is not null) { result.Add(current); current = null; }
                continue;
            }
            // Only a line that soft-wraps into the one above is joined to it; any other line
            // starts a new paragraph.
            if (current is not null && IsHardWrap(current, line))
                current = JoinWrappedLines(current, line);
            else
            {
                if (current is not null) result.Add(current);
                current = line;
            }
        }
        if (current is not null) result.Add(current);
        return result;
    }

    // A single line break, LF CRLF CR and the Unicode separators. A tab is a
    // paragraph indent and a no-break space a separator a mail client keeps,
    // so neither of them folds a line.
    [GeneratedRegex("\\r\\n|[\\r\\n\u2028\u2029\\u000B\\u000C\\u0085]")]
    private static partial Regex NewLine();

    // A soft wrap is a break inside a paragraph, so the next line carries on
    // from the one above. A sentence ends with punctuation, so what follows
    // that is never hard-wrapped. A word broken at a hyphen before a lowercase
    // line is, and otherwise only a lowercase next line is.
    public static bool IsHardWrap(string previous, string next)
    {
        if (previous.Length == 0 || next.Length == 0) return false;
        var last = previous[^1];
        var head = next[0];
        // A letter, then a hyphen at the line end, then a lowercase word is a word broken across
        // lines. "well-" followed by "known" counts, but a lone "-" or "2-" followed by "x" does
        // not.
        if (last == '-' && previous.Length > 1 && char.IsLetter(previous[^2]) && char.IsLower(head))
            return true;
        // This runs after the hyphen check, so a trailing period, quote or bracket keeps the next
        // line apart even when that line starts in lowercase.
        if (TerminalPunctuation.Contains(last)) return false;
        return char.IsLower(head);
    }

    public static readonly HashSet<char> TerminalPunctuation = new()
    {
        '.', '!', '?', ':', ';', '…', '"', '”', '’', ')', ']',
    };

    // A word broken at a hyphen across two lines is joined back up. The hyphen
    // stays where the letters before it are a common compound prefix, so
    // "co-founder" keeps it, and drops otherwise.
    private static readonly HashSet<string> CompoundPrefixes = new()
    {
        "self", "well", "non", "co", "anti", "pre", "post", "multi", "ex", "long",
        "high", "low", "full", "half", "cross", "open", "short", "one", "two",
        "three", "four", "five", "real", "state", "end", "user", "first", "second", "third",
        "all", "semi", "sub", "inter", "over",
    };
    public static string JoinWrappedLines(string previous, string next)
    {
        // This matches the hyphen case in IsHardWrap, so every hyphen join that IsHardWrap allows
        // is handled here. Anything else is joined with one space.
        if (previous.EndsWith('-') && previous.Length > 1 && char.IsLetter(previous[^2]) && next.Length > 0 && char.IsLower(next[0]))
        {
            var stem = previous[..^1];
            int start = stem.Length;
            while (start > 0 && char.IsLetter(stem[start - 1])) start--;
            var prefix = stem[start..].ToLowerInvariant();
            return CompoundPrefixes.Contains(prefix) ? previous + next : stem + next;
        }
        return previous + " " + next;
    }

    // Abbreviations that end with a period but do not end a sentence.
    private static readonly HashSet<string> Abbreviations = new()
    {
        "mr", "mrs", "ms", "dr", "prof", "sr", "jr", "st", "vs", "etc", "e.g", "i.e",
        "u.s", "u.k", "no", "fig", "figs", "approx", "inc", "ltd", "co", "corp",
        "dept", "est", "vol", "pp", "ed", "eds", "al", "jan", "feb", "mar", "apr",
        "jun", "jul", "aug", "sep", "sept", "oct", "nov", "dec", "mt", "ave", "gen",
        "gov", "sen", "rep", "rev", "ph.d", "a.m", "p.m", "cf", "viz",
    };

    // Each sentence's place in its paragraph, as a start and a length.
    private static readonly System.Text.RegularExpressions.Regex SentenceGap =
        new(@"(?<=[.!?…‼⁇⁈⁉][""'”’»)\]]*)\s+|(?<=[。！？])\s*");
    public static List<(int At, int Length)> SentenceRanges(string text)
    {
        var ranges = new List<(int At, int Length)>();
        if (text.Length == 0) return ranges;
        int start = 0;
        foreach (System.Text.RegularExpressions.Match match in SentenceGap.Matches(text))
        {
            int next = match.Index + match.Length;
            // A gap at the very end of the text starts no sentence; the remainder after the loop
            // takes the tail.
            if (next >= text.Length) break;
            // A lowercase letter after a terminator continues the sentence, as in "3 p.m. today",
            // so this gap is not a cut.
            if (char.IsLower(text[next])) continue;
            // start moves only when a range is added, so a gap that opens the text or sits right
            // at start makes no empty range.
            if (match.Index > start) { ranges.Add((start, next - start)); start = next; }
        }
        if (start < text.Length) ranges.Add((start, text.Length - start));
        // A range that ends in a known abbreviation or a single initial is not
        // a sentence end and is joined to the range after it.
        var merged = new List<(int, int)>();
        foreach (var r in ranges)
        {
            // Each range is tested against the accumulated one before it. "Dr. Smith left." and
            // "He came." give "Dr." followed by "Smith left." plus "He came.", and the first two
            // are merged.
            if (merged.Count > 0 && EndsWithAbbreviation(text.Substring(merged[^1].Item1, merged[^1].Item2)))
                merged[^1] = (merged[^1].Item1, r.At + r.Length - merged[^1].Item1);
            else
                merged.Add(r);
        }
        return merged;
    }
    // A lowercase word after a terminator is never a sentence start.
    public static List<string> Sentences(string text) =>
        SentenceRanges(text).Select(r => text.Substring(r.At, r.Length).Trim()).Where(s => s.Length > 0).ToList();
    public static bool EndsWithAbbreviation(string s)
    {
        var trimmed = s.Trim();
        if (!trimmed.EndsWith('.')) return false;
        var parts = trimmed[..^1].Split([' ', '(', '"', '“'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;
        var word = parts[^1].ToLowerInvariant();
        if (Abbreviations.Contains(word)) return true;
        var dotted = word.Replace(".", "");
        // Dots are removed first, so "J." and "j.r." reduce to their letters. Only a single letter
        // counts as an initial.
        return dotted.Length == 1 && char.IsLetter(dotted[0]);
    }

    // Reference markers such as [1] are removed before the text is cut into
    // chunks.
    public static List<SpeechChunk> Chunks(string text, int maxLength = 320) =>
        ChunksOf(SpeechCleanup.RemovingReferenceMarkers(text), maxLength);

    // Not every chunk is needed at the same moment. The text is cut once, at
    // the first paragraph break at or past firstPart, so the first part can be
    // spoken while the rest is still being cut into chunks.
    public static (List<SpeechChunk> First, Func<List<SpeechChunk>>? Remaining) ChunksInTwo(string text, int firstPart = 3000)
    {
        var cleaned = SpeechCleanup.RemovingReferenceMarkers(text);
        // With no paragraph break past that point the text is not split.
        int cut = ParagraphCut(cleaned, firstPart);
        // The text is cut only at a paragraph break, so no sentence ever spans both parts.
        if (cut >= cleaned.Length) return (ChunksOf(cleaned, 320), null);
        string rest = cleaned[cut..];
        // The rest is cut only when the caller invokes this delegate, and each call cuts it again.
        return (ChunksOf(cleaned[..cut], 320), () => ChunksOf(rest, 320));
    }
    public static int ParagraphCut(string text, int atLeast)
    {
        // The loop stops one short of the end, so text[i + 1] always exists for the line after the
        // break.
        for (int i = Math.Max(0, atLeast); i < text.Length - 1; i++)
        {
            if (text[i] != '\n') continue;
            // A blank line, or a line that does not wrap into the next, ends
            // a paragraph.
            string before = LineAround(text, i, back: true);
            string next = LineAround(text, i + 1, back: false);
            if (before.Length == 0 || next.Length == 0) return i + 1;
            // A line of one character is not tested for wrapping, so it never ends a paragraph
            // this way.
            if (before.Length >= 2 && !IsHardWrap(before, next)) return i + 1;
        }
        return text.Length;
    }
    // The characters NewLine splits lines at, and no other: a tab stays a
    // paragraph indent, a no-break space a separator.
    private static bool IsLineBreak(char c) => c is '\n' or '\r' or '\u000B' or '\u000C' or '\u0085' or '\u2028' or '\u2029';

    private static string LineAround(string text, int at, bool back)
    {
        int begin = at, end = at;
        if (back)
        {
            // For a CRLF the backward scan has to start before the CR, or the line before would
            // read as empty and end the paragraph wrongly.
            if (end > 0 && text[end - 1] == '\r') end--;
            begin = end;
            while (begin > 0 && !IsLineBreak(text[begin - 1])) begin--;
        }
        else
        {
            while (end < text.Length && !IsLineBreak(text[end])) end++;
        }
        return text[begin..end].Trim([' ', '\t', '\u00A0']);
    }

    private static List<SpeechChunk> ChunksOf(string cleaned, int maxLength)
    {
        var chunks = new List<SpeechChunk>();
        foreach (var paragraph in Paragraphs(cleaned))
            foreach (var sentence in Sentences(paragraph))
                foreach (var piece in SplitLong(sentence, maxLength))
                {
                    var spoken = SpeechNormalized(piece);
                    // A piece that normalizes to nothing, such as only a bullet or soft hyphens,
                    // makes no chunk.
                    if (spoken.Length > 0) chunks.Add(new SpeechChunk(piece, spoken));
                }
        return chunks;
    }

    // A sentence is spoken by syntheses too long to show the listener where
    // they are, so a highlight stays where a syntheses was until the next one
    // produces speech. This cuts a sentence at its natural pauses: after a
    // comma or a colon or a dash when one comes after, at most once, close to
    // the start, and holds to the sentence whole when a clause has no length.
    public static List<SpeechChunk> SplitLeading(SpeechChunk chunk, int maxLength = 80, int minLength = 12)
    {
        var text = chunk.Text;
        // The search window starts at minLength, so a separator in the first minLength characters
        // never cuts. The head is therefore at least that long.
        if (text.Length <= maxLength) return new() { chunk };
        int cut = -1;
        foreach (var sep in new[] { ", ", "; ", ": ", " — ", " – " })
        {
            int i = text.IndexOf(sep, minLength, Math.Min(maxLength, text.Length) - minLength, StringComparison.Ordinal);
            // The earliest separator wins whatever its kind, so the first chunk is as short as the
            // window allows.
            if (i >= 0 && (cut < 0 || i + sep.Length < cut)) cut = i + sep.Length;
        }
        // A tail of minLength characters or fewer is not cut off; the chunk is kept whole.
        if (cut < 0 || cut >= text.Length - minLength)
            return new() { chunk };
        var head = text[..cut].Trim();
        var tail = text[cut..].Trim();
        return new()
        {
            new SpeechChunk(head, SpeechNormalized(head), chunk.Block),
            new SpeechChunk(tail, SpeechNormalized(tail), chunk.Block),
        };
    }

    // Where a sentence runs to synthesis's limit, cut again at one of its
    // clause breaks or a space, rather than in the middle of a word.
    public static List<string> SplitLong(string s, int maxLength)
    {
        var pieces = new List<string>();
        var rest = s;
        while (rest.Length > maxLength)
        {
            var window = rest[..maxLength];
            int cut = -1;
            foreach (var breakMark in new[] { ";", ":", ",", "—", "–" })
            {
                var i = window.LastIndexOf(breakMark + " ", StringComparison.Ordinal);
                // Clause marks are tried in this order. A mark in the first third of the window is
                // ignored, so a piece is never left tiny.
                if (i >= 0 && i > maxLength / 3) { cut = i + 1; break; }
            }
            if (cut < 0)
            {
                for (int i = window.Length - 1; i > 0; i--)
                    if (char.IsWhiteSpace(window[i])) { cut = i; break; }
            }
            if (cut < 0) cut = maxLength;
            // The cut is moved back off a low surrogate, so a surrogate pair is never split across
            // pieces.
            if (cut < rest.Length && char.IsLowSurrogate(rest[cut])) cut--;
            // A cut at 0 would loop forever. At least one character, or a whole surrogate pair, is
            // always taken.
            if (cut <= 0) cut = char.IsHighSurrogate(rest[0]) && rest.Length > 1 ? 2 : 1;
            var piece = rest[..cut].Trim();
            if (piece.Length > 0) pieces.Add(piece);
            rest = rest[cut..].Trim();
        }
        if (rest.Length > 0) pieces.Add(rest);
        return pieces;
    }

    // Punctuation that opens a chunk ahead of a space, as a cut after a
    // period can leave it, is not spoken.
    private static readonly System.Collections.Generic.HashSet<char> ClosingPunctuation =
        ['.', '!', '?', '…', ',', ';', ':', ')', ']', '}', '”', '’', '»', '"', '\''];
    public static string DroppingLeftoverPunctuation(string s)
    {
        int n = 0;
        while (n < s.Length && ClosingPunctuation.Contains(s[n])) n++;
        // Leading punctuation is dropped only when whitespace follows it. ".5" and "'tis" stay
        // unchanged, while ". Then" becomes "Then".
        if (n == 0 || (n < s.Length && !char.IsWhiteSpace(s[n]))) return s;
        return s[n..].Trim();
    }

    public static string SpeechNormalized(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        bool lastWasSpace = false;
        foreach (var ch in s)
        {
            // Soft hyphen, zero-width space and BOM are dropped before whitespace is collapsed, so
            // they never split a word.
            if (ch is '\u00AD' or '\u200B' or '\uFEFF') continue;
            if (char.IsWhiteSpace(ch))
            {
                // Runs of whitespace become one space, and leading whitespace is dropped.
                if (!lastWasSpace && sb.Length > 0) sb.Append(' ');
                lastWasSpace = true;
            }
            else { sb.Append(ch); lastWasSpace = false; }
        }
        // Leading bullet marks are not spoken; the displayed text keeps them.
        var result = Heteronyms.Apply(Pronunciations.Apply(NumberSpeech.Normalize(SpeechCleanup.Clean(sb.ToString().Trim()))));
        // The bullet marks are removed after normalization and before leftover punctuation is
        // dropped.
        while (result.Length > 0 && "•▪◦●‣∙".Contains(result[0]))
            result = result[1..].TrimStart();
        return DroppingLeftoverPunctuation(result);
    }
}
