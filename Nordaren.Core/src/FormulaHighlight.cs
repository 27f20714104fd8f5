using System.Buffers;
using System.Globalization;
using System.Text;

namespace Nordaren.Core;

/// <summary>
/// Replaces the formulas inside a line of text with the words they are
/// spoken as, keeping track of where each piece of the spoken line comes
/// from in the original line.
/// </summary>
public static class FormulaHighlight
{
    /// <summary>
    /// Each negated relation symbol mapped to its plain form.
    /// </summary>
    private static readonly Dictionary<int, int> Struck = new()
    {
        [0x2260] = '=',      // ≠
        [0x2209] = 0x2208,   // ∉
        [0x2262] = 0x2261,   // ≢
        [0x226E] = '<',      // ≮
        [0x226F] = '>',      // ≯
        [0x2270] = 0x2264,   // ≰
        [0x2271] = 0x2265,   // ≱
        [0x2284] = 0x2282,   // ⊄
        [0x2285] = 0x2283,   // ⊅
        [0x2288] = 0x2286,   // ⊈
        [0x2289] = 0x2287,   // ⊉
        [0x2224] = 0x2223,   // ∤
    };

    /// <summary>
    /// A formula as written and the words it is spoken as.
    /// </summary>
    public readonly record struct Formula(
        string Raw,
        string Words,
        bool Block = false,
        bool StartsBlock = false,
        bool EndsBlock = false);

    /// <summary>
    /// One run of the spoken line, with where it starts in the original
    /// text. (From = -1 for the words put in place of a formula.)
    /// </summary>
    public readonly record struct Part(string Text, int From)
    {
        public bool Inserted => From < 0;
    }

    /// <summary>
    /// The line with its formulas replaced by their words; the line itself
    /// where nothing was replaced.
    /// </summary>
    public static string Saying(
        string text, IReadOnlyList<Formula> formulas,
        bool drawnCopyFollows = false, bool tokenLines = false)
    {
        var parts = Parts(text, formulas, drawnCopyFollows, tokenLines);
        // A single part starting at 0 means no formula was replaced, so the original string is
        // returned without building a copy.
        return parts.Count == 1 && parts[0].From == 0
            ? text : string.Concat(parts.Select(p => p.Text));
    }

    /// <summary>
    /// The line in spoken pieces: each formula found in the line, in order,
    /// replaced by its words, and the text between the formulas kept as it
    /// is. A formula is matched only where it does not run into a letter or
    /// digit on either side; whitespace and invisible characters inside the
    /// line are skipped while matching.
    /// </summary>
    public static List<Part> Parts(
        string text, IReadOnlyList<Formula> formulas,
        bool drawnCopyFollows = false, bool tokenLines = false)
    {
        // Work in Unicode scalars rather than UTF-16 units so that a math letter outside the BMP
        // counts as one character; s holds each scalar in its plain form for matching, while all
        // keeps the originals for output.
        var all = text.EnumerateRunes().ToArray();
        var s = all.Select(r => Plain(r.Value)).ToArray();

        // cut[i] is the UTF-16 offset of scalar i, so scalar ranges map back to string slices; for
        // "a𝑥b" cut is {0, 1, 3, 4}.
        var cut = new int[s.Length + 1];
        for (var i = 0; i < all.Length; i++)
        {
            cut[i + 1] = cut[i] + all[i].Utf16SequenceLength;
        }

        var parts = new List<Part>();
        var before = -1;   // the last character written so far (-1 at the start)
        // Formulas are searched in the order given, each only after the end of the previous match,
        // so a formula listed out of order with the line is skipped rather than matched backwards.
        var at = 0;        // s[..at] is written; matched from there on

        foreach (var formula in formulas)
        {
            var raw = formula.Raw.EnumerateRunes()
                             .Select(r => Plain(r.Value))
                             .Where(u => !IsSpace(u) && !IsInvisible(u))
                             .ToArray();
            var words = formula.Words.Trim();
            // Outside token lines a formula of one visible character is ignored, and so is one
            // with no words, since there is nothing to say in its place.
            if (raw.Length < (tokenLines ? 1 : 2) || words.Length == 0)
            {
                continue;
            }

            if (!tokenLines)
            {
                // A formula whose words are just its own characters is left as written.
                var shown = SpeechCleanup.PlainMathLetters(FromScalars(raw));
                // Whitespace is dropped from the words before comparing, so "x y" spoken as "x y"
                // is left as written, while "x²" spoken as "x squared" is replaced.
                if (shown == new string(words.Where(c => !char.IsWhiteSpace(c)).ToArray()))
                {
                    continue;
                }
            }

            (int From, int To)? found = null;
            for (var i = at; found is null && i + raw.Length <= s.Length; i++)
            {
                // A candidate must start on the formula's first character and must not sit inside
                // a word: the characters just before it and just after its end may not be letters
                // or digits.
                if (s[i] != raw[0]
                    || (i > 0 && IsLetterOrDigit(s[i - 1]))
                    || Match(raw, s, i) is not { } end
                    || (end < s.Length && IsLetterOrDigit(s[end])))
                {
                    continue;
                }

                // A single symbol is a formula only where it is the whole line.
                if (raw.Length > 1 || OwnLine(s, i, end))
                {
                    found = (i, end);
                }
            }

            if (found is not (var from, var to))
            {
                continue;
            }

            // With a drawn copy following, the replaced span is stretched over that copy too, so
            // the formula is not also read out a second time.
            if (drawnCopyFollows)
            {
                // Also over a second copy of the formula that follows it.
                to = DrawnCopyEnd(raw, s, to) ?? to;
            }

            if (!formula.Block)
            {
                // Unless the formula opens a block, the whitespace before it is swallowed too,
                // though never past the end of the previous match.
                if (!formula.StartsBlock)
                {
                    while (from > at && (IsSpace(s[from - 1]) || IsInvisible(s[from - 1])))
                    {
                        from--;
                    }
                }

                // A formula that ends a block keeps the whitespace after it, such as a line break,
                // and only invisible characters are taken in.
                if (formula.EndsBlock)
                {
                    while (to < s.Length && IsInvisible(s[to]))
                    {
                        to++;
                    }
                }
                else
                {
                    while (to < s.Length && (IsSpace(s[to]) || IsInvisible(s[to])))
                    {
                        to++;
                    }
                }
            }

            // The words are set off by a space unless one is already there,
            // the line starts or ends there, an opening bracket precedes them
            // or punctuation follows them.
            if (from > at)
            {
                parts.Add(new Part(text[cut[at]..cut[from]], cut[at]));
                // The last original scalar before the formula decides whether a leading space is
                // needed.
                before = all[from - 1].Value;
            }

            var part = new StringBuilder();
            if (before >= 0 && !IsSpace(before) && before is not '(')
            {
                part.Append(' ');
            }

            part.Append(words);
            // Only characters in the BMP are checked against the punctuation list, since the cast
            // to char would otherwise truncate the scalar.
            if (to < s.Length && !IsSpace(s[to]) && !(s[to] <= 0xFFFF && ",.;:!?)".Contains((char)s[to])))
            {
                part.Append(' ');
            }

            parts.Add(new Part(part.ToString(), -1));
            // The last character of the inserted words stands in as the preceding character for
            // the next formula.
            before = part[^1];
            at = to;
        }

        // Nothing was matched, so the whole line is one original part starting at 0, which Saying
        // returns unchanged.
        if (at == 0)
        {
            return [new Part(text, 0)];
        }

        if (at < s.Length)
        {
            parts.Add(new Part(text[cut[at]..], cut[at]));
        }

        return parts;
    }

    /// <summary>
    /// Whether s[start..end] is alone on its line, apart from tabs, spaces
    /// and invisible characters.
    /// </summary>
    private static bool OwnLine(int[] s, int start, int end)
    {
        var from = start;
        // Only tabs, spaces and invisible characters are skipped; any other whitespace, including
        // a newline, stops the walk.
        while (from > 0 && (s[from - 1] is '\t' or ' ' || IsInvisible(s[from - 1])))
        {
            from--;
        }

        var to = end;
        while (to < s.Length && (s[to] is '\t' or ' ' || IsInvisible(s[to])))
        {
            to++;
        }

        return (from == 0 || IsNewline(s[from - 1])) && (to == s.Length || IsNewline(s[to]));
    }

    private static bool IsNewline(int u) => u is '\n' or '\r' or 0x2028 or 0x2029;

    /// <summary>
    /// One character in its plain form (see
    /// <see cref="SpeechCleanup.PlainMathLetters"/>). Codepoints below
    /// U+2100 pass through unchanged, as does any character whose plain
    /// form is not a single character.
    /// </summary>
    private static int Plain(int u)
    {
        if (u < 0x2100)
        {
            return u;
        }

        var plain = SpeechCleanup.PlainMathLetters(char.ConvertFromUtf32(u));
        // Where the plain form is empty or runs to more than one scalar, the character is kept as
        // is, so s stays one scalar per position and cut remains valid.
        return plain.Length > 0
               && Rune.DecodeFromUtf16(plain, out var rune, out var used) is OperationStatus.Done
               && used == plain.Length
            ? rune.Value : u;
    }

    private static string FromScalars(IEnumerable<int> scalars)
    {
        var text = new StringBuilder();
        foreach (var u in scalars)
        {
            text.Append(char.ConvertFromUtf32(u));
        }

        return text.ToString();
    }

    /// <summary>
    /// Where the formula ends if it runs from i, or null where it doesn't
    /// match there. Whitespace and invisible characters in the line are
    /// skipped, but only after the first character has matched.
    /// </summary>
    private static int? Match(int[] need, int[] s, int i)
    {
        for (var j = 0; j < need.Length; j++)
        {
            if (i >= s.Length)
            {
                return null;
            }

            // Whitespace is skipped only from the second formula character on, so a match can
            // never begin on a space; a skipped unit uses up no formula character.
            if (j > 0 && (IsSpace(s[i]) || IsInvisible(s[i])))
            {
                i++;
                j--;
                continue;
            }

            if (s[i] != need[j])
            {
                return null;
            }

            i++;
        }

        return i;
    }

    /// <summary>
    /// The end of a second copy of the formula starting at <paramref name="start"/>: the same
    /// characters in any order, negated symbols counting as their plain
    /// form. Null where the formula has fewer than two visible characters,
    /// no such copy follows, or the copy runs into a letter or digit.
    /// </summary>
    private static int? DrawnCopyEnd(int[] need, int[] s, int start)
    {
        var expected = new Dictionary<int, int>();
        var count = 0;
        foreach (var u in need)
        {
            if (!IsInvisible(u))
            {
                // The copy is counted as a multiset of plain forms, so "a≠b" is matched by "b=a".
                expected[DrawnAs(u)] = expected.GetValueOrDefault(DrawnAs(u)) + 1;
                count++;
            }
        }

        if (count < 2)
        {
            return null;
        }

        var k = start;
        // The scan stops as soon as every expected character has been seen; any unexpected visible
        // character ends the search with null.
        while (count > 0 && k < s.Length)
        {
            var u = s[k++];
            if (IsSpace(u) || IsInvisible(u))
            {
                continue;
            }

            var drawn = DrawnAs(u);
            if (!expected.TryGetValue(drawn, out var wanted) || wanted <= 0)
            {
                return null;
            }

            expected[drawn] = wanted - 1;
            count--;
        }

        return count == 0 && (k == s.Length || !IsLetterOrDigit(s[k])) ? k : null;
    }

    /// <summary>
    /// The plain form of a negated relation symbol, else the character itself.
    /// </summary>
    private static int DrawnAs(int u) => Struck.GetValueOrDefault(u, u);

    /// <summary>
    /// Invisible characters: zero-width space and joiners, the word joiner
    /// and invisible math operators, the soft hyphen, the byte order mark,
    /// the object replacement character and the private use area.
    /// </summary>
    private static bool IsInvisible(int u) =>
        u is 8288 or >= 8203 and <= 8205 or 173 or 0xFEFF or 0xFFFC
           or >= 0x2061 and <= 0x2064 or >= 0xE000 and <= 0xF8FF;

    /// <summary>
    /// The general categories up to OtherNumber are the letter, mark and number categories, so
    /// combining marks also count as part of a word here.
    /// </summary>
    internal static bool IsLetterOrDigit(int u) =>
        Rune.IsValid(u)
        && Rune.GetUnicodeCategory(new Rune(u)) <= UnicodeCategory.OtherNumber;

    private static bool IsSpace(int u) => Rune.IsValid(u) && Rune.IsWhiteSpace(new Rune(u));
}
