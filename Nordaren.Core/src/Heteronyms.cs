/*
 * Rewrites the heteronyms read, lead, tear(s), wound and wind into respellings (red, led, tare or
 * tier, wownd, wined) when nearby words settle which sense is meant, and leaves every other
 * character of the input as it was. Apply runs a case-insensitive prefilter, then wraps the whole
 * input in one Sentence, which splits it into word spans plus lowercased copies and answers
 * neighbour queries. Each candidate word, visited from last to first, goes to its own rule method.
 * The rule method checks the static word sets and returns a respelling, or null to leave the word
 * alone. The word sets and patterns are static and are only read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Nordaren.Core;

/// <summary>
/// Read / lead / tear / wind / wound are pronounced differently depending on part of speech; the TTS
/// voices guess from context and are wrong a good fraction of the time. This resolves the ambiguity
/// *before* synthesis by spelling the word differently – only when the context demands it. Otherwise
/// the voice pronounces the original correctly, so ordinary text is left byte-for-byte untouched.
/// </summary>
public static class Heteronyms
{
    /// <summary>
    /// Shared by the prefilter and the marker patterns so that matching does not depend on the
    /// current culture.
    /// </summary>
    private const RegexOptions IgnoreCase = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Takes the whole input as one Sentence and does not split it, so a marker or wind-speed term
    /// anywhere in the string affects every candidate in it. A null argument throws at the Length
    /// check.
    /// </summary>
    public static string Apply(string s)
    {
        // Returns the same instance when the string is empty or holds no candidate, so most text
        // costs one regex scan.
        if (s.Length == 0 || !Candidate.IsMatch(s)) return s;
        // Word positions come from the original string and are used to edit the builder.
        var sen = new Sentence(s);
        var sb = new StringBuilder(s);
        for (int i = sen.Count - 1; i >= 0; i--) // right to left so earlier offsets stay valid
        {
            string rep;
            switch (sen.At(i))
            {
                case "read": rep = Read(sen, i); break;
                case "lead": rep = Lead(sen, i); break;
                case "tear": case "tears": rep = Tear(sen, i); break;
                case "wound": rep = Wound(sen, i); break;
                case "wind": rep = Wind(sen, i); break;
                default: rep = null; break;
            }
            if (rep == null) continue;
            var (pos, len) = sen.Words[i];
            // The original slice, not the lowercased copy, is used for the case checks, because
            // those checks need the real capitals.
            var orig = s.Substring(pos, len);
            // A word spelled in all capitals (≥ 2 characters) is an abbreviation (WIND, TEAR) and the
            // voice reads it whole either way – leave it untouched.
            if (orig.Length > 1 && orig.All(c => !char.IsLetter(c) || char.IsUpper(c))) continue;
            // Only the first letter's case carries over. For example, "Tears rolled" becomes
            // "Tiers rolled" and "tears rolled" becomes "tiers rolled". Read never reaches this
            // branch capitalised, because Read returns null for a capitalised word.
            var cased = char.IsUpper(orig, 0)
                ? char.ToUpperInvariant(rep[0]) + rep[1..]
                : rep;
            // Replacement lengths differ from the originals, for example "wound" (5) becomes
            // "wownd" (5) but "tears" (5) becomes "tiers" (5) and "read" (4) becomes "red" (3).
            // Visiting words from last to first keeps the positions of earlier words correct.
            sb.Remove(pos, len).Insert(pos, cased);
        }
        return sb.ToString();
    }

    private static readonly HashSet<string> Perfect = new() { "have", "has", "had", "having", "haven't", "hasn't", "hadn't" };
    private static readonly HashSet<string> Be = new() { "is", "was", "were", "are", "am", "be", "been", "being", "isn't", "wasn't", "weren't", "aren't" };
    private static readonly HashSet<string> SubjectPronouns = new() { "i", "you", "we", "they", "he", "she", "it" };
    /// <summary>
    /// Contractions whose 's may mean has or is. Read treats either meaning as an auxiliary before
    /// a participle.
    /// </summary>
    private static readonly HashSet<string> HasOrIs = new()
    {
        "he's", "she's", "it's", "that's", "who's", "what's", "there's", "here's", "where's",
        "everyone's", "everybody's", "someone's", "somebody's", "nobody's"
    };
    /// <summary>
    /// Words Read skips over when looking back from read for an auxiliary or subject, so "has
    /// already read" still finds "has".
    /// </summary>
    private static readonly HashSet<string> Adverbs = new()
    {
        "already", "just", "never", "ever", "not", "also", "all", "both", "recently", "finally", "actually",
        "really", "previously", "once", "since", "still", "only", "probably", "definitely", "certainly", "mostly",
        "widely", "rarely", "seldom", "often", "frequently", "carefully", "closely", "quickly", "thoroughly",
        "fully", "barely", "hardly", "partly", "partially", "first", "even", "each", "always", "usually", "twice",
        "again", "aloud"
    };
    /// <summary>
    /// Words after which a following verb is in base form, as in "let him read" or "make her read".
    /// A subject after one of these does not mark read as past.
    /// </summary>
    private static readonly HashSet<string> BaseFormBefore = new()
    {
        "do", "does", "did", "don't", "doesn't", "didn't", "will", "won't", "would", "wouldn't", "can", "can't",
        "cannot", "could", "couldn't", "should", "shouldn't", "shall", "may", "might", "must", "mustn't", "to",
        "let", "lets", "make", "makes", "made", "help", "helps", "helped", "watch", "watched", "hear", "heard",
        "see", "saw", "letting", "making", "helping", "watching", "hearing", "seeing"
    };
    /// <summary>
    /// Wider than BaseFormBefore in that it adds contracted futures and "please". Lead uses it to
    /// keep the verb after "will" or "i'll", and ReadOnAPastDay uses it to reject a pronoun subject
    /// that follows it.
    /// </summary>
    private static readonly HashSet<string> PresentBefore = new()
    {
        "to", "will", "won't", "would", "wouldn't", "can", "can't", "cannot", "could", "couldn't", "should",
        "shouldn't", "shall", "may", "might", "must", "mustn't", "do", "does", "did", "don't", "doesn't", "didn't",
        "please", "let", "let's", "lets", "i'll", "you'll", "we'll", "they'll", "he'll", "she'll", "it'll"
    };
    /// <summary>
    /// Words that, right after lead, mark the metal, as in "lead poisoning" or "lead pipes".
    /// </summary>
    private static readonly HashSet<string> MetalAfter = new()
    {
        "poisoning", "poisoned", "poison", "pipe", "pipes", "piping", "pipework", "paint", "paints", "pencil",
        "pencils", "based", "free", "lined", "levels", "level", "exposure", "contamination", "contaminated",
        "acid", "shot", "weight", "weights", "sinker", "sinkers", "crystal", "ore", "ores", "oxide", "sheet",
        "sheets", "sheeting", "apron", "aprons", "solder", "toxicity", "mine", "mines", "mining", "smelter",
        "smelters", "smelting", "ammunition", "bullet", "bullets", "glass", "foil", "roof", "roofs", "roofing",
        "flashing", "batteries", "battery", "dust", "gasoline", "petrol", "fumes", "compounds", "compound",
        "content", "concentration", "concentrations", "service"
    };
    private static readonly HashSet<string> Metals = new()
    {
        "mercury", "arsenic", "cadmium", "copper", "zinc", "tin", "iron", "nickel", "chromium", "asbestos",
        "uranium", "silver", "gold", "aluminum", "aluminium", "steel", "pewter", "antimony", "bismuth"
    };
    private static readonly HashSet<string> MetalPlaces = new()
    {
        "water", "soil", "paint", "pipes", "dust", "blood", "gasoline", "petrol", "air", "toys", "drinking", "tap", "lipstick"
    };
    /// <summary>
    /// Amount and material words that, followed by "of lead", mark the metal, as in "traces of
    /// lead".
    /// </summary>
    private static readonly HashSet<string> AmountOf = new()
    {
        "traces", "trace", "levels", "level", "amounts", "amount", "sheets", "sheet", "pounds", "pound", "kilograms",
        "grams", "ounces", "ounce", "tons", "ton", "bar", "bars", "block", "made", "layer", "layers", "coat", "sources",
        "source", "presence", "lump", "lumps", "piece", "full", "free", "heavy"
    };
    private static readonly HashSet<string> ToxicBefore = new() { "toxic", "metallic", "molten", "tetraethyl" };
    private static readonly HashSet<string> RipAfter = new() { "down", "apart", "open", "off", "into", "through", "out", "away" };
    private static readonly HashSet<string> ObjectWords = new() { "it", "them", "this", "that", "me", "him", "her", "us", "you", "everything", "something" };
    private static readonly HashSet<string> Determiners = new() { "a", "an", "the", "your", "my", "his", "her", "their", "our", "its", "this", "that" };
    private static readonly HashSet<string> RipObjects = new()
    {
        "muscle", "ligament", "ligaments", "hamstring", "meniscus", "tendon", "cartilage", "acl", "page", "pages",
        "sheet", "ticket", "label", "hole", "strip", "piece", "seam", "envelope", "bag", "fabric", "paper", "tent",
        "sail", "lining", "canvas", "membrane", "retina", "skin", "wall", "jeans", "sleeve", "shirt", "pants", "cuff",
        "retinal", "labral", "rotator", "partial", "corneal"
    };
    /// <summary>
    /// Words after plural tears that mark crying, as in "tears rolled" or "tears of joy".
    /// </summary>
    private static readonly HashSet<string> CryingAfterTears = new()
    {
        "of", "rolled", "ran", "streamed", "streaming", "welled", "welling", "fell", "falling", "flowed", "flowing",
        "filled", "stung", "rolling", "running", "poured", "pouring", "dripped", "trickled", "came", "spilled"
    };
    private static readonly HashSet<string> CryingAfterTear = new()
    {
        "rolled", "ran", "fell", "slid", "trickled", "escaped", "streamed", "dripped", "drop", "drops", "gas", "duct",
        "ducts", "stained", "jerker", "jerkers", "welled", "formed", "rolling", "running", "sliding", "streaming", "falling"
    };
    /// <summary>
    /// Words before plural tears that mark crying. "and" is listed but is excluded where this set
    /// is used, so "sweat and tears" is handled by its own rule.
    /// </summary>
    private static readonly HashSet<string> CryingBeforeTears = new()
    {
        "his", "her", "my", "their", "your", "our", "its", "crocodile", "happy", "bitter", "salty", "silent", "hot",
        "fresh", "in", "into", "to", "shed", "sheds", "shedding", "without", "and", "back"
    };
    private static readonly HashSet<string> Wiping = new() { "wipe", "wiped", "wipes", "wiping", "dried", "dry", "dries", "drying" };
    private static readonly HashSet<string> WoundAfter = new() { "up", "down", "around", "round", "tight", "tightly", "tighter", "back" };
    private static readonly HashSet<string> WoundBefore = new() { "tightly", "tight", "loosely", "highly", "so" };
    private static readonly HashSet<string> InjuryBefore = new()
    {
        "a", "an", "the", "his", "her", "my", "your", "their", "our", "its", "this", "that", "open", "deep", "gunshot",
        "stab", "head", "chest", "flesh", "knife", "bullet", "exit", "entry", "fatal", "mortal", "old", "fresh",
        "surgical", "puncture", "infected", "leg", "arm", "shoulder", "closed", "healing", "clean"
    };
    /// <summary>
    /// Words before wind that make it the noun, so "the wind", "cold wind" and "expect wind" are
    /// left alone.
    /// </summary>
    private static readonly HashSet<string> WeatherBefore = new()
    {
        "the", "a", "an", "this", "that", "cold", "warm", "hot", "strong", "gentle", "light", "high", "north", "south",
        "east", "west", "northerly", "southerly", "easterly", "westerly", "northern", "southern", "eastern", "western",
        "gusty", "solar", "of", "in", "against", "with", "icy", "bitter", "biting", "howling", "prevailing", "onshore",
        "offshore", "trade", "tail", "head", "cross", "no", "much", "more", "less", "some", "any", "rain", "expect",
        "expecting"
    };
    private static readonly HashSet<string> Winding = new()
    {
        "clock", "clocks", "watch", "spring", "thread", "yarn", "string", "rope", "cable", "wire", "reel", "bobbin",
        "tape", "film", "hose", "window"
    };
    private static readonly HashSet<string> Modals = new() { "will", "would", "can", "could", "should", "must", "might", "may", "shall" };
    private static readonly HashSet<string> ReadThings = new()
    {
        "access", "permission", "permissions", "privilege", "privileges", "rights", "receipt", "receipts", "replica",
        "replicas", "error", "errors", "request", "requests", "operation", "operations", "speed", "speeds", "latency",
        "throughput", "lock", "locks", "head", "heads", "capability", "capabilities", "mode", "timeout", "timeouts",
        "buffer", "buffers", "cache", "scope", "scopes", "count", "counts", "rate", "rates", "capacity", "performance",
        "status", "queries", "traffic", "endpoint", "pointer", "write", "writes", "execute"
    };
    private static readonly HashSet<string> ReadPartners = new() { "write", "writes", "execute", "update", "delete", "append" };
    /// <summary>
    /// After "read only", one of these words marks read as a verb ("read only when asked"). Any
    /// other following word makes the phrase a modifier, as in "read only mode".
    /// </summary>
    private static readonly HashSet<string> ReadOnlyVerb = new()
    {
        "when", "once", "twice", "if", "after", "at", "by", "during", "from", "the", "a", "one", "two", "three", "part", "half"
    };
    private static readonly HashSet<string> OrderObjects = new() { "the", "a", "an", "your", "these", "those", "it", "them" };
    private static readonly HashSet<string> Doing = new() { "do", "does", "did", "doing" };
    private static readonly HashSet<string> CausativeBefore = new()
    {
        "to", "will", "would", "can", "could", "should", "shall", "may", "might", "must", "please", "let's", "i'll",
        "you'll", "we'll", "they'll", "he'll", "she'll", "it'll", "i'd", "you'd", "we'd", "they'd"
    };
    private static readonly HashSet<string> Wishes = new()
    {
        "sure", "insist", "insists", "insisted", "suggest", "suggests", "suggested", "recommend", "recommends",
        "recommended", "demand", "demands", "demanded", "important", "essential", "vital", "require", "requires",
        "required", "request", "requested", "ask", "asks", "asked"
    };
    private static readonly HashSet<string> PastSubjects = new() { "i", "you", "we", "they", "who" };
    private static readonly HashSet<string> Habit = new() { "always", "usually", "still", "often" };
    private static readonly HashSet<string> Conditional = new() { "if", "when", "whenever", "unless", "until", "while", "before" };
    private static readonly HashSet<string> Possessives = new() { "the", "my", "your", "his", "her", "our", "their" };
    /// <summary>
    /// Lowercase words that can stand right before read without being its subject. ReadOnAPastDay
    /// rejects them as the subject.
    /// </summary>
    private static readonly HashSet<string> NotNames = new()
    {
        "go", "come", "now", "then", "and", "or", "so", "next", "kindly", "try", "help", "to", "please", "don't",
        "let's", "carefully", "time", "good", "must"
    };
    /// <summary>
    /// If one of these words falls between read and a later past marker, the marker is taken to
    /// belong to another clause, so it does not make read past.
    /// </summary>
    private static readonly HashSet<string> OtherClause = new()
    {
        "i", "you", "we", "they", "he", "she", "did", "does", "do", "than", "which", "who", "what", "when", "if", "was",
        "were", "had", "sent", "gave", "wrote", "written", "bought", "posted", "published", "from", "every"
    };
    /// <summary>
    /// Words before lead that make it a role, as in "sales lead" or "team lead", or a verb after a
    /// pronoun ("we lead").
    /// </summary>
    private static readonly HashSet<string> LeadPeople = new()
    {
        "sales", "team", "tech", "technical", "project", "product", "design", "engineering", "marketing", "squad",
        "shift", "qualified", "warm", "inbound", "outbound", "editorial", "creative", "program", "group", "department",
        "i", "you", "we", "they", "who"
    };
    private static readonly HashSet<string> Exposure = new()
    {
        "exposure", "exposures", "exposed", "due", "linked", "link", "links", "related", "sensitive", "attributed",
        "tied", "similar", "compared", "resistant", "alternative", "alternatives", "added", "next", "close"
    };
    private static readonly HashSet<string> Taking = new()
    {
        "take", "takes", "took", "taken", "taking", "hold", "holds", "held", "holding", "share", "shares", "shared",
        "sharing", "lose", "loses", "lost", "losing", "regain", "regained", "extend", "extended", "grab", "grabbed",
        "seize", "seized", "gain", "gained", "build", "built"
    };
    private static readonly HashSet<string> Jobs = new()
    {
        "designer", "designers", "engineer", "engineers", "developer", "developers", "strategist", "strategists", "writer",
        "writers", "editor", "editors", "manager", "managers", "architect", "analyst", "specialist", "producer",
        "creator", "researcher", "scientist", "technician", "artist", "instructor", "officer", "consultant",
        "coordinator", "team", "teams"
    };
    private static readonly HashSet<string> ServiceLines = new() { "line", "lines", "pipe", "pipes", "connection", "connections" };
    private static readonly HashSet<string> NotPlaces = new() { "polo", "sports", "sport", "safety", "combat", "travel" };
    private static readonly HashSet<string> Faces = new() { "cheek", "cheeks", "face", "faces", "chin", "neck", "nose" };
    private static readonly HashSet<string> Directions = new() { "north", "south", "east", "west", "here", "there", "high" };
    private static readonly HashSet<string> Weather = new() { "rain", "snow", "hail", "sleet", "storms", "waves", "ice", "fog", "sun" };

    /// <summary>
    /// A word is a run of letters, optionally joined by straight or curly apostrophes. Digits,
    /// hyphens and underscores split words, so "well-read" is two words.
    /// </summary>
    private static readonly Regex Word = new(@"\p{L}+(?:['’]\p{L}+)*", RegexOptions.CultureInvariant);
    /// <summary>
    /// Only a quick prefilter. Apply then decides per word from the lowercased word list.
    /// </summary>
    private static readonly Regex Candidate = new(@"\b(read|lead|tears?|wound|wind)\b", IgnoreCase);
    /// <summary>
    /// Phrases that place a clause in the past: "yesterday", "last" plus a period or weekday, and
    /// "ago".
    /// </summary>
    private static readonly Regex PastMarker = new(
        @"\b(yesterday|last (night|week|weekend|month|year|summer|winter|spring|autumn|fall|time|monday|tuesday|wednesday|thursday|friday|saturday|sunday)|ago)\b", IgnoreCase);
    /// <summary>
    /// Any match anywhere in the input stops ReadOnAPastDay from choosing red. The trailing
    /// alternative catches contracted futures such as "she'll".
    /// </summary>
    private static readonly Regex FutureMarker = new(@"\b(will|won't|going to|gonna|tomorrow|next (week|month|year|time)|tonight)\b|'ll\b", IgnoreCase);
    /// <summary>
    /// Units and gust words. When any of these appears in the input, "wind up" or "wind down" is
    /// read as weather and left alone.
    /// </summary>
    private static readonly Regex WindSpeed = new(@"\b(mph|kph|knots|gusts|gusting|miles per hour|kilometers per hour|kilometres per hour)\b", IgnoreCase);
    /// <summary>
    /// Punctuation that separates a later past marker from read. A marker behind one of these does
    /// not count as "after".
    /// </summary>
    private static readonly char[] ClauseMarks =
    {
        ',', ';', ':', '!', '?', '(', ')',
        '—', '–', '.', '"', '“', '”'
    };

    /// <summary>
    /// An index of the words in the text, with helpers that look at neighbouring words only when
    /// nothing but spaces or a hyphen lies between them.
    /// </summary>
    private sealed class Sentence
    {
        public readonly string Text;
        /// <summary>
        /// Start offset and length of each word in Text, in order. This list is parallel to _lower.
        /// </summary>
        public readonly List<(int Pos, int Len)> Words;
        /// <summary>
        /// Lowercased words with the curly apostrophe turned into a straight one, so "haven’t"
        /// matches the set entry "haven't".
        /// </summary>
        private readonly List<string> _lower;

        public Sentence(string text)
        {
            Text = text;
            var matches = Word.Matches(text);
            Words = matches.Select(m => (m.Index, m.Length)).ToList();
            _lower = matches.Select(m => m.Value.Replace('’', '\'').ToLowerInvariant()).ToList();
        }

        public int Count => Words.Count;
        /// <summary>
        /// Out-of-range indexes give an empty string, which matches no entry in the word sets, so
        /// callers can probe i - 2 or i + 1 without bounds checks.
        /// </summary>
        public string At(int i) => i < 0 || i >= Count ? "" : _lower[i];

        /// <summary>The word at an offset, only if reachable through space / hyphens alone.</summary>
        public string Near(int i, int offset)
        {
            // The offset is signed, for example -2 for two words back. Every gap between i and the
            // target must join, so "had, read" gives nothing for offset -1.
            var j = i + offset;
            if (i < 0 || i >= Count || j < 0 || j >= Count) return "";
            var from = Math.Min(i, j);
            var to = Math.Max(i, j);
            // Checks every gap from the lower index to the higher, so a comma anywhere in between
            // cuts the link.
            for (int k = from; k < to; k++)
                if (!Joins(Between(k))) return "";
            return _lower[j];
        }

        /// <summary>
        /// Returns the raw text between word k and word k + 1, or an empty string when k is the
        /// last word or out of range.
        /// </summary>
        public string Between(int k) =>
            (k < 0 || k + 1 >= Count) ? "" : Text.Substring(Words[k].Pos + Words[k].Len, Words[k + 1].Pos - (Words[k].Pos + Words[k].Len));

        /// <summary>
        /// A gap joins two words when it is only whitespace, or a single leading hyphen followed by
        /// whitespace or by nothing. So "well-read" and "lead - free" do not join, but "well-read"
        /// does.
        /// </summary>
        private static bool Joins(string gap)
        {
            // Only one leading hyphen is removed, so a double hyphen does not join.
            if (gap.StartsWith('-')) gap = gap[1..];
            return gap.All(char.IsWhiteSpace);
        }

        /// <summary>Words k and k + 1 are separated only by a comma or a slash.</summary>
        public bool Lists(int k)
        {
            // Only tabs and space-separator characters are trimmed, not line breaks. So ", "
            // counts as a list mark, but a comma followed by a newline does not.
            var mark = TrimSpaces(Between(k));
            return mark == "," || mark == "/";
        }

        /// <summary>
        /// Callers must pass a valid index, because Words[i] is not bounds-checked here. At the end
        /// of the text this returns an empty string.
        /// </summary>
        public string CharacterAfter(int i)
        {
            var end = Words[i].Pos + Words[i].Len;
            return end < Text.Length ? Text[end].ToString() : "";
        }

        public bool HyphenAfter(int i) => CharacterAfter(i) == "-";
        /// <summary>
        /// Looks only at the character right before the word, so "well-read" counts but "well
        /// -read" does not.
        /// </summary>
        public bool HyphenBefore(int i) => Words[i].Pos > 0 && Text[Words[i].Pos - 1] == '-';
        /// <summary>
        /// Safe to call with any index, because out-of-range indexes give false.
        /// </summary>
        public bool Capitalised(int i) => i >= 0 && i < Count && char.IsUpper(Text, Words[i].Pos);
        /// <summary>
        /// Runs against the whole input, not against a clause around the word.
        /// </summary>
        public bool Matches(Regex re) => re.IsMatch(Text);

        private static string TrimSpaces(string s)
        {
            int start = 0, end = s.Length;
            while (start < end && IsSpace(s[start])) start++;
            while (end > start && IsSpace(s[end - 1])) end--;
            return s[start..end];
        }

        /// <summary>
        /// Line breaks are neither tabs nor space separators, so they are not trimmed.
        /// </summary>
        private static bool IsSpace(char c) => c == '\t' || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.SpaceSeparator;
    }

    /// <summary>
    /// Returns "red" only when past-tense or participle evidence is found. Otherwise it returns
    /// null and the word stays as it is.
    /// </summary>
    private static string Read(Sentence s, int i)
    {
        // A following hyphen marks a compound such as "read-only", which is left alone.
        if (s.HyphenAfter(i)) return null;
        // After a hyphen, only "well-read" is changed. Any other hyphenated form is left alone.
        if (s.HyphenBefore(i))
            return s.At(i - 1) == "well" ? "red" : null;
        // Any read that starts with a capital is left alone, including "Read" at the start of the
        // text.
        if (s.Capitalised(i)) return null;
        // Uses of read as a modifier or noun, such as "read access" or "read/write", are left
        // alone before any tense checks run.
        if (ReadIsAThing(s, i)) return null;
        // Looks back at most four words, and stops at the first word that is neither an adverb nor
        // an adjacent subject pronoun.
        for (int j = i - 1; j >= 0 && j >= i - 4; j--)
        {
            var word = s.Near(i, j - i);
            var prev = s.Near(i, j - i - 1);
            // "'ve" contractions such as "we've" and "they've" count as perfect auxiliaries.
            bool have = Perfect.Contains(word) || word.EndsWith("'ve", StringComparison.Ordinal);
            if (have || Be.Contains(word) || HasOrIs.Contains(word))
            {
                // "had read aloud" is left alone.
                if (Perfect.Contains(word) && s.Near(i, 1) == "aloud") return null;
                // A be-form or has/is contraction after a form of "do" ("does it's", "did he's")
                // is left alone. Perfect forms are exempt from this check.
                if (!have && Doing.Contains(prev)) return null;
                // "is read the manual" or "is read it" shows read followed by its object after
                // "is", so the word is left alone.
                if ((word == "is" || word == "isn't") && OrderObjects.Contains(s.Near(i, 1))) return null;
                if (j == i - 2 && SubjectPronouns.Contains(s.Near(i, -1)) && Perfect.Contains(word) && CausativeBefore.Contains(prev)) return null;
                return "red";
            }
            // Reached for a word that is neither an auxiliary nor an adverb. Such a word ends the
            // search unless it is the subject pronoun right before read.
            if (!Adverbs.Contains(word))
            {
                if (j != i - 1 || !SubjectPronouns.Contains(word)) break;
                // He, she or it directly before a bare read cannot be present tense, which would
                // be "reads", so the past is chosen unless something before the subject makes it
                // base form.
                if (IsThirdPerson(word))
                {
                    // "had it read" is causative, so it is left alone.
                    if (word == "it" && Perfect.Contains(prev)) return null;
                    if (IsPastSubject(s, i, j)) return "red";
                }
            }
        }
        // Walks back over adverbs to find the subject. For example, "she already read" lands on
        // "she" two words back; the loop above stopped there because the subject was not adjacent.
        int skip = i - 1;
        while (skip >= 0 && Adverbs.Contains(s.Near(i, skip - i))) skip--;
        // Requires at least one adverb to have been skipped, because an adjacent he, she or it was
        // already handled inside the loop.
        if (skip >= 0 && skip < i - 1 && IsThirdPerson(s.Near(i, skip - i)) && IsPastSubject(s, i, skip))
            return "red";
        // skip is either a real word index or -1 when adverbs ran to the start. -1 makes
        // ReadOnAPastDay return false at once.
        return (ReadOnAPastDay(s, i, skip < 0 ? -1 : skip) ? "red" : null);
    }

    /// <summary>
    /// Returns true when read acts as a modifier or noun, as in "read+write", "read access", "read
    /// only mode" or "read and write".
    /// </summary>
    private static bool ReadIsAThing(Sentence s, int i)
    {
        var after = s.CharacterAfter(i);
        // These characters are checked right after the word, before any spacing.
        if (after == "+" || after == "&" || after == "(") return true;
        // With a slash, "read/written" and "read/xxxed" are verb pairs. Any other word after the
        // slash makes a modifier, as in "read/write".
        if (after == "/") return s.At(i + 1) != "written" && !s.At(i + 1).EndsWith("ed", StringComparison.Ordinal);
        var next = s.Near(i, 1);
        // Uses the next joined word, so "read, access" does not match here.
        if (ReadThings.Contains(next)) return true;
        // "read only" followed by one of the ReadOnlyVerb words keeps the verb sense. Any other
        // third word, or none, makes a modifier.
        if (next == "only") return !ReadOnlyVerb.Contains(s.Near(i, 2));
        // Unlike the check above, this uses At, so a comma or slash between the words is allowed.
        if (s.Lists(i) && ReadPartners.Contains(s.At(i + 1))) return true;
        return IsAndOr(next) && ReadPartners.Contains(s.Near(i, 2));
    }

    private static bool IsThirdPerson(string t) => t == "he" || t == "she" || t == "it";

    private static bool IsAndOr(string t) => t == "and" || t == "or";

    /// <summary>
    /// Decides whether the subject at j, already found before read at i, makes read past. This
    /// fails when something right before the subject puts the verb in base form.
    /// </summary>
    private static bool IsPastSubject(Sentence s, int i, int j)
    {
        var prev = s.Near(i, j - i - 1);
        // "let him read" and "insist she read" take base form.
        if (BaseFormBefore.Contains(prev) || Wishes.Contains(prev)) return false;
        // Catches the wish with "that" in between, as in "suggested that he read".
        if (prev == "that" && Wishes.Contains(s.Near(i, j - i - 2))) return false;
        // "have it read" is causative.
        return !(s.At(j) == "it" && Perfect.Contains(prev));
    }

    /// <summary>
    /// Makes read past when the sentence's past marker belongs to this clause. j is the subject
    /// index found by Read.
    /// </summary>
    private static bool ReadOnAPastDay(Sentence s, int i, int j)
    {
        // Needs a joined subject, at least one past marker and no future marker anywhere in the
        // input.
        if (j < 0 || s.Near(i, j - i).Length == 0 || !s.Matches(PastMarker) || s.Matches(FutureMarker))
            return false;
        for (int k = j + 1; k < i; k++)
            if (Habit.Contains(s.At(k))) return false;
        var subjectAt = s.Words[j].Pos;
        var verbEnd = s.Words[i].Pos + s.Words[i].Len;
        bool outside = false, after = false;
        // Each marker is judged by where it sits. One before the subject counts only if just
        // commas and whitespace separate them; one after read counts only if no clause mark or
        // other-clause word comes between. Markers between the subject and read are ignored.
        foreach (Match m in PastMarker.Matches(s.Text))
        {
            var end = m.Index + m.Length;
            // A marker followed by an apostrophe is possessive, as in "yesterday's news", and is
            // skipped.
            if (end < s.Text.Length && (s.Text[end] == '\'' || s.Text[end] == '’')) continue;
            if (end <= subjectAt)
            {
                if (s.Text[end..subjectAt].All(c => char.IsWhiteSpace(c) || c == ',')) outside = true;
            }
            else if (m.Index >= verbEnd)
            {
                if (s.Text[verbEnd..m.Index].IndexOfAny(ClauseMarks) >= 0) continue;
                bool reported = true;
                for (int k = i + 1; k < s.Count && s.Words[k].Pos < m.Index; k++)
                    if (OtherClause.Contains(s.At(k))) reported = false;
                if (reported) after = true;
            }
        }
        // A marker that qualifies on neither side leaves read alone.
        if (!outside && !after) return false;
        var subject = s.At(j);
        var prev = s.Near(j, -1);
        if (PastSubjects.Contains(subject))
            return !BaseFormBefore.Contains(prev) && !PresentBefore.Contains(prev) && !Conditional.Contains(prev);
        // A noun or name subject must sit right before read and must not be an adverb or a
        // NotNames word.
        if (j != i - 1 || NotNames.Contains(subject) || Adverbs.Contains(subject)) return false;
        // A capitalised subject counts if it starts the joined run of words, or if the marker came
        // before it.
        if (s.Capitalised(j)) return prev.Length == 0 || outside;
        // A lowercase noun needs a determiner right before it with nothing joined before that. For
        // example, "My sister read it last week" gives red.
        return Possessives.Contains(prev) && s.Near(j, -2).Length == 0;
    }

    /// <summary>
    /// Returns "led" only when the context shows the metal. Role and verb uses are rejected first,
    /// so those checks win over metal evidence.
    /// </summary>
    private static string Lead(Sentence s, int i)
    {
        var prev = s.Near(i, -1);
        var prev2 = s.Near(i, -2);
        var next = s.Near(i, 1);
        var next2 = s.Near(i, 2);

        // Jobs is tested two words after lead, so "lead product designer" is left alone.
        if (LeadPeople.Contains(prev) || Jobs.Contains(next2)) return null;
        // After "to", lead is a verb unless the phrase is about exposure, as in "exposure to lead"
        // or "linked to lead".
        if (prev == "to")
        {
            return Exposure.Contains(prev2) ? "led" : null;
        }
        else if (PresentBefore.Contains(prev)) return null;
        // "take the lead" and "hold a lead" are left alone.
        if ((prev == "the" || prev == "a" || prev == "an") && Taking.Contains(prev2)) return null;

        // Returns early for "lead service": "lead service line(s)" gives "led", and any other
        // following word leaves lead alone.
        if (next == "service") return ServiceLines.Contains(next2) ? "led" : null;
        if (MetalAfter.Contains(next) || ToxicBefore.Contains(prev)) return "led";
        // Lists(i - 1) tests the gap between the previous word and lead, so "zinc, lead" or
        // "zinc/lead" gives "led".
        if (s.Lists(i - 1) && Metals.Contains(s.At(i - 1))) return "led";
        if (s.Lists(i) && Metals.Contains(s.At(i + 1))) return "led";
        // "zinc and lead": the metal two words back must be joined to the conjunction by spaces,
        // or set off by a list comma, as in "zinc, and lead".
        if (IsAndOr(prev) && Metals.Contains(s.At(i - 2)) && (s.Near(i - 1, -1).Length > 0 || s.Lists(i - 2))) return "led";
        // The mirror case of the rule above: "lead and zinc" or "lead, and zinc". Near(i + 1, 1)
        // reads the word after the conjunction.
        if ((IsAndOr(next) || (s.Lists(i) && IsAndOr(s.At(i + 1)))) && Metals.Contains(s.Near(i + 1, 1))) return "led";
        // "traces of lead" and "sheets of lead" give "led".
        if (prev == "of" && AmountOf.Contains(prev2)) return "led";

        // "lead in the water" skips one possessive or article, so the place word is checked at
        // offset 3 instead of 2.
        if (next == "in" || next == "from")
        {
            bool poss = next2 == "the" || next2 == "our" || next2 == "your" || next2 == "their" || next2 == "its";
            // The word after the place can cancel the match. For example, "lead in water polo"
            // stays as it is because "polo" is in NotPlaces.
            if (MetalPlaces.Contains(s.Near(i, poss ? 3 : 2)) && !NotPlaces.Contains(s.Near(i, (poss ? 3 : 2) + 1)))
                return "led";
        }
        return null;
    }

    /// <summary>
    /// Returns "tare" or "tares" for the ripping sense, "tier" or "tiers" for crying, or null.
    /// Earlier checks take priority, so rip-object phrases are judged before the crying word lists.
    /// </summary>
    private static string Tear(Sentence s, int i)
    {
        bool plural = s.At(i) == "tears";
        var tare = plural ? "tares" : "tare";
        var tier = plural ? "tiers" : "tier";
        var prev = s.Near(i, -1);
        var prev2 = s.Near(i, -2);
        var next = s.Near(i, 1);
        var next2 = s.Near(i, 2);
        // The object is the word after next, skipping one determiner: "tear in the fabric" gives
        // "fabric".
        var object_ = Determiners.Contains(next2) ? s.Near(i, 3) : next2;

        // "tear in the tent" gives "tare", and "tears in his eyes" gives "tiers".
        if (next == "in")
        {
            if (RipObjects.Contains(object_)) return tare;
            if (object_ == "eye" || object_ == "eyes") return tier;
        }
        if (next == "of" && RipObjects.Contains(object_)) return tare;
        if (next == "down" && Faces.Contains(object_)) return tier;
        // Plural crying context: "tears streamed" or "her tears". "and" before tears is left to
        // the sweat rule below.
        if (plural && (CryingAfterTears.Contains(next) ||
            (CryingBeforeTears.Contains(prev) && prev != "and"))) return tier;
        if (!plural && CryingAfterTear.Contains(next)) return tier;
        // "shed tears" and "shed a tear" give "tier".
        if (prev == "shed" || prev == "sheds" || prev == "shedding" ||
            (prev == "a" && (prev2 == "shed" || prev2 == "sheds"))) return tier;
        // "blood, sweat and tears".
        if (plural && prev == "and" && prev2 == "sweat") return tier;
        if (plural)
        {
            // "wiped her tears" hits the determiner branch, and "wiped away tears" the first
            // branch.
            if (Wiping.Contains(prev) || (prev == "away" && Wiping.Contains(prev2))) return tier;
            if (Determiners.Contains(prev) && (Wiping.Contains(prev2) || prev2 == "away")) return tier;
        }
        // A singular "tear down" gives "tier" after "single", "lone" or "one", and null after a
        // determiner. Plural "tears down" with no face word goes on to the RipAfter check.
        if (!plural && next == "down")
        {
            if (prev == "single" || prev == "lone" || prev == "one") return tier;
            if (Determiners.Contains(prev)) return null;
        }
        // "wear and tear" and "rip and tear" give "tare".
        if (prev == "and" && (prev2 == "wear" || prev2 == "rip")) return tare;
        if (RipObjects.Contains(prev)) return tare;
        if (RipAfter.Contains(next)) return tare;
        // "tear it up" or "tear them apart": an object word followed by a particle.
        if (ObjectWords.Contains(next) && (RipAfter.Contains(next2) || next2 == "up")) return tare;
        if (Determiners.Contains(next) && RipObjects.Contains(next2)) return tare;
        return null;
    }

    /// <summary>
    /// Returns "wownd" for the winding sense, as in "wound up" or "tightly wound". A determiner or
    /// injury word before wound wins over any following particle.
    /// </summary>
    private static string Wound(Sentence s, int i)
    {
        var prev = s.Near(i, -1);
        // "the wound", "a deep wound" and "gunshot wound" are left alone.
        if (InjuryBefore.Contains(prev)) return null;
        return (WoundAfter.Contains(s.Near(i, 1)) || WoundBefore.Contains(prev)) ? "wownd" : null;
    }

    /// <summary>
    /// Returns "wined" for the verb sense, as in "wind the clock", "wind it up" or "will wind
    /// through". Weather context is checked first and leaves the noun alone.
    /// </summary>
    private static string Wind(Sentence s, int i)
    {
        var prev = s.Near(i, -1);
        var next = s.Near(i, 1);
        var next2 = s.Near(i, 2);
        // "the wind", "strong wind" and "expect wind" are left alone.
        if (WeatherBefore.Contains(prev)) return null;
        // "rain and wind" and "snow or wind" are left alone.
        if (IsAndOr(prev) && Weather.Contains(s.Near(i, -2))) return null;
        // "wind up" and "wind down" become "wined" unless a direction follows ("wind up north") or
        // a speed term appears anywhere in the input ("wind up to 40 mph").
        if (next == "up" || next == "down") return (Directions.Contains(next2) || s.Matches(WindSpeed)) ? null : "wined";
        // "wind the clock" and "wind a spring" give "wined".
        if (Determiners.Contains(next) && Winding.Contains(next2)) return "wined";
        // "wind it up" and "wind them back" give "wined".
        if ((next == "it" || next == "them") &&
            (next2 == "up" || next2 == "down" || next2 == "around" || next2 == "round" || next2 == "back" || next2 == "in"))
            return "wined";
        // After a modal, a path word makes wind a verb: "the road will wind through the hills".
        if (Modals.Contains(prev) && (next == "through" || next == "along" || next == "round" ||
            next == "their" || next == "around" || next == "back" || next == "its"))
            return "wined";
        return null;
    }
}
