namespace Nordaren.Core;

/// <summary>
/// Shown text (the markup flattened to plain text) walked beside the source document's own text,
/// with spaces and invisible breaks skipped.
/// </summary>
public static class MarkLocator
{
    private readonly record struct Unit(char U, int Run, int Offset, bool GapBefore);
    private readonly record struct Hit(int Pos, bool Skipped);

    // Skip caps, in stream units. Inside a sentence a word may be found only a short way on;
    // a sentence's first word may sit much further downstream, past text the sentences lack.
    internal const int SkipInsideSentence = 96;
    internal const int SkipBeforeSentence = 800;
    internal const int LookAheadUnits = 12;      // a match must not be a fluke
    internal const int MissesBeforeGivingUp = 6; // stop hunting once this many words have failed

    /// <summary>
    /// i's sentence as an inclusive start..end range of pieces.
    /// </summary>
    public static (int start, int end) SentenceGroup(IReadOnlyList<string> pieces, int i)
    {
        if (i < 0 || i >= pieces.Count) return (i, i);
        // Walks back to the piece after the previous sentence end, so the range always holds i; an
        // index out of range comes back as (i, i).
        int start = i; while (start > 0 && !EndsSentence(pieces[start - 1])) start--;
        int end = i; while (end < pieces.Count - 1 && !EndsSentence(pieces[end])) end++;
        return (start, end);
    }

    /// <summary>True when the piece ends in sentence punctuation, closing quotes and brackets aside.</summary>
    internal static bool EndsSentence(string s)
    {
        int end = s.Length;
        while (end > 0 && (char.IsWhiteSpace(s[end - 1]) || "\"'”’)]»".Contains(s[end - 1]))) end--;
        // A piece that is only spaces and closing marks counts as ending a sentence, so it closes
        // its group.
        return end == 0 || ".!?…".Contains(s[end - 1]);
    }

    /// <summary>
    /// Uses its own list rather than char.IsWhiteSpace, so zero-width and invisible characters
    /// never split a word; only IsInvisible drops them.
    /// </summary>
    public static bool IsSpace(char u) => u is ' ' or '\t' or '\r' or '\n' or '\v' or '\f'
        or '\u0085' or '\u00A0'
        or '\u1680' or '\u2000' or '\u2001' or '\u2002' or '\u2003' or '\u2004' or '\u2005'
        or '\u2006' or '\u2007' or '\u2008' or '\u2009' or '\u200A'
        or '\u2028' or '\u2029' or '\u202F' or '\u205F' or '\u3000';

    // Characters that take no room on the page: soft hyphen, zero-width space, word joiner
    // and zero-width no-break space.
    public static bool IsInvisible(char u) => u is '\u00AD' or '\u200B' or '\u2060' or '\uFEFF';

    public static List<Range16> Words(string text)
    {
        var words = new List<Range16>();
        int start = -1;
        bool shown = false;
        for (int i = 0; i < text.Length; i++)
        {
            if (IsSpace(text[i]))
            {
                // A word made only of invisible characters is never added, so every range holds at
                // least one shown character.
                if (start >= 0 && shown) words.Add(new(start, i - start));
                start = -1; shown = false;
                continue;
            }
            if (start < 0) start = i;
            if (!IsInvisible(text[i])) shown = true;
        }
        if (start >= 0 && shown) words.Add(new(start, text.Length - start));
        return words;
    }

    internal static char[] VisibleUnits(string text, Range16 r)
    {
        var list = new List<char>(r.Length);
        for (int i = r.Location; i < r.End; i++) if (!IsInvisible(text[i])) list.Add(text[i]);
        return list.ToArray();
    }

    /// <summary>
    /// Walks <paramref name="sentences"/> beside the document. A word stays whole when its run
    /// reaches it in one piece; a word the markup splits becomes one piece per run, and a word
    /// that cannot be found gets none. Runs that are whole elements are skipped.
    /// </summary>
    public static List<List<WordSpot>> Locate(IReadOnlyList<string> sentences, IReadOnlyList<SourceRun> runs)
    {
        // The stream keeps only shown characters. Unit.Run and Unit.Offset lead back to the exact
        // character in its run, and GapBefore marks that spaces were dropped just before it.
        var stream = new List<Unit>();
        for (int r = 0; r < runs.Count; r++)
        {
            var run = runs[r];
            if (run.WholeElement) continue;
            // Each run starts with a gap, so a run boundary always ends a word piece, even where
            // no space stands between the runs.
            bool gap = true;
            for (int k = 0; k < run.Text.Length; k++)
            {
                char u = run.Text[k];
                if (IsSpace(u)) { gap = true; continue; }
                if (IsInvisible(u)) continue;    // invisible breaks are dropped
                stream.Add(new(u, r, k, gap));
                gap = false;
            }
        }

        var spots = new List<List<WordSpot>>();
        int p = 0;                               // where the last matched word ended
        int misses = 0;
        foreach (string sentence in sentences)
        {
            var words = Words(sentence);
            var units = words.Select(r => VisibleUnits(sentence, r)).ToList();
            var line = new List<WordSpot>();
            for (int w = 0; w < words.Count; w++)
            {
                (int end, List<Hit> hits)? match = null;
                // After six misses in a row the walk stops searching until a later word matches.
                // Because every later word then misses too, the rest of the text gets empty spots
                // rather than hits far downstream.
                if (misses < MissesBeforeGivingUp && units[w].Length > 0)
                {
                    match = Match(units[w], p, stream);
                    // An annotation may stand between the last match and this word.
                    int pastMarkup = SkipMarkup(p, stream);
                    if (match is null && pastMarkup != p) match = Match(units[w], pastMarkup, stream);

                    // Otherwise search ahead for the word's first letter, within the cap, and
                    // accept a hit only when the following words match on from it.
                    int cap = w == 0 ? SkipBeforeSentence : SkipInsideSentence;
                    // With p = 0 and cap 96, positions 1 to 96 are tried. Position p itself was
                    // already tried by the direct match above.
                    for (int s = p + 1, stop = Math.Min(stream.Count, p + cap + 1);
                         s < stop && match is null; s++)
                    {
                        if (stream[s].U != units[w][0]) continue;
                        var first = Match(units[w], s, stream);
                        if (first is null) continue;
                        var (firstEnd, _) = first.Value;
                        int seen = units[w].Length;
                        int next = firstEnd;
                        int k = w + 1;
                        bool rest = true;
                        // A far hit is kept only once at least 12 units, counting this word, match
                        // on from it, or the sentence runs out of words first. A short common word
                        // found far ahead is not enough.
                        while (rest && seen < LookAheadUnits && k < words.Count)
                        {
                            var m = Match(units[k], next, stream)
                                    ?? Match(units[k], SkipMarkup(next, stream), stream);
                            if (m is not null)
                            {
                                seen += units[k].Length; next = m.Value.end;
                                k++;
                            }
                            else rest = false;
                        }
                        // The first accepted candidate wins, so the nearest one that passes the
                        // check is used.
                        if (rest) match = first;
                    }
                }
                if (match is { } matched)
                {
                    (p, var hits) = matched;
                    misses = 0;
                    line.Add(new(words[w], BuildPieces(hits, stream)));
                }
                else
                {
                    misses++;
                    line.Add(new(words[w], Array.Empty<WordPiece>()));
                }
            }
            spots.Add(line);
        }
        return spots;
    }

    /// <summary>The position past a bracketed annotation starting at q.</summary>
    private static int? SkipAnnotation(int q, List<Unit> stream)
    {
        if (q >= stream.Count || stream[q].U != '[') return null;
        // An annotation is taken only when its closing bracket lies within 40 units of the opening
        // one. Otherwise a stray '[' would swallow text.
        int j = q + 1, stop = Math.Min(stream.Count, q + 41);
        while (j < stop && stream[j].U != ']') j++;
        return j < stop ? j + 1 : null;
    }

    /// <summary>Moves past every annotation at q, so one embedded between a prefix and a word
    /// counts as markup to step over.</summary>
    private static int SkipMarkup(int q, List<Unit> stream)
    {
        while (SkipAnnotation(q, stream) is { } after) q = after;
        return q;
    }

    private static (int end, List<Hit>? hits)? Match(char[] word, int p, List<Unit> stream)
    {
        int j = p;
        var hits = new List<Hit>(word.Length);
        for (int k = 0; k < word.Length; k++)
        {
            char u = word[k];
            bool skipped = false;
            while (true)
            {
                // Running off the end of the stream is a miss, never a partial match.
                if (j >= stream.Count) return null;
                if (stream[j].U == u) break;
                // The first letter must sit exactly at p. Skipping annotations or hyphens applies
                // only inside a word.
                if (k == 0) return null;
                if (SkipAnnotation(j, stream) is { } after)
                {
                    j = after; skipped = true;
                    continue;
                }
                // A hyphen before a gap is a line-end break: "harm-" + "less" matches "harmless".
                if (stream[j] is { U: '-' } cut && j + 1 < stream.Count && stream[j + 1].GapBefore)
                { j++; skipped = true; continue; }
                return null;
            }
            // Skipped is set on the unit just after the skip, and BuildPieces starts a new piece
            // there.
            hits.Add(new(j, skipped));
            j++;
        }
        return (j, hits);
    }

    /// <summary>Consecutive hits become one piece per run — a gap ends a piece, and so does a skipped unit.</summary>
    private static List<WordPiece> BuildPieces(List<Hit> hits, List<Unit> stream)
    {
        var pieces = new List<WordPiece>();
        int first = -1, last = -1;
        foreach (var h in hits)
        {
            var u = stream[h.Pos];
            // A piece grows only across neighbouring hits in the same run with no gap or skip
            // between them, so Offset..last Offset is a single span in one run.
            if (first >= 0 && !h.Skipped && !u.GapBefore && u.Run == stream[last].Run)
            { last = h.Pos; continue; }
            AddPiece(ref pieces, ref first, ref last, stream);
            first = h.Pos; last = h.Pos;
        }
        AddPiece(ref pieces, ref first, ref last, stream);
        return pieces;
    }

    private static void AddPiece(ref List<WordPiece> pieces, ref int first, ref int last, List<Unit> stream)
    {
        if (first < 0) return;
        var firstUnit = stream[first]; var lastUnit = stream[last];
        // The length runs through the last hit's offset. Invisible characters the stream dropped
        // inside that span are kept in the range.
        pieces.Add(new(firstUnit.Run, new(firstUnit.Offset, lastUnit.Offset - firstUnit.Offset + 1)));
    }

    /// <summary>
    /// The reader's items: the text cut into paragraphs, each carrying the document's own runs
    /// for it — only when at least four in five of its words were located in them. Without runs
    /// (plain text, a picture) the reader still moves, one paragraph at a time.
    /// </summary>
    public static List<MarkBlock> ParagraphBlocks(string text, IReadOnlyList<SourceRun> sources)
    {
        var paragraphs = TextSegmenter.Paragraphs(text);
        if (sources.Count == 0)
            return paragraphs.Select(p => new MarkBlock(p, Array.Empty<SourceRun>())).ToList();
        var located = Locate(paragraphs, sources);
        var blocks = new List<MarkBlock>(paragraphs.Count);
        for (int k = 0; k < paragraphs.Count; k++)
        {
            var pieces = located[k].SelectMany(s => s.Pieces).ToList();
            int hits = located[k].Count(s => s.Pieces.Count > 0);
            var runs = new List<SourceRun>();
            // 8 of 10 is the four-in-five rule, done in integers. With 5 words, 4 located gives 40
            // >= 40.
            if (pieces.Count > 0 && hits * 10 >= located[k].Count * 8)
            {
                var first = pieces[0]; var last = pieces[^1];
                for (int i = first.Run; i <= last.Run; i++)
                {
                    var run = sources[i];
                    if (run.WholeElement) continue;
                    // The first and last runs are cut to the located text. The runs between them
                    // are kept whole, and Base moves by the cut so positions stay absolute.
                    int start = i == first.Run ? first.Range.Location : 0;
                    int stop = i == last.Run ? last.Range.End : run.Text.Length;
                    // Runs that are whole elements are left out here, as they are in the stream.
                    if (start < stop) runs.Add(run with { Text = run.Text[start..stop], Base = run.Base + start });
                }
            }
            blocks.Add(new MarkBlock(paragraphs[k], runs));
        }
        return blocks;
    }
}
