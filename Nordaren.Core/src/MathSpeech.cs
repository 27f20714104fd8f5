/*
 * Turns a MathNode formula tree into one spoken English sentence. Speak dispatches on each node's
 * kind and returns a Said, which holds word and pause pieces plus a flag asking for a pause after
 * them. Rows go through SpeakRow, which flattens nested rows, moves scripts hung on a closing
 * bracket or on split digits back onto their whole group, and collapses dot runs. It then walks
 * the items left to right, with flags that choose between "times", "negative" and "minus", "the
 * quantity", sets and bar groups. Words is the entry point: it calls Speak with a default Context
 * and passes the pieces to Join, which writes the sentence with commas at the pauses.
 */
using System.Buffers;
using System.Globalization;
using System.Text;

namespace Nordaren.Core;

/// <summary>
/// Reads a formula tree aloud. Each node becomes English words, with pauses where a
/// group ends, and the pieces are joined into one sentence with commas at the pauses.
/// </summary>
public static class MathSpeech
{
    /// <summary>
    /// How deep the tree may nest before it is spoken flat. The descent is recursive,
    /// and a deep enough formula would otherwise overflow the stack.
    /// </summary>
    internal const int MaxDepth = 48;

    /// <summary>
    /// Operator glyphs mapped to their words. SpeakRow and FlatWords look here before SymbolWords,
    /// so "/", which is in both tables, takes its operator reading. The keys other than "!", plus
    /// the minus signs, also build InfixOperators.
    /// </summary>
    internal static readonly Dictionary<string, string> OperatorWords = new()
    {
        ["+"] = "plus",
        ["±"] = "plus or minus",
        ["∓"] = "minus or plus",
        ["="] = "equals",
        ["≠"] = "is not equal to",
        ["<"] = "is less than",
        [">"] = "is greater than",
        ["≤"] = "is less than or equal to",
        // Slanted and double-bar variants read like the plain signs.
        ["⩽"] = "is less than or equal to",
        ["≦"] = "is less than or equal to",
        ["≥"] = "is greater than or equal to",
        ["⩾"] = "is greater than or equal to",
        ["≧"] = "is greater than or equal to",
        ["≈"] = "is approximately equal to",
        ["≡"] = "is equivalent to",
        ["×"] = "times",
        ["⋅"] = "times",
        ["·"] = "times",
        ["∗"] = "times",
        ["*"] = "times",
        ["÷"] = "divided by",
        ["/"] = "over",
        ["∕"] = "over",
        ["∈"] = "is in",
        ["∉"] = "is not in",
        ["!"] = "factorial",
        ["⊂"] = "is a subset of",
        ["⊆"] = "is a subset of or equal to",
        ["⊊"] = "is a proper subset of",
        ["⊄"] = "is not a subset of",
        ["⊃"] = "is a superset of",
        ["⊇"] = "is a superset of or equal to",
        ["∪"] = "union",
        ["∩"] = "intersect",
        ["∖"] = "minus",
        ["∘"] = "composed with",
        ["↦"] = "maps to",
        ["⇒"] = "implies",
        ["⟹"] = "implies",
        ["⇔"] = "if and only if",
        ["⟺"] = "if and only if",
        ["≔"] = "is defined as",
        ["↓"] = "decreases to",
        ["↑"] = "increases to",
        ["↘"] = "decreases to",
        ["↗"] = "increases to",
    };

    /// <summary>
    /// Symbols spoken as a fixed phrase. IdentifierWords uses this table only when the whole
    /// trimmed identifier is a key. SpeakRow and FlatWords use it only after OperatorWords has no
    /// entry.
    /// </summary>
    internal static readonly Dictionary<string, string> SymbolWords = new()
    {
        ["∞"] = "infinity",
        ["∂"] = "partial",
        ["∇"] = "del",
        ["%"] = "percent",
        ["°"] = "degrees",
        ["…"] = "dot dot dot",
        ["⋯"] = "dot dot dot",
        ["/"] = "over",
        ["∀"] = "for all",
        ["∃"] = "there exists",
        ["∄"] = "there is no",
        ["∅"] = "the empty set",
    };

    /// <summary>
    /// Whole-identifier matches only, after Plain and Trim: "sin" reads "sine", but "sinh" is not a
    /// key and falls through to the letter walk, which keeps it as the single word "sinh".
    /// </summary>
    private static readonly Dictionary<string, string> FunctionNames = new()
    {
        ["sin"] = "sine",
        ["cos"] = "cosine",
        ["tan"] = "tangent",
        ["ln"] = "natural log",
    };

    /// Infimum and supremum are words as they stand; "sup" spoken letter by letter is no
    /// one's reading.
    private static readonly Dictionary<string, string> Extrema = new()
    {
        ["sup"] = "the supremum",
        ["inf"] = "the infimum",
        ["max"] = "the maximum",
        ["min"] = "the minimum",
    };

    /// Star glyphs, read as "star" in a subscript.
    private static readonly HashSet<string> Stars = new()
    {
        "∗",
        "*",
        "⋆",
    };

    /// Relation signs: what follows one starts afresh.
    internal static readonly HashSet<string> Relations = new()
    {
        "=", "≠", "<", ">", "≤", "⩽", "≦", "≥", "⩾", "≧", "≈", "≡",
        "∈", "∉", "⊂", "⊆", "⊊", "⊄", "⊃", "⊇", "→", "⟶", "↦", "⇒", "⟹", "⇔", "⟺",
        "≔", "↓", "↑", "↘", "↗",
        ",", ":", ";", // what follows a colon or comma is a definition or start, not continued speech
    };

    /// Denominators read as a fraction part: 2 is "half", and so forth.
    private static readonly Dictionary<string, (string Single, string Plural)> FractionParts = new()
    {
        ["2"] = ("half", "halves"),
        ["3"] = ("third", "thirds"),
        ["4"] = ("quarter", "quarters"),
        ["5"] = ("fifth", "fifths"),
        ["6"] = ("sixth", "sixths"),
        ["7"] = ("seventh", "sevenths"),
        ["8"] = ("eighth", "eighths"),
        ["9"] = ("ninth", "ninths"),
        ["10"] = ("tenth", "tenths"),
    };

    /// <summary>
    /// Integral, sum, product and big set operators. LeadPhrase speaks them with their bounds ("the
    /// sum from i equals 1 to n"), and SpeakRow then adds "of" when more speech follows. FlatWords
    /// also uses them by name.
    /// </summary>
    internal static readonly Dictionary<string, string> BigOperators = new()
    {
        ["∑"] = "the sum",
        ["∏"] = "the product",
        ["∫"] = "the integral",
        ["∬"] = "the double integral",
        ["∭"] = "the triple integral",
        ["∮"] = "the contour integral",
        ["⋃"] = "the union",
        ["⋂"] = "the intersection",
    };

    /// What a power reads as after its base, for the exponents with a short reading:
    /// "squared" rather than "to the power of 2".
    private static readonly Dictionary<string, string> ShortPowers = new()
    {
        ["2"] = "squared",
        ["3"] = "cubed",
        ["°"] = "degrees",
        ["∘"] = "degrees",
        ["+"] = "plus",
        ["−"] = "minus",
        ["-"] = "minus",
        ["–"] = "minus",
        ["∗"] = "star",
        ["*"] = "star",
        ["⋆"] = "star",
    };

    /// What an over-bar or over-dot adds: a bar reads as a bar, a dot as a dot.
    private static readonly Dictionary<string, string> Accents = new()
    {
        ["¯"] = "bar",
        ["ˉ"] = "bar",
        ["‾"] = "bar",
        ["―"] = "bar",
        ["̄"] = "bar",
        ["̅"] = "bar",
        ["^"] = "hat",
        ["ˆ"] = "hat",
        ["̂"] = "hat",
        ["˙"] = "dot",
        ["̇"] = "dot",
        ["¨"] = "double dot",
        ["̈"] = "double dot",
        ["~"] = "tilde",
        ["˜"] = "tilde",
        ["̃"] = "tilde",
        ["→"] = "vector",
        ["⃗"] = "vector",
    };

    /// Under-braces and under-lines: they add nothing spoken.
    private static readonly HashSet<string> UnderMarks = new()
    {
        "⏟",
        "︸",
        "⎵",
        "_",
        "‾",
        "¯",
        "―",
        "̲",
    };

    /// <summary>
    /// Over-braces: Over speaks only the base beneath them.
    /// </summary>
    private static readonly HashSet<string> OverMarks = new()
    {
        "⏞",
        "︷",
        "⎴",
    };

    /// The signs that negate: where an operand may start, read as "negative" rather than "minus".
    internal static readonly HashSet<string> MinusSigns = new() { "−", "-", "–" };

    /// The signs that read as motion: in a limit they name where the expression goes.
    private static readonly HashSet<string> Arrows = new() { "→", "⟶" };

    /// <summary>
    /// Bracket matching in ClosingBracket and GroupStart counts depth across all three open kinds
    /// together, and CloseBrackets likewise, so the kinds are not told apart when pairing.
    /// </summary>
    private static readonly HashSet<string> OpenBrackets = new() { "(", "[", "{" };
    private static readonly HashSet<string> CloseBrackets = new() { ")", "]", "}" };

    /// The function-application mark: the next name is being applied.
    internal const string FunctionApplication = "\u2061";

    /// <summary>
    /// The invisible times, separator and plus, and the zero-width space. IsBlank treats them as
    /// blank, IsSilentOperator as unspoken, and OpensAfter lets them pass without changing whether
    /// an operand may start.
    /// </summary>
    private static readonly HashSet<string> QuietInvisibles = new()
    {
        "\u2062",
        "\u2063",
        "\u2064",
        "\u200B",
    };

    /// Signs that close an operand: what follows them does not start a new one.
    private static readonly HashSet<string> ClosingOperators = new()
    {
        "!",
        "%",
        "°",
        "∞",
        "…",
        "⋯",
    };

    /// Words that join two halves of a sentence inside a running island.
    private static readonly HashSet<string> Connectives = new()
    {
        "if",
        "for",
        "and",
        "or",
        "when",
        "where",
        "otherwise",
        "with",
        "then",
        "else",
        "unless",
        "iff",
        "all",
        "that",
        "but",
        "so",
        "since",
        "given",
        "let",
        "is",
        "as",
    };

    /// Signs that, standing between two operands, make a bracketed group a quantity;
    /// "!" takes one operand only.
    private static readonly HashSet<string> InfixOperators = new(
        OperatorWords.Keys.Where(k => k != "!").Concat(MinusSigns));

    /// How far a bar or bracket looks for its partner: the bound keeps the search linear.
    private const int GroupReach = 200;

    private static readonly Dictionary<string, string> Greek = new()
    {
        ["α"] = "alpha", ["β"] = "beta", ["γ"] = "gamma", ["δ"] = "delta", ["ε"] = "epsilon",
        ["ϵ"] = "epsilon", ["ζ"] = "zeta", ["η"] = "eta", ["θ"] = "theta", ["ϑ"] = "theta",
        ["ι"] = "iota", ["κ"] = "kappa", ["ϰ"] = "kappa", ["λ"] = "lambda", ["μ"] = "mu",
        ["µ"] = "mu", ["ν"] = "nu", ["ξ"] = "xi",
        ["ο"] = "omicron", ["π"] = "pi", ["ϖ"] = "pi", ["ρ"] = "rho", ["ϱ"] = "rho",
        ["σ"] = "sigma", ["ς"] = "sigma", ["τ"] = "tau",
        ["υ"] = "upsilon", ["φ"] = "phi", ["ϕ"] = "phi", ["χ"] = "chi", ["ψ"] = "psi",
        ["ω"] = "omega",
        ["Α"] = "capital alpha", ["Β"] = "capital beta", ["Γ"] = "capital gamma",
        ["Δ"] = "capital delta", ["Ε"] = "capital epsilon", ["Ζ"] = "capital zeta",
        ["Η"] = "capital eta", ["Θ"] = "capital theta", ["ϴ"] = "capital theta",
        ["Ι"] = "capital iota",
        ["Κ"] = "capital kappa", ["Λ"] = "capital lambda", ["Μ"] = "capital mu",
        ["Ν"] = "capital nu", ["Ξ"] = "capital xi", ["Ο"] = "capital omicron",
        ["Π"] = "capital pi", ["Ρ"] = "capital rho", ["Σ"] = "capital sigma",
        ["Τ"] = "capital tau", ["Υ"] = "capital upsilon", ["Φ"] = "capital phi",
        ["Χ"] = "capital chi", ["Ψ"] = "capital psi", ["Ω"] = "capital omega",
    };

    /// The spoken words of a formula, joined into one sentence with commas at the pauses.
    public static string Words(MathNode node) => Join(Speak(node, default).Pieces);

    /// Whether the island's first spoken leaf is a relation sign other than a separator.
    /// Silent markup before it is transparent.
    public static bool StartsWithRelation(MathNode node)
    {
        // Leaves returns the leaves depth-first from left to right, so this is the leftmost leaf
        // that says anything.
        var first = Leaves(node).FirstOrDefault(IsSpoken);

        // No spoken leaf at all, or a leftmost spoken leaf that is an identifier, number or text,
        // means the island does not open with a relation.
        if (first == null || first.Kind != MathKind.Op)
        {
            return false;
        }

        // Plain and Trim first, so a styled or padded sign still matches a key of Relations.
        var sign = Trimmed(Plain(first.Value));

        // The separators are in Relations for SpeakRow's sake but do not count here: "= 3" gives
        // true, ", x" gives false.
        return Relations.Contains(sign) && sign is not ("," or ":" or ";");
    }

    /// <summary>
    /// Splits a string into text elements rather than UTF-16 chars, so a surrogate pair or a letter
    /// with combining marks stays one string; "x̄" gives one element.
    /// </summary>
    internal static List<string> Chars(string s)
    {
        var result = new List<string>(s.Length);
        var e = StringInfo.GetTextElementEnumerator(s);

        while (e.MoveNext())
        {
            result.Add((string)e.Current);
        }

        return result;
    }

    /// <summary>
    /// Decodes the first scalar value of an element; input that does not decode, such as a lone
    /// surrogate, gives the replacement character, which is neither letter nor white space.
    /// </summary>
    private static Rune First(string ch)
        => Rune.DecodeFromUtf16(ch, out var r, out _) == OperationStatus.Done
            ? r
            : Rune.ReplacementChar;

    /// Unicode defines white space as the space, tab and controls, and as the marks that
    /// hold no content either: no-break space, ogham, the en space and its kin, ideographic
    /// space. All of them are nothing spoken.
    internal static bool IsWhite(string ch)
        => ch.Length > 0 && Rune.IsWhiteSpace(First(ch));

    /// Letters, and letter numbers such as Roman numerals.
    internal static bool IsLetter(string ch)
        => ch.Length > 0
           && (Rune.IsLetter(First(ch)) || Rune.GetUnicodeCategory(First(ch)) == UnicodeCategory.LetterNumber);

    /// <summary>
    /// Rune.IsNumber covers decimal digits, letter numbers and other numbers, so superscript digits
    /// and vulgar fraction glyphs also count.
    /// </summary>
    internal static bool IsNumber(string ch)
        => ch.Length > 0 && Rune.IsNumber(First(ch));

    private static bool IsAscii(string ch)
        => ch.Length == 1 && ch[0] < 0x80;

    /// <summary>
    /// The fast test checks every UTF-16 char. Only when some char is at or above U+0300, where
    /// combining marks begin, is the text checked element by element. IsWhite looks only at an
    /// element's first scalar, so a space that carries a combining mark still counts as white. An
    /// empty string gives true.
    /// </summary>
    private static bool AllWhite(string s)
        => s.All(char.IsWhiteSpace)
           || (s.Any(c => c >= 0x300) && Chars(s).All(IsWhite));

    /// <summary>
    /// Splitting with a null separator splits on any white space; dropping empty entries collapses
    /// runs and trims the ends, so "  a   b " becomes "a b" and an all-white string becomes "".
    /// </summary>
    private static string SplitJoin(string s)
        => string.Join(" ", s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Returns the input unchanged when every char is below U+0300. Otherwise it passes the text
    /// through SpeechCleanup.PlainMathLetters and composes the result to form C.
    /// </summary>
    internal static string Plain(string s)
    {
        var basic = true;

        // The scan stops at the first char at or above U+0300; one such char is enough to take the
        // slow path.
        foreach (var c in s)
        {
            if (c >= 0x0300)
            {
                basic = false;
                break;
            }
        }

        if (basic)
        {
            return s;
        }

        var text = SpeechCleanup.PlainMathLetters(s);

        try
        {
            // Normalize throws ArgumentException on text that is not valid Unicode, such as a lone
            // surrogate; the catch then returns the text unnormalised rather than failing the
            // whole reading.
            return text.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            return text;
        }
    }

    internal static string Trimmed(string s) => s.Trim();

    /// <summary>
    /// Tries the whole name as a function, a symbol and a run of primes, in that order. Otherwise
    /// it walks the text elements: each Greek letter becomes its own word, white space ends a word,
    /// and every other element joins the current word. So "αβ" gives ["alpha", "beta"], "xα" gives
    /// ["x", "alpha"] and "ab c" gives ["ab", "c"].
    /// </summary>
    internal static List<string> IdentifierWords(string raw)
    {
        var s = Trimmed(Plain(raw));

        if (s.Length == 0)
        {
            return [];
        }

        // A known name is read as its word; any other name falls through to its letters,
        // with Greek letters named and white space splitting the words.
        if (FunctionNames.GetValueOrDefault(s) is { } name)
        {
            return [name];
        }

        if (SymbolWords.GetValueOrDefault(s) is { } symbol)
        {
            return [symbol];
        }

        if (PrimeWords(s) is { } primes)
        {
            return [primes];
        }

        var words = new List<string>();
        var word = new StringBuilder();

        foreach (var c in Chars(s))
        {
            // The letters gathered before a Greek letter are flushed first, so they stay a
            // separate word ahead of the Greek name.
            if (Greek.TryGetValue(c, out var greek))
            {
                FlushWord(words, word);
                words.Add(greek);
            }
            else if (IsWhite(c))
            {
                FlushWord(words, word);
            }
            else
            {
                word.Append(c);
            }
        }

        // Flushes the last run, which the loop leaves in the builder when the name ends in a
        // letter.
        FlushWord(words, word);

        return words;
    }

    /// A number is kept as written; a leading minus sign before a digit reads as "negative".
    internal static List<string> NumberWords(string raw)
    {
        // The digits are kept as one word, because the speech engine reads them. "−3.5" gives
        // ["negative", "3.5"], while a lone "-" gives ["-"], since a minus must be followed by a
        // number element.
        var s = Trimmed(Plain(raw));

        if (s.Length == 0)
        {
            return [];
        }

        var chars = Chars(s);

        if (chars.Count > 1 && MinusSigns.Contains(chars[0]) && IsNumber(chars[1]))
        {
            // The slice uses the first element's UTF-16 length, so it removes the whole minus
            // element and nothing of the number after it.
            return ["negative", s[chars[0].Length..]];
        }

        return [s];
    }

    /// Text with the invisible format characters removed.
    internal static string VisibleText(string raw)
    {
        // Zero-width space and joiners, word joiner, invisible operators and the byte-order mark.
        var invisible = raw.Any(c => c is (>= '\u200B' and <= '\u200D') or (>= '\u2060' and <= '\u2064')
            or '\uFEFF');

        if (!invisible)
        {
            return raw;
        }

        var cleaned = new StringBuilder(raw.Length);

        foreach (var c in raw)
        {
            // The same test as above, applied to each char; the kept chars are copied in their
            // order.
            if (c is not ((>= '\u200B' and <= '\u200D') or (>= '\u2060' and <= '\u2064')
                or '\uFEFF'))
            {
                cleaned.Append(c);
            }
        }

        return cleaned.ToString();
    }

    private static List<string> TextWords(string raw)
    {
        // A text run becomes one piece holding all its words joined by single spaces, so Join
        // keeps the text whole; a run that is empty after cleaning yields no piece at all.
        var spoken = SplitJoin(Plain(VisibleText(raw)));

        return spoken.Length > 0 ? [spoken] : [];
    }

    /// <summary>
    /// Counts prime marks, with the ASCII apostrophe counting as one prime. Any other element, or
    /// empty input, gives null. "′″" totals 3 and gives "triple prime"; four single marks give "4
    /// primes", since only totals 1 to 3 have names.
    /// </summary>
    internal static string? PrimeWords(string s)
    {
        if (s.Length == 0)
        {
            return null;
        }

        var marks = 0;

        foreach (var c in Chars(s))
        {
            switch (c)
            {
                case "′" or "'":
                    marks++;
                    break;

                case "″":
                    marks += 2;
                    break;

                case "‴":
                    marks += 3;
                    break;

                case "⁗":
                    marks += 4;
                    break;

                default:
                    return null;
            }
        }

        return marks switch
        {
            1 => "prime",
            2 => "double prime",
            3 => "triple prime",
            _ => $"{marks} primes",
        };
    }

    /// <summary>
    /// Null for any non-leaf, so callers can test "is this a leaf with text X" in one step.
    /// </summary>
    internal static string? LeafText(MathNode node) =>
        node.IsLeaf ? Trimmed(Plain(node.Value)) : null;

    /// <summary>
    /// Brackets count as silent: the shape of a group is spoken as "the quantity", "the set of" or
    /// a bar phrase, or not at all.
    /// </summary>
    private static bool IsSilentOperator(string s) =>
        s.Length == 0 || s == FunctionApplication || QuietInvisibles.Contains(s)
        || OpenBrackets.Contains(s) || CloseBrackets.Contains(s);

    /// Whether a leaf says anything: brackets, invisible operators and empty text do not.
    internal static bool IsSpoken(MathNode leaf) => leaf.Kind switch
    {
        MathKind.Op => !IsSilentOperator(Trimmed(Plain(leaf.Value))),
        MathKind.Text => Trimmed(Plain(VisibleText(leaf.Value))).Length > 0,
        MathKind.Identifier or MathKind.Number => Trimmed(Plain(leaf.Value)).Length > 0,
        _ => false,
    };

    /// <summary>
    /// Iterative depth-first walk. Children are pushed in reverse, so they pop in their written
    /// order, and a deep tree cannot overflow the call stack. Unspoken leaves are included.
    /// </summary>
    internal static List<MathNode> Leaves(MathNode node)
    {
        var found = new List<MathNode>();
        var pending = new Stack<MathNode>();
        pending.Push(node);

        while (pending.Count > 0)
        {
            var current = pending.Pop();

            if (current.IsLeaf)
            {
                found.Add(current);
            }
            else
            {
                for (var i = current.Parts.Count - 1; i >= 0; i--)
                {
                    pending.Push(current.Parts[i]);
                }
            }
        }

        return found;
    }

    /// <summary>
    /// Counts only spoken leaves. Callers treat 0 as "nothing to say", so the script or bound is
    /// dropped, and more than 1 as "a group", which gets a pause or "the quantity".
    /// </summary>
    internal static int LeafCount(MathNode node)
    {
        if (node.IsLeaf)
        {
            return IsSpoken(node) ? 1 : 0;
        }

        var count = 0;

        foreach (var leaf in Leaves(node))
        {
            if (IsSpoken(leaf))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Splices the children of every row-like node in place, at any depth, keeping their order: [a,
    /// Row[b, Row[c]], d] gives [a, b, c, d]. The row nodes themselves never appear, and empty rows
    /// vanish. The stack holds the list being walked and the index to resume from.
    /// </summary>
    internal static List<MathNode> Flatten(IReadOnlyList<MathNode> items)
    {
        var result = new List<MathNode>(items.Count);
        var pending = new Stack<(IReadOnlyList<MathNode> Items, int I)>();
        pending.Push((items, 0));

        while (pending.Count > 0)
        {
            var (current, i) = pending.Pop();

            while (i < current.Count)
            {
                var item = current[i++];

                if (item.IsRowLike)
                {
                    // The outer list is saved with the index past the row, then the row's children
                    // are walked first, which keeps left-to-right order.
                    pending.Push((current, i));
                    pending.Push((item.Parts, 0));
                    break;
                }

                result.Add(item);
            }
        }

        return result;
    }

    /// <summary>
    /// An operator is blank when it is empty or invisible, including the function-application mark;
    /// brackets are not blank. Text is blank when only white space is left after the invisible
    /// characters are removed. A row is blank when every leaf inside it is a blank operator or
    /// text, so an empty row is blank. Identifiers, numbers and every other kind are never blank,
    /// even with an empty value.
    /// </summary>
    internal static bool IsBlank(MathNode node)
    {
        switch (node.Kind)
        {
            case MathKind.Op:
                var op = Trimmed(Plain(node.Value));

                return op.Length == 0 || op == FunctionApplication || QuietInvisibles.Contains(op);

            case MathKind.Text:
                return AllWhite(VisibleText(node.Value));

            case MathKind.Row or MathKind.Unknown:
                // Iterative descent with an early exit, so a deeply nested row cannot
                // overflow the thread stack.
                var pending = new Stack<MathNode>(node.Parts);

                while (pending.Count > 0)
                {
                    var item = pending.Pop();

                    // Nested rows are opened in place; the order of the walk does not matter,
                    // since any single non-blank item decides the answer.
                    if (item.IsRowLike)
                    {
                        foreach (var nested in item.Parts)
                        {
                            pending.Push(nested);
                        }
                    }
                    else if (item.Kind is not (MathKind.Op or MathKind.Text) || !IsBlank(item))
                    {
                        return false;
                    }
                }

                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Steps down through row-like nodes that hold exactly one non-blank part, skipping blank
    /// parts: Row[white space, Row[x]] gives x. It stops at a row with no content part or with two
    /// or more, and returns that row itself.
    /// </summary>
    internal static MathNode Unwrap(MathNode node)
    {
        var current = node;

        while (current.IsRowLike)
        {
            MathNode? sole = null;
            var content = 0;

            foreach (var item in current.Parts)
            {
                if (IsBlank(item))
                {
                    continue;
                }

                // The count stops at two, because the loop only needs to know whether there is
                // exactly one.
                if (++content > 1)
                {
                    break;
                }

                sole = item;
            }

            if (content != 1)
            {
                break;
            }

            // content is 1 here, so sole was assigned from the single non-blank part.
            current = sole!;
        }

        return current;
    }

    /// <summary>
    /// Whether a fraction part can be read without pauses. Any leaf is simple. A row is simple
    /// when, after unwrapping and flattening, it holds at most one number or one single-character
    /// identifier, with only blank operators, brackets and white text besides. So "(x)" and "12"
    /// are simple, while "2x", "ab" and any fraction or script are not.
    /// </summary>
    private static bool IsSimple(MathNode node)
    {
        var unwrapped = Unwrap(node);

        if (unwrapped.IsLeaf)
        {
            return true;
        }

        if (!unwrapped.IsRowLike)
        {
            return false;
        }

        var simple = 0;

        foreach (var item in Flatten(unwrapped.Parts))
        {
            switch (item.Kind)
            {
                case MathKind.Op:
                    var op = Trimmed(Plain(item.Value));

                    if (op.Length > 0 && !QuietInvisibles.Contains(op) && !OpenBrackets.Contains(op)
                        && !CloseBrackets.Contains(op))
                    {
                        return false;
                    }

                    break;

                case MathKind.Text:
                    if (!AllWhite(item.Value))
                    {
                        return false;
                    }

                    break;

                case MathKind.Number:
                    if (++simple > 1)
                    {
                        return false;
                    }

                    break;

                case MathKind.Identifier:
                    if (Chars(Trimmed(Plain(item.Value))).Count != 1 || ++simple > 1)
                    {
                        return false;
                    }

                    break;

                default:
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A small state machine. Given whether an operand may start before the item, it returns
    /// whether one may start after it. Blank operators, invisible operators and white text keep the
    /// state. Closing brackets, closing signs and primes close the operand. Every other operator
    /// opens one, the function-application mark included. Identifiers, numbers and structures close
    /// it, and a row with parts does too. So "−" reads "negative" after "=" but "minus" after "x".
    /// </summary>
    private static bool OpensAfter(MathNode item, bool current) => item.Kind switch
    {
        MathKind.Op =>
            Trimmed(Plain(item.Value)).Length == 0 || QuietInvisibles.Contains(Trimmed(Plain(item.Value)))
                ? current
                : !(CloseBrackets.Contains(Trimmed(Plain(item.Value)))
                || ClosingOperators.Contains(Trimmed(Plain(item.Value))) || PrimeWords(Trimmed(Plain(item.Value))) != null),

        MathKind.Text =>
            AllWhite(Plain(VisibleText(item.Value))) ? current : TextOpens(Plain(VisibleText(item.Value))),

        MathKind.Row or MathKind.Unknown => item.Parts.Count == 0 ? current : false,
        _ => false,
    };

    /// Whether what follows a text run may start a new operand: after white space, a
    /// connective or a sign it may, after a number, a closing bracket or another word not.
    private static bool TextOpens(string s)
    {
        // No characters counts as opening, like white space.
        var characters = Chars(s);

        if (characters.Count == 0)
        {
            return true;
        }

        var last = characters[^1];

        if (IsWhite(last))
        {
            return true;
        }

        if (IsLetter(last))
        {
            // Only a connective as the last word opens a new operand.
            var start = characters.Count;

            while (start > 0 && IsLetter(characters[start - 1]))
            {
                start--;
            }

            // Lower-cased before the lookup, so "If" matches "if".
            return Connectives.Contains(string.Concat(characters.Skip(start)).ToLowerInvariant());
        }

        // Any other last character, such as a colon or an operator sign, lets an operand start.
        if (IsNumber(last) || CloseBrackets.Contains(last) || ClosingOperators.Contains(last))
        {
            return false;
        }

        return true;
    }

    /// A function's name, also as a script's base: an identifier of two or more ASCII
    /// letters, such as "sin" or "sinh".
    private static bool IsFunctionName(MathNode node)
    {
        // The base of a script is checked, so "sin²" counts. A single letter such as "x", a
        // non-ASCII letter or a name with digits does not count. SpeakRow uses this to keep a
        // function name from setting operand, so a root after "sin" is not multiplied.
        var name = Unwrap(ScriptBase(node) ?? node);

        if (name.Kind != MathKind.Identifier)
        {
            return false;
        }

        var letters = Trimmed(Plain(name.Value));

        return letters.Length >= 2 && letters.All(char.IsAsciiLetter);
    }

    private static string? BigOperatorName(MathNode b)
    {
        var u = Unwrap(b);

        // A big operator may arrive as an identifier or as an operator leaf; other kinds are never
        // one.
        if (u.Kind != MathKind.Identifier && u.Kind != MathKind.Op)
        {
            return null;
        }

        return BigOperators.GetValueOrDefault(Trimmed(Plain(u.Value)));
    }

    private static bool IsLimit(MathNode b)
    {
        var u = Unwrap(b);

        // Only the exact text "lim", after Plain and Trim, is a limit.
        return (u.Kind == MathKind.Identifier || u.Kind == MathKind.Op)
               && Trimmed(Plain(u.Value)) == "lim";
    }

    private static string? ExtremumName(MathNode b)
    {
        var u = Unwrap(b);

        if (u.Kind != MathKind.Identifier && u.Kind != MathKind.Op)
        {
            return null;
        }

        return Extrema.GetValueOrDefault(Trimmed(Plain(u.Value)));
    }

    /// <summary>
    /// Phrases that introduce an operator applying to what follows, or null. Bare glyphs give "the
    /// sum" or "the limit". Under a subscript or under-script come lower bounds, "the limit as …"
    /// and "the maximum over …". A superscript or over-script gives an upper bound only, and both
    /// scripts give both bounds. Speak and SpeakRow try this before anything else.
    /// </summary>
    private static List<Piece>? LeadPhrase(MathNode node, Context ctx)
    {
        var parts = node.Parts;

        switch (node.Kind)
        {
            case MathKind.Identifier or MathKind.Op:
                var name = Trimmed(Plain(node.Value));

                if (BigOperators.TryGetValue(name, out var op))
                {
                    return [Piece.W(op)];
                }

                if (name == "lim")
                {
                    return [Piece.W("the limit")];
                }

                return null;

            case MathKind.Sub or MathKind.Under:
                var lowering = BigOperatorName(parts[0]);

                if (lowering != null)
                {
                    return Bounds(lowering, parts[1], null, ctx);
                }

                if (IsLimit(parts[0]))
                {
                    return Limit(parts[1], ctx);
                }

                // An extremum with an empty subscript gets no lead phrase; Speak then drops the
                // empty script, and the bare name is read as an identifier.
                if (ExtremumName(parts[0]) is { } extremum && LeafCount(parts[1]) > 0)
                {
                    return [Piece.W(extremum), Piece.W("over"), .. Speak(parts[1], ctx).Pieces];
                }

                return null;

            case MathKind.Sup or MathKind.Over:
                var raised = BigOperatorName(parts[0]);

                return raised == null ? null : Bounds(raised, null, parts[1], ctx);

            case MathKind.SubSup or MathKind.UnderOver:
                var completed = BigOperatorName(parts[0]);

                return completed == null ? null : Bounds(completed, parts[1], parts[2], ctx);
        }

        return null;
    }

    /// <summary>
    /// A bound with no spoken leaf is left out: an integral with only an upper limit b reads "the
    /// integral to b".
    /// </summary>
    private static List<Piece> Bounds(string name, MathNode? lower, MathNode? upper, Context ctx)
    {
        var words = new List<Piece> { Piece.W(name) };

        if (lower != null && LeafCount(lower) > 0)
        {
            words.Add(Piece.W("from"));
            words.AddRange(Speak(lower, ctx).Pieces);
        }

        if (upper != null && LeafCount(upper) > 0)
        {
            words.Add(Piece.W("to"));
            words.AddRange(Speak(upper, ctx).Pieces);
        }

        return words;
    }

    private static List<Piece> Limit(MathNode under, Context ctx)
    {
        // InLimit travels down the whole subscript, so every arrow inside it reads "approaches":
        // lim with x→0 beneath gives "the limit as x approaches 0".
        var inside = ctx with { InLimit = true };
        var words = new List<Piece> { Piece.W("the limit") };

        if (LeafCount(under) > 0)
        {
            words.Add(Piece.W("as"));
            words.AddRange(Speak(under, inside).Pieces);
        }

        return words;
    }

    /// <summary>
    /// Words for the base of a script, shaped so the script is not heard as part of the base. A bar
    /// group gets a trailing pause. A row with more than one spoken leaf becomes "the quantity … ,"
    /// so that (a+b)² reads "the quantity a plus b, squared". Fractions and roots get a pause, so
    /// the script is not heard inside the denominator or the radicand.
    /// </summary>
    private static List<Piece> BaseWords(MathNode b, Context ctx)
    {
        var unwrapped = Unwrap(b);
        var words = Speak(unwrapped, ctx).Pieces;

        switch (unwrapped.Kind)
        {
            case MathKind.Row or MathKind.Unknown:
                if (IsBarGroup(Flatten(unwrapped.Parts)))
                {
                    return [.. words, Piece.Pause];
                }

                // A grouped base under a script is a quantity: its words belong together.
                return LeafCount(unwrapped) <= 1
                    ? words
                    : [Piece.W("the quantity"), .. words, Piece.Pause];

            case MathKind.Frac or MathKind.Sqrt or MathKind.Root:
                return [.. words, Piece.Pause];
        }

        return words;
    }

    /// The power position: a literal "°" reads as "degrees" and "*" as "star", primes as
    /// their words, short "2" as "squared" and "3" as "cubed", a parenthesised exponent on a
    /// letter other than "e" as "super", and anything else as "to the power of".
    private static Said PowerWords(MathNode exp, MathNode b, Context ctx)
    {
        // Returns the words after the base, together with whether a pause should follow them.
        // Short readings ask for none; "super" and "to the power of" readings do.
        var operand = Unwrap(exp);
        var leaf = LeafText(operand);

        if (leaf == null && operand.IsRowLike)
        {
            // Primes split over several leaves still read as one prime word.
            var content = Flatten(operand.Parts).Where(IsSpoken).ToList();
            var words = content.Select(LeafText).Where(x => x != null).Select(x => x!).ToList();

            if (content.Count > 0 && words.Count == content.Count)
            {
                var text = string.Concat(words);

                if (PrimeWords(text) != null)
                {
                    leaf = text;
                }
            }
        }

        // ShortPowers is checked before primes: x² gives "x squared", x with a "+" superscript
        // gives "x plus", x with ″ gives "x double prime".
        if (leaf != null && (ShortPowers.GetValueOrDefault(leaf) ?? PrimeWords(leaf)) is { } word)
        {
            return new Said([Piece.W(word)], false);
        }

        if (operand.IsRowLike)
        {
            var items = Flatten(operand.Parts).Where(x => !IsBlank(x)).ToList();
            var unwrappedBase = Unwrap(b);

            // The exponent must be one parenthesised group spanning every non-blank item, at least
            // "(", something and ")", on an identifier base other than "e". Then f^(n) reads "f
            // super n", and only the inner items are spoken.
            if (items.Count >= 3 && OpText(items[0]) == "(" && ClosingBracket(items, 0) == items.Count - 1
                                                            && unwrappedBase.Kind == MathKind.Identifier
                                                            && Trimmed(Plain(unwrappedBase.Value)) != "e")
            {
                return new Said(
                    [Piece.W("super"), .. SpeakRow(items.GetRange(1, items.Count - 2), ctx).Pieces],
                    true);
            }
        }

        // The whole exponent is spoken, so a parenthesised exponent on e reads "e to the power of
        // x", the silent brackets dropping out.
        return new Said(
            [Piece.W("to the power of"), .. Speak(exp, ctx).Pieces],
            true);
    }

    /// The word that names a root by its index: "square", "cube", "5th" or "n-th"; null when
    /// the index has no such name.
    public static string? RootName(MathNode index)
    {
        // Only a leaf index, possibly inside rows, can be named; any other index gives null, and
        // Root then reads it as "the root with index …".
        var unwrapped = Unwrap(index);
        var text = LeafText(unwrapped);

        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        if (text == "2")
        {
            return "square";
        }

        if (text == "3")
        {
            return "cube";
        }

        // Any other run of ASCII digits takes an ordinal suffix: "5" gives "5th", "21" gives
        // "21st", "112" gives "112th".
        if (text.All(char.IsAsciiDigit))
        {
            return $"{text}{OrdinalSuffix(text)}";
        }

        var chars = Chars(text);

        // A single-letter identifier reads "n-th", or "nu-th" for ν with its Greek name; a number
        // such as "2.5" has no name and gives null.
        if (unwrapped.Kind == MathKind.Identifier && chars.Count == 1 && IsLetter(chars[0]))
        {
            return Greek.GetValueOrDefault(chars[0]) is { } greek
                ? $"{greek}-th"
                : $"{text}-th";
        }

        return null;
    }

    /// The ordinal suffix of a number written in digits; endings 11 to 13 take "th".
    private static string OrdinalSuffix(string digits)
    {
        // Only the last two digits decide the suffix, which also keeps int.TryParse in range
        // however long the number is: "1013" uses 13 and gives "th".
        var tail = digits.Length > 2 ? digits[^2..] : digits;
        var n = int.TryParse(tail, out var value) ? value : 0;

        if (n is >= 11 and <= 13)
        {
            return "th";
        }

        // Past the teens, the last digit decides: 22 gives "nd", 40 gives "th".
        return (n % 10) switch
        {
            1 => "st",
            2 => "nd",
            3 => "rd",
            _ => "th",
        };
    }

    private static bool IsMark(MathNode node, HashSet<string> marks)
    {
        // The mark node is unwrapped first, so a mark wrapped in rows still matches.
        var mark = LeafText(Unwrap(node));

        return mark != null && marks.Contains(mark);
    }

    /// The words a bar sign opens with: "|" an absolute value, "‖" a norm.
    private static string? BarWord(MathNode node)
    {
        // The phrase doubles as the pairing key: a "|" and a "∣" both give "the absolute value
        // of", so they pair with each other, but never with a norm bar.
        if (node.Kind is not (MathKind.Identifier or MathKind.Op))
        {
            return null;
        }

        return Trimmed(Plain(node.Value)) switch
        {
            "|" or "∣" => "the absolute value of",
            "‖" or "∥" => "the norm of",
            _ => null,
        };
    }

    /// The bar that closes the one at <c>items[i]</c>, or <c>null</c> when none is found
    /// within reach.
    private static int? ClosingBar(List<MathNode> items, int i)
    {
        // Each same-kind bar met where an operand may start opens a nested pair; one met elsewhere
        // closes, returning at depth 0. For | x − | y | |, the bar after "−" opens at depth 1, the
        // one after y brings it back to 0, and the last one is returned.
        var bar = BarWord(items[i]);

        if (bar == null)
        {
            return null;
        }

        var depth = 0;
        // A bar where an operand may start opens a nested pair; elsewhere it closes one.
        var opening = true;

        // The search gives up after GroupReach items, so a bar with no partner costs at most a
        // bounded scan.
        for (var j = i + 1; j < items.Count && j - i <= GroupReach; j++)
        {
            var candidate = items[j];

            if (BarWord(candidate) == bar)
            {
                if (opening)
                {
                    depth++;
                }
                else if (depth == 0)
                {
                    return j;
                }
                else
                {
                    depth--;
                    opening = false;
                }

                continue;
            }

            // Items between bars update the operand-start state, just as SpeakRow does.
            opening = OpensAfter(candidate, opening);
        }

        return null;
    }

    /// <summary>
    /// Only operator leaves count as brackets or separators here; an identifier holding "(" does
    /// not.
    /// </summary>
    private static string? OpText(MathNode node) => node.Kind == MathKind.Op ? Trimmed(Plain(node.Value)) : null;

    private static bool IsOpenBracket(MathNode node)
    {
        var s = OpText(node);

        return s != null && OpenBrackets.Contains(s);
    }

    private static bool IsCloseBracket(MathNode node)
    {
        var s = OpText(node);

        return s != null && CloseBrackets.Contains(s);
    }

    /// <summary>
    /// Only sub- and superscripts have a base here; under and over scripts are not regrouped.
    /// </summary>
    private static MathNode? ScriptBase(MathNode node) =>
        node.Kind is MathKind.Sup or MathKind.Sub or MathKind.SubSup ? node.Parts[0] : null;

    /// <summary>
    /// Builds a fresh script node with the same scripts on the new base; any other kind comes back
    /// unchanged.
    /// </summary>
    private static MathNode WithBase(MathNode node, MathNode b) => node.Kind switch
    {
        MathKind.Sup => MathNode.Sup(b, node.Parts[1]),
        MathKind.Sub => MathNode.Sub(b, node.Parts[1]),
        MathKind.SubSup => MathNode.SubSup(b, node.Parts[1], node.Parts[2]),
        _ => node,
    };

    /// <summary>
    /// True only when the whole list is one bar pair: [|, x, |] qualifies, but [|, a, |, b, |] does
    /// not, because the first bar already closes at index 2.
    /// </summary>
    private static bool IsBarGroup(List<MathNode> items)
    {
        if (items.Count < 3)
        {
            return false;
        }

        var open = BarWord(items[0]);

        if (open == null || BarWord(items[^1]) != open)
        {
            return false;
        }

        // The first bar must close at the last one.
        return ClosingBar(items, 0) == items.Count - 1;
    }

    private static bool IsBracketGroup(List<MathNode> items)
    {
        if (items.Count < 3 || !IsOpenBracket(items[0]))
        {
            return false;
        }

        // Bracket leaves are unspoken, so the count covers the contents: (a+b) has 3 spoken leaves
        // and is a group, (x) has 1 and is not.
        return ClosingBracket(items, 0) == items.Count - 1 && LeafCount(MathNode.Row(items)) > 1;
    }

    /// The closing bracket that complements <c>items[i]</c>, allowing for the brackets
    /// opened inside it.
    private static int? ClosingBracket(List<MathNode> items, int i)
    {
        // Nested openers raise the depth; the first closer met at depth 0 matches. In [(, a, (, b,
        // ), ), c], starting at 0 gives 5.
        var depth = 0;

        for (var j = i + 1; j < items.Count && j - i <= GroupReach; j++)
        {
            if (IsOpenBracket(items[j]))
            {
                depth++;
            }
            else if (IsCloseBracket(items[j]))
            {
                if (depth == 0)
                {
                    return j;
                }

                depth--;
            }
        }

        return null;
    }

    /// The mark that opens the expression closed by <paramref name="closing"/>: another
    /// mark of the very same kind, or a bracket counted through the brackets between.
    private static int? GroupStart(List<MathNode> items, MathNode closing)
    {
        // Scans backward from the end of the items built so far, at most GroupReach of them, for
        // the opener of the given closer.
        var i = items.Count - 1;
        var bar = BarWord(closing);

        if (bar != null)
        {
            for (; i >= 0 && items.Count - i <= GroupReach; i--)
            {
                if (BarWord(items[i]) != bar)
                {
                    continue;
                }

                // The nearest earlier same-kind bar opens the group, unless it is the last item,
                // which would leave the group empty; then no group is formed.
                return i < items.Count - 1 ? i : null;
            }

            return null;
        }

        var depth = 0;

        for (; i >= 0 && items.Count - i <= GroupReach; i--)
        {
            if (IsCloseBracket(items[i]))
            {
                depth++;
            }
            else if (IsOpenBracket(items[i]))
            {
                if (depth == 0)
                {
                    return i;
                }

                depth--;
            }
        }

        return null;
    }

    /// <summary>
    /// Repairs scripts attached to the last token of a group. When a closing bracket or bar carries
    /// the script, everything back to its opener becomes the base: [(, a, +, b, Sup(")", 2)] turns
    /// into Sup(Row[(, a, +, b, )], 2). When a number carries it, the number leaves just before
    /// join it: [1, ., 5²] is rebuilt as "1.5" squared.
    /// </summary>
    private static List<MathNode> Regroup(List<MathNode> items)
    {
        var result = new List<MathNode>(items.Count);

        foreach (var item in items)
        {
            var bare = ScriptBase(item);

            if (bare == null)
            {
                result.Add(item);
                continue;
            }

            var b = Unwrap(bare);

            if (IsCloseBracket(b) || BarWord(b) != null)
            {
                // With no opener found, the item is left as it is.
                if (GroupStart(result, b) is { } open)
                {
                    var inner = result.GetRange(open, result.Count - open);
                    inner.Add(b);
                    result.RemoveRange(open, result.Count - open);
                    result.Add(WithBase(item, MathNode.Row(inner)));
                    continue;
                }
            }

            // A scripted number whose digits were split over several number leaves takes
            // the digits before it back into its base.
            if (b.Kind == MathKind.Number)
            {
                var digits = Trimmed(Plain(b.Value));
                var joined = false;

                while (result.Count > 0 && result[^1].Kind == MathKind.Number)
                {
                    var prev = Trimmed(Plain(result[^1].Value));

                    // A previous leaf joins only while it ends in a digit or a point and the
                    // scripted number starts with a digit, so "x 2³" keeps its parts apart.
                    if (prev.Length == 0 || (!IsDigit(prev[^1]) && prev[^1] != '.') ||
                        !IsDigit(Trimmed(Plain(b.Value)).FirstOrDefault()))
                    {
                        break;
                    }

                    digits = prev + digits;
                    result.RemoveAt(result.Count - 1);
                    joined = true;
                }

                if (joined)
                {
                    result.Add(WithBase(item, MathNode.Mn(digits)));
                    continue;
                }
            }

            result.Add(item);
        }

        return result;
    }

    /// <summary>
    /// ASCII digits only, unlike char.IsDigit, which accepts digits of any script.
    /// </summary>
    private static bool IsDigit(char c) => c is >= '0' and <= '9';

    /// <summary>
    /// Whether bracketed contents say "the quantity". It needs more than one spoken leaf, and then
    /// either a lone fraction or an infix sign after an operand. (a+b) qualifies. (−b) does not,
    /// because its minus stands where an operand starts. (x, y) and (2x) do not either, since
    /// neither a comma nor juxtaposition is an infix sign.
    /// </summary>
    private static bool IsQuantity(List<MathNode> inside)
    {
        // A bracketed fraction alone is a quantity.
        var content = inside.Where(x => !IsBlank(x)).ToList();

        if (LeafCount(MathNode.Row(inside)) <= 1)
        {
            return false;
        }

        if (content.Count == 1 && content[0].Kind == MathKind.Frac)
        {
            return true;
        }

        // Otherwise it takes an infix sign standing after an operand.
        var atStart = true;

        foreach (var item in Flatten(inside))
        {
            if (OpText(item) is { } oper && !atStart && InfixOperators.Contains(oper))
            {
                return true;
            }

            atStart = OpensAfter(item, atStart);
        }

        return false;
    }

    /// Whether a script's base is a bracketed group of more than one spoken leaf.
    private static bool IsQuantityScript(MathNode node)
    {
        // Only sub- and superscripts are checked; after Regroup, (a+b)² qualifies, while x² and
        // (x)² do not.
        var target = ScriptBase(node);

        if (target == null)
        {
            return false;
        }

        var inside = Unwrap(target);

        return inside.Kind == MathKind.Row && IsBracketGroup(Flatten(inside.Parts));
    }

    private static List<Piece> Words(IEnumerable<string> words) => words.Select(Piece.W).ToList();

    /// <summary>
    /// Speaks a node. The context carries the depth and whether a limit's subscript is being
    /// read, where an arrow says "approaches" rather than "goes to".
    /// </summary>
    internal static Said Speak(MathNode node, Context outer)
    {
        // Every call adds one level, and SpeakRow adds another for the groups it reads, so
        // MaxDepth bounds the recursion, not the visible nesting.
        var ctx = outer with { Depth = outer.Depth + 1 };

        if (ctx.Depth > MaxDepth)
        {
            // Too deep: the leaves' words, spoken flat.
            return new Said(Words(Leaves(node).SelectMany(FlatWords)), false);
        }

        // Lead phrases come first, so a scripted sum or limit is not read as a plain base with
        // scripts.
        if (LeadPhrase(node, ctx) is { } lead)
        {
            return new Said(lead, false);
        }

        // A script or limit with nothing spoken in it is left out.
        var parts = node.Parts;

        // Dropping an empty part rebuilds the node without it: a SubSup with an empty subscript is
        // spoken as a Sup of the same base and superscript.
        switch (node.Kind)
        {
            case MathKind.Sup or MathKind.Sub or MathKind.Under or MathKind.Over
                when LeafCount(parts[1]) == 0:
                return Speak(parts[0], ctx);

            case MathKind.SubSup when LeafCount(parts[1]) == 0:
                return Speak(MathNode.Sup(parts[0], parts[2]), ctx);

            case MathKind.SubSup when LeafCount(parts[2]) == 0:
                return Speak(MathNode.Sub(parts[0], parts[1]), ctx);

            case MathKind.UnderOver when LeafCount(parts[1]) == 0:
                return Speak(MathNode.Over(parts[0], parts[2]), ctx);

            case MathKind.UnderOver when LeafCount(parts[2]) == 0:
                return Speak(MathNode.Under(parts[0], parts[1]), ctx);
        }

        // Leaves are read directly. A lone operator goes through SpeakRow, so it gets the same
        // reading as inside a row. The pause flag is usually set when the trailing part has more
        // than one spoken leaf. The final arm covers the remaining kinds, such as an under-over
        // with both parts spoken, read as "from … to …".
        return node.Kind switch
        {
            MathKind.Identifier => new Said(Words(IdentifierWords(node.Value!)), false),
            MathKind.Number => new Said(Words(NumberWords(node.Value!)), false),
            MathKind.Text => new Said(Words(TextWords(node.Value!)), false),
            MathKind.Op => SpeakRow(new[] { node }, ctx),
            MathKind.Row or MathKind.Unknown => SpeakRow(parts, ctx),
            MathKind.Frac => FracWords(parts[0], parts[1], false, ctx),

            MathKind.Sqrt => new Said(
                [Piece.W("the square root of"), .. Speak(parts[0], ctx).Pieces],
                LeafCount(parts[0]) > 1),

            MathKind.Root => Root(node, ctx),
            MathKind.Sup => Raise(node, ctx),

            MathKind.Sub => new Said(
                [.. BaseWords(parts[0], ctx), Piece.W("sub"), .. SubWords(parts[1], ctx)],
                LeafCount(parts[1]) > 1),

            MathKind.SubSup => SubSup(node, ctx),
            MathKind.Under => Under(node, ctx),
            MathKind.Over => Over(node, ctx),

            _ => new Said(
                [
                    .. BaseWords(parts[0], ctx),
                    Piece.W("from"),
                    .. Speak(parts[1], ctx).Pieces,
                    Piece.W("to"),
                    .. Speak(parts[2], ctx).Pieces,
                ],
                LeafCount(parts[2]) > 1),
        };
    }

    /// <summary>
    /// A star subscript reads "x sub star", not the operator word "times".
    /// </summary>
    private static List<Piece> SubWords(MathNode node, Context ctx) =>
        IsMark(node, Stars) ? [Piece.W("star")] : Speak(node, ctx).Pieces;

    /// The separator of a set-builder ({x : x > 0} or {x ∣ x > 0}) at the top level: the
    /// first colon, else the first "∣" standing after an operand.
    private static int? SetSeparator(List<MathNode> inside)
    {
        // Returns an index within the braces' contents. A colon at the top level wins as soon as
        // it is seen; a "∣" is only remembered, and only the first one after an operand. No
        // separator is taken at index 0, inside brackets, or inside an open bar pair.
        var depth = 0;
        int? found = null;
        var wasAtStart = true;

        // Bars opened inside the set are counted, so a bar that closes one is not taken
        // for the separator.
        var openMarks = new Dictionary<string, int>();
        var depthMarks = 0;

        for (var i = 0; i < inside.Count; i++)
        {
            var node = inside[i];
            var mark = BarWord(node);

            // "∣" is also a bar sign. Where an operand may start it opens a pair; later, a
            // same-kind bar closes that pair. Only a bar with nothing open reaches the separator
            // test, so in {x ∣ x > 0} the bar at 1 is found.
            if (mark != null)
            {
                if (wasAtStart)
                {
                    openMarks[mark] = openMarks.GetValueOrDefault(mark) + 1;
                    depthMarks++;

                    continue;
                }

                if (openMarks.TryGetValue(mark, out var pendingCount) && pendingCount > 0)
                {
                    openMarks[mark] = pendingCount - 1;
                    depthMarks--;
                    wasAtStart = false;

                    continue;
                }
            }

            if (IsOpenBracket(node))
            {
                depth++;
            }
            else if (IsCloseBracket(node))
            {
                // Closers lower the depth, so a colon inside (…) is not taken for the separator.
                depth--;
            }
            else if (depth == 0 && i > 0 && depthMarks == 0)
            {
                var op = node.Kind is MathKind.Op or MathKind.Identifier ? Trimmed(Plain(node.Value)) : null;

                if (op == ":")
                {
                    return i;
                }

                if (op == "∣" && found == null && !wasAtStart)
                {
                    found = i;
                }
            }

            wasAtStart = OpensAfter(node, wasAtStart);
        }

        return found;
    }

    private static Said FracWords(MathNode num, MathNode den, bool marked, Context ctx)
    {
        // Speaks a fraction. marked is true when SpeakRow is not at a relation or the start of the
        // row, and lets a compound numerator be titled "the fraction". The returned pause flag is
        // set when the denominator is not simple.
        var n = Unwrap(num);
        var d = Unwrap(den);

        // A small whole number over a small denominator reads as a fraction part: "3 quarters".
        if (n.Kind == MathKind.Number && d.Kind == MathKind.Number && LeafText(n) is { } numText
            && LeafText(d) is { } denText && numText.Length is >= 1 and <= 3
            && numText.All(char.IsAsciiDigit) && FractionParts.TryGetValue(denText, out var part))
        {
            return new Said([Piece.W(numText), Piece.W(numText == "1" ? part.Single : part.Plural)], false);
        }

        var simpleNumerator = IsSimple(num);
        var simpleDenominator = IsSimple(den);
        var titled = marked && !simpleNumerator;

        // At the start of a row or after a relation, (a+b)/c reads "a plus b, all over c"; after x
        // it reads "the fraction a plus b, over c", with no "all".
        var words = titled ? new List<Piece> { Piece.W("the fraction") } : [];

        words.AddRange(Speak(num, ctx).Pieces);

        if (!simpleNumerator)
        {
            words.Add(Piece.Pause);
        }

        if (!simpleNumerator && !titled)
        {
            words.Add(Piece.W("all"));
        }

        words.Add(Piece.W("over"));

        var denominator = Speak(den, ctx).Pieces;

        if (!simpleDenominator)
        {
            // Piece is a record struct, so this compares the word text: a denominator that already
            // opens with "the quantity" does not get it twice. x/(y+1) reads "x over the quantity
            // y plus 1".
            if (denominator.Count == 0 || denominator[0] != Piece.W("the quantity"))
            {
                words.Add(Piece.W("the quantity"));
            }
        }

        words.AddRange(denominator);

        return new Said(words, !simpleDenominator);
    }

    /// A root with its index named where it can be.
    private static Said Root(MathNode node, Context ctx)
    {
        // The radicand is part 0 and the index part 1: an index of 3 gives "the cube root of x",
        // and an index of k+1 gives "the root with index k plus 1 of x".
        var part = node.Parts;
        var named = RootName(part[1]);

        List<Piece> index = named == null
            ? [Piece.W("the root with index"), .. Speak(part[1], ctx).Pieces, Piece.W("of")]
            : [Piece.W($"the {named} root of")];

        var said = Speak(part[0], ctx).Pieces;

        return new Said([.. index, .. said],
            LeafCount(part[0]) > 1);
    }

    private static Said Raise(MathNode node, Context ctx)
    {
        // The base words come first and the power words after them, and the row's pause follows
        // the power's reading.
        var part = node.Parts;
        var power = PowerWords(part[1], part[0], ctx);
        var said = BaseWords(part[0], ctx);

        return new Said([.. said, .. power.Pieces], power.Pause);
    }

    private static Said SubSup(MathNode node, Context ctx)
    {
        // Reads base, "sub", subscript, then the power: x_i² gives "x sub i squared". A subscript
        // of more than one spoken leaf is closed by a pause, as in "x sub i plus 1, squared".
        var part = node.Parts;
        var said = BaseWords(part[0], ctx);
        var sub = Piece.W("sub");
        var subscript = SubWords(part[1], ctx);

        var words = new List<Piece>(1 + said.Count + subscript.Count) { sub };
        words.AddRange(subscript);

        if (LeafCount(part[1]) > 1)
        {
            words.Add(Piece.Pause);
        }

        var power = PowerWords(part[2], part[0], ctx);

        var head = words;
        head.AddRange(power.Pieces);
        // The base is inserted at the front last, after the subscript and the power have been
        // added behind "sub".
        head.InsertRange(0, said);

        return new Said(head, power.Pause);
    }

    private static Said Under(MathNode node, Context ctx)
    {
        var part = node.Parts;

        // Under-braces and underlines leave only the base; "‾", "¯" and "―" are silent beneath a
        // base but read "bar" above one.
        if (IsMark(part[1], UnderMarks))
        {
            return Speak(part[0], ctx);
        }

        return new Said([.. BaseWords(part[0], ctx), Piece.W("sub"), .. Speak(part[1], ctx).Pieces],
            LeafCount(part[1]) > 1);
    }

    /// An accent reads after its base ("x bar"); an over-brace adds nothing; anything else
    /// reads as "with … above".
    private static Said Over(MathNode node, Context ctx)
    {
        var part = node.Parts;
        var mark = LeafText(Unwrap(part[1]));

        // An accent reads after the base itself, not after BaseWords: x with "¯" above gives "x
        // bar", and "→" above gives "vector", not "goes to".
        if (mark != null && Accents.TryGetValue(mark, out var accent))
        {
            return new Said([.. Speak(part[0], ctx).Pieces, Piece.W(accent)], false);
        }

        if (IsMark(part[1], OverMarks))
        {
            return Speak(part[0], ctx);
        }

        return new Said(
            [.. BaseWords(part[0], ctx), Piece.W("with"), .. Speak(part[1], ctx).Pieces, Piece.W("above")],
            false);
    }

    /// <summary>
    /// The row reader. Each item's words depend on flags describing what came just before, and the
    /// returned pause flag reflects the last group or item that said anything.
    /// </summary>
    private static Said SpeakRow(IReadOnlyList<MathNode> given, Context ctx)
    {
        if (ctx.Depth > MaxDepth)
        {
            return new Said(Words(Flatten(given).SelectMany(Leaves).SelectMany(FlatWords)), false);
        }

        // inner is used only for groups that SpeakRow reads itself; single items go through Speak
        // with ctx, which adds its own level.
        var inner = ctx with { Depth = ctx.Depth + 1 };

        // Runs of dots become one ellipsis.
        var items = DotRuns(Regroup(Flatten(given)));
        // spoken[j] says whether item j or any later one says anything; spoken[Count] stays false.
        // Pauses and "of" are added only when later speech exists, so a row never ends on them.
        var spoken = new bool[items.Count + 1];

        for (var j = items.Count - 1; j >= 0; j--)
        {
            spoken[j] = spoken[j + 1] || LeafCount(items[j]) > 0;
        }

        // atStart: an operand may start, so a minus reads "negative". factor: the last item was a
        // number or a bracketed quantity. quantity: the last item was a bracketed quantity.
        // operand: the last item was a value, so a root after it is multiplied. juxtaposition: an
        // opening bracket came right after a closed group, a number or a quantity.
        var words = new List<Piece>();
        var atStart = true;
        var pauseAfter = false;
        var factor = false;
        var quantity = false;
        var operand = false;
        var atRelation = true;   // a fraction at the start or after a relation needs no "the fraction"
        // Whether a group closed just before: a bracket right after it is juxtaposed.
        var barClosed = false;
        var juxtaposition = false;

        // "times" is never the first word of a row.
        void Times()
        {
            if (words.Count > 0)
            {
                words.Add(Piece.W("times"));
            }
        }

        // After a bar, set or quantity group, the multiplication flags are reset, and barClosed
        // notes that a group has just closed.
        void ClosedGroup()
        {
            factor = false;
            quantity = false;
            operand = false;
            atRelation = false;
            barClosed = true;
            juxtaposition = false;
        }

        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var continues = spoken[i + 1];

            // Bars pair only where an operand may start. |a − b| = c reads "the absolute value of
            // a minus b, equals c"; a one-leaf group such as |x| gets no pause.
            if (atStart && BarWord(item) is { } leftBar
                && ClosingBar(items, i) is { } rightBar)
            {
                var content = items.GetRange(i + 1, rightBar - i - 1);

                words.Add(Piece.W(leftBar));
                words.AddRange(SpeakRow(content, inner).Pieces);
                // pauseAfter is reported to the caller as the row's Pause flag, so a one-leaf
                // group such as |x| asks for no pause after it.
                pauseAfter = LeafCount(MathNode.Row(content)) > 1;

                if (pauseAfter && spoken[rightBar + 1])
                {
                    words.Add(Piece.Pause);
                }

                atStart = false;
                ClosedGroup();
                // Jumps to the closing bar; the loop's increment then moves past it.
                i = rightBar;
                continue;
            }

            if (IsOpenBracket(item) && ClosingBracket(items, i) is { } closing)
            {
                // The brackets matched here may be of different kinds, since ClosingBracket counts
                // them together.
                var inside = items.GetRange(i + 1, closing - i - 1);

                // A brace with a set-builder separator speaks as a set.
                if (OpText(item) == "{" && SetSeparator(inside) is { } mark)
                {
                    // Only a preceding bracketed quantity brings "times" before a set.
                    if (quantity)
                    {
                        Times();
                    }

                    words.Add(Piece.W("the set of"));
                    // mark is relative to the contents, which start at i + 1; so the separator
                    // sits at i + 1 + mark, and the condition runs from i + 2 + mark to the
                    // closer. {x : x > 0} reads "the set of x such that x is greater than 0".
                    words.AddRange(SpeakRow(items.GetRange(i + 1, mark), inner).Pieces);
                    words.Add(Piece.W("such that"));
                    words.AddRange(SpeakRow(items.GetRange(i + 2 + mark, closing - (i + 2 + mark)), inner).Pieces);
                    pauseAfter = true;

                    if (spoken[closing + 1])
                    {
                        words.Add(Piece.Pause);
                    }

                    atStart = false;
                    ClosedGroup();
                    i = closing;
                    continue;
                }

                // Brackets around a quantity that does not fill the whole row say "the quantity".
                if (IsQuantity(inside) && (i > 0 || closing < items.Count - 1))
                {
                    if (factor)
                    {
                        Times();
                    }

                    words.Add(Piece.W("the quantity"));
                    words.AddRange(SpeakRow(inside, inner).Pieces);
                    pauseAfter = true;

                    if (spoken[closing + 1])
                    {
                        words.Add(Piece.Pause);
                    }

                    atStart = false;
                    ClosedGroup();
                    // factor and quantity are set after ClosedGroup, so the next number, letter or
                    // bracketed group is multiplied.
                    factor = true;
                    quantity = true;
                    i = closing;
                    continue;
                }
            }

            if (LeadPhrase(item, ctx) is { } lead)
            {
                // After another item, or after a group joined by a bracket, a lead phrase is
                // multiplied: "2 ∑ …" reads "2 times the sum …".
                if (!atStart || juxtaposition)
                {
                    Times();
                }
                barClosed = false;
                juxtaposition = false;
                words.AddRange(lead);

                // ∑ from i=1 to n of i reads "the sum from i equals 1 to n of i"; a lead phrase at
                // the end of the row gets no "of".
                if (continues)
                {
                    words.Add(Piece.W("of"));
                }

                atStart = true;
                pauseAfter = false;
                factor = false;
                atRelation = true;
                quantity = false;
                operand = false;

                continue;
            }

            if (item.Kind == MathKind.Op)
            {
                var oper = Trimmed(Plain(item.Value));
                // The state before this operator decides between "negative" and "minus"; the
                // updated state applies to what follows.
                var before = atStart;
                atStart = OpensAfter(item, atStart);

                if (IsSilentOperator(oper))
                {
                    if (OpenBrackets.Contains(oper))
                    {
                        // An opening bracket right after a closed group, a number or a quantity
                        // marks juxtaposition, so a lead phrase inside it takes "times".
                        juxtaposition = barClosed || factor || quantity;
                        atRelation = true;
                    }

                    // The function-application mark is blank, so the checks below skip it; only
                    // this line clears operand, so a root after a function name is not multiplied.
                    if (oper == FunctionApplication)
                    {
                        operand = false;
                    }

                    if (!IsBlank(item))
                    {
                        barClosed = CloseBrackets.Contains(oper);
                    }

                    // Opening brackets end the multiplication state; closing brackets keep it, so
                    // a number or quantity inside still counts after the closer.
                    if (!IsBlank(item) && !CloseBrackets.Contains(oper))
                    {
                        factor = false;
                        quantity = false;
                        operand = false;
                    }

                    continue;
                }

                factor = false;
                quantity = false;
                operand = false;
                barClosed = false;
                juxtaposition = false;
                // Only relations, which include the comma, colon and semicolon, let a following
                // fraction go untitled.
                atRelation = Relations.Contains(oper);
                pauseAfter = false;

                // A colon followed by an equals sign is one sign: a definition.
                if (oper == ":" && i + 1 < items.Count && OpText(items[i + 1]) == "=")
                {
                    words.Add(Piece.W("is defined as"));
                    atStart = true;
                    atRelation = true;
                    i++;

                    continue;
                }

                if (oper == ",")
                {
                    // A comma becomes a pause, which Join writes as ", ".
                    words.Add(Piece.Pause);
                }
                else if (MinusSigns.Contains(oper))
                {
                    // "−x" at the start or after "=" reads "negative x"; "a − b" reads "a minus
                    // b".
                    words.Add(Piece.W(before ? "negative" : "minus"));
                }
                else if (Arrows.Contains(oper))
                {
                    words.Add(Piece.W(ctx.InLimit ? "approaches" : "goes to"));
                }
                else if (OperatorWords.GetValueOrDefault(oper) is { } say)
                {
                    words.Add(Piece.W(say));
                }
                else if (SymbolWords.GetValueOrDefault(oper) is { } symbolSay)
                {
                    words.Add(Piece.W(symbolSay));
                }
                else if (PrimeWords(oper) is { } primes)
                {
                    words.Add(Piece.W(primes));
                }
                else if (Chars(oper).All(IsLetter))
                {
                    // An operator made of letters reads like an identifier.
                    words.AddRange(Words(IdentifierWords(oper)));
                }
                else
                {
                    // An operator with no known reading is spoken as its own text.
                    words.Add(Piece.W(oper));
                }
            }
            else
            {
                var quantityScript = IsQuantityScript(item);
                // A fraction is marked wherever SpeakRow is not at a relation or the start of the
                // row.
                var said = item.Kind == MathKind.Frac
                    ? FracWords(item.Parts[0], item.Parts[1], !atRelation, ctx)
                    : Speak(item, ctx);

                var isText = false;
                var isRoot = false;
                // Only a letter or digit identifier, other than a differential d, is
                // multiplied after a quantity.
                var single = true;
                // Text never triggers "times" before itself.
                if (item.Kind == MathKind.Text)
                {
                    isText = true;
                }
                else if (item.Kind == MathKind.Identifier)
                {
                    var letter = Trimmed(Plain(item.Value));
                    var rune = letter.Length > 0 ? Chars(letter)[0] : null;
                    single = rune != null && (IsLetter(rune) || IsNumber(rune)) && letter is not ("d" or "ⅆ");
                }
                else if (item.Kind is MathKind.Sqrt or MathKind.Root)
                {
                    isRoot = true;
                }

                if (said.Pieces.Count > 0 && !isText)
                {
                    // A bracketed script such as (a+b)² is multiplied after a number or quantity.
                    // Otherwise a single letter or digit after a quantity is multiplied, so (a+b)x
                    // reads "the quantity a plus b, times x", while d stays unmultiplied.
                    var nowJuxtaposed = quantityScript ? factor : (quantity && single);
                    // 2√x reads "2 times the square root of x"; after "sin" no "times" is added.
                    var rootAfterOperand = !quantityScript && isRoot && operand;

                    if (nowJuxtaposed || rootAfterOperand)
                    {
                        Times();
                    }
                }

                // Items that say nothing leave pauseAfter as it was, so a trailing blank does not
                // hide a group's pause.
                if (said.Pieces.Count > 0)
                {
                    pauseAfter = said.Pause;
                }

                words.AddRange(said.Pieces);

                if (said.Pause && continues)
                {
                    words.Add(Piece.Pause);
                }

                atStart = OpensAfter(item, atStart);

                // Blank items do not change the flags, so invisible operators between tokens do
                // not break multiplication.
                if (!IsBlank(item))
                {
                    barClosed = false;
                    juxtaposition = false;
                    factor = item.Kind == MathKind.Number || quantityScript;
                    quantity = quantityScript;
                    operand = item.Kind is (MathKind.Identifier or MathKind.Number
                                              or MathKind.Sup or MathKind.Sub
                                              or MathKind.SubSup) && !IsFunctionName(item);

                    // After a text run a fraction goes untitled, as it does after a relation.
                    atRelation = isText;
                }
            }
        }

        return new Said(words, pauseAfter);
    }

    /// Two or more dots in a row become a single ellipsis.
    private static List<MathNode> DotRuns(List<MathNode> items)
    {
        // Dots may be identifiers or operators; a dot inside a number leaf is never touched.
        static bool IsDot(MathNode n) => n.Kind is MathKind.Op or MathKind.Identifier
                                         && Trimmed(Plain(n.Value)) == ".";

        // With no dot the same list is returned without copying.
        if (!items.Any(IsDot))
        {
            return items;
        }

        var result = new List<MathNode>(items.Count);
        var j = 0;

        while (j < items.Count)
        {
            var k = j;

            while (k < items.Count && IsDot(items[k]))
            {
                k++;
            }

            // A run of two or more dots becomes one "…" operator, which SymbolWords reads as "dot
            // dot dot"; a single dot is kept as it is.
            if (k - j >= 2)
            {
                result.Add(MathNode.Mo("…"));
                j = k;
            }
            else
            {
                result.Add(items[j]);
                j++;
            }
        }

        return result;
    }

    /// The words of a single leaf, spoken flat without the structure around it.
    private static List<string> FlatWords(MathNode leaf)
    {
        switch (leaf.Kind)
        {
            case MathKind.Identifier:
                return IdentifierWords(leaf.Value!);

            case MathKind.Number:
                return NumberWords(leaf.Value!);

            case MathKind.Text:
                return TextWords(leaf.Value!);

            case MathKind.Op:
                var op = Trimmed(Plain(leaf.Value!));

                if (IsSilentOperator(op) || op == ",")
                {
                    return [];
                }

                if (MinusSigns.Contains(op))
                {
                    return ["minus"];
                }

                if (Arrows.Contains(op))
                {
                    return ["goes to"];
                }

                return
                [
                    OperatorWords.GetValueOrDefault(op)
                    ?? SymbolWords.GetValueOrDefault(op)
                    ?? BigOperators.GetValueOrDefault(op)
                    ?? PrimeWords(op)
                    ?? op,
                ];

            default:
                return [];
        }
    }

    /// <summary>
    /// Writes pieces as a sentence. Pauses set a pending comma, which is written before the next
    /// word, so [a, plus, b, Pause, squared] gives "a plus b, squared". Pauses before any word are
    /// dropped, and a pause still pending at the end adds a final ",".
    /// </summary>
    private static string Join(List<Piece> pieces)
    {
        static bool Stop(char c) => c is ',' or '.' or ';';

        var result = new StringBuilder();
        var pending = false;
        // The last piece holding non-white text; only a period there survives as a period.
        var last = pieces.FindLastIndex(p => p.Word is { } w && !AllWhite(w));

        for (var index = 0; index < pieces.Count; index++)
        {
            var piece = pieces[index];

            if (piece.IsPause)
            {
                if (result.Length > 0)
                {
                    pending = true;
                }

                continue;
            }

            var word = SplitJoin(piece.Word!);

            if (word.Length == 0)
            {
                continue;
            }

            // A period is kept only as the last word; elsewhere it is a pause.
            if (word == "." && index != last)
            {
                // A period anywhere else becomes a pause.
                if (result.Length > 0)
                {
                    pending = true;
                }

                continue;
            }

            if (word is "." or ";")
            {
                // "." and ";" attach to the previous word without a space and clear the pending
                // pause; a stop already at the end is not doubled.
                if (result.Length > 0 && !Stop(result[^1]))
                {
                    result.Append(word);
                }

                pending = false;

                continue;
            }

            if (result.Length > 0)
            {
                // A word that already ends in a comma gets no second one.
                result.Append(pending && result[^1] != ',' ? ", " : " ");
            }

            pending = false;
            result.Append(word);
        }

        if (pending && result.Length > 0 && !Stop(result[^1]))
        {
            result.Append(',');
        }

        return result.ToString();
    }

    /// <summary>
    /// Adds the gathered letters as one word and empties the builder; an empty builder adds
    /// nothing.
    /// </summary>
    private static void FlushWord(List<string> words, StringBuilder word)
    {
        if (word.Length > 0)
        {
            words.Add(word.ToString());
            word.Clear();
        }
    }

    /// A spoken word, or a pause where <see cref="Word"/> is null.
    internal readonly record struct Piece(string? Word)
    {
        public static readonly Piece Pause = new(null);

        public static Piece W(string w) => new(w);

        public bool IsPause => Word == null;
    }

    /// The pieces spoken for a node, and whether a pause should follow them before more speech.
    internal readonly record struct Said(List<Piece> Pieces, bool Pause);

    /// <summary>
    /// A record struct copied with "with" at each step, so a callee's depth or limit flag never
    /// flows back to its caller; InLimit is set only by Limit.
    /// </summary>
    internal readonly record struct Context(bool InLimit = false, int Depth = 0);
}
