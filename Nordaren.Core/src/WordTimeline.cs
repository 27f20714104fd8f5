namespace Nordaren.Core;

// When each word of a text began to be spoken, from the second the engine gave
// each unit of the text it read. Units arrive in order; a word past the last
// unit given has no start yet.
public sealed class WordTimeline
{
    private readonly double?[] _startOfUnit;
    private int _next;

    // The text this timeline keeps places in, and its words. Broken is set
    // once the timing did not match the text; a broken timeline places nothing.
    public string Text { get; }
    public IReadOnlyList<Range16> Words { get; }
    public bool Broken { get; private set; }

    public WordTimeline(string text)
    {
        Text = text;
        Words = MarkLocator.Words(text);
        // There is one slot per UTF-16 code unit of Text. A unit that spans several code units
        // gives its start to each.
        _startOfUnit = new double?[text.Length];
    }

    // The next units of the text as the engine read them, with the second
    // each began.
    public void Add(IReadOnlyList<string> characters, IReadOnlyList<double> starts)
    {
        // Each unit needs its start and has to continue the text where the
        // last one stopped.
        if (Broken || characters.Count != starts.Count) { Broken = true; return; }
        for (int k = 0; k < characters.Count; k++)
        {
            string ch = characters[k];
            double start = starts[k];
            // Each unit has to match Text ordinally at the current position, and its start has to
            // be finite and non-negative. Anything else breaks the timeline for good; units
            // already added keep their starts but are no longer reported.
            if (_next + ch.Length > Text.Length ||
                string.CompareOrdinal(Text, _next, ch, 0, ch.Length) != 0 ||
                !double.IsFinite(start) || start < 0)
            { Broken = true; return; }
            for (int j = 0; j < ch.Length; j++) _startOfUnit[_next + j] = start;
            _next += ch.Length;
        }
    }

    // Second at which a word's first letter was spoken, or null where the timing
    // holds no place for it.
    public double? StartOfWord(int i)
    {
        // The Location check guards against a word range that lies past the end of the text.
        if (Broken || i < 0 || i >= Words.Count || Words[i].Location >= _startOfUnit.Length) return null;
        return _startOfUnit[Words[i].Location];
    }

    // The word being spoken at a moment of the speech, or null before any word
    // has a place.
    public Range16? WordAt(double seconds)
    {
        if (Broken) return null;
        Range16? at = null;
        for (int w = 0; w < Words.Count; w++)
        {
            double? start = StartOfWord(w);
            // Starts are not checked to increase, so the scan stops at the first word with a later
            // or missing start. Earlier words are assumed to start in order.
            if (start is not double s || s > seconds) break;
            at = Words[w];
        }
        return at;
    }

    // Every word with a place, first to last; the list stops at the first
    // word without one.
    public List<(double Start, Range16 Word)> Known()
    {
        var known = new List<(double, Range16)>();
        if (Broken) return known;
        for (int w = 0; w < Words.Count; w++)
        {
            double? start = StartOfWord(w);
            if (start is not double s) break;
            known.Add((s, Words[w]));
        }
        return known;
    }
}
