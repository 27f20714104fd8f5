namespace Nordaren.Core;

/// <summary>
/// Where the spoken text sits inside the shown text, word by word — matched by the longest
/// common sequence of equal words, with the spoken words in between spread over the shown ones.
/// </summary>
public sealed class SpokenWordMap
{
    public IReadOnlyList<Range16> Words { get; }
    public IReadOnlyList<Range16> SpokenWords { get; }

    /// <summary>For each spoken word, the shown word it belongs to, or -1 when it matches none.</summary>
    public IReadOnlyList<int> WordForSpoken { get; }

    public SpokenWordMap(string text, string spoken)
    {
        Words = MarkLocator.Words(text);
        SpokenWords = MarkLocator.Words(spoken);
        var shown = Words.Select(r => new string(MarkLocator.VisibleUnits(text, r))).ToList();
        var said = SpokenWords.Select(r => new string(MarkLocator.VisibleUnits(spoken, r))).ToList();
        int n = shown.Count, m = said.Count;

        // lcs[i, j] is the longest common sequence of shown[i..] and said[j..]. Row n and column m
        // stay zero as the base case.
        var lcs = new int[n + 1, m + 1];
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                lcs[i, j] = string.Equals(shown[i], said[j], StringComparison.Ordinal)
                    ? lcs[i + 1, j + 1] + 1
                    : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

        var mapping = Enumerable.Repeat(-1, m).ToArray();
        var anchors = new List<(int, int)>();
        int p = 0, q = 0;
        // Following the table forward gives one longest common alignment. On ties it moves in the
        // shown text first.
        while (p < n && q < m)
        {
            if (string.Equals(shown[p], said[q], StringComparison.Ordinal))
            { anchors.Add((p, q)); p++; q++; }
            else if (lcs[p + 1, q] >= lcs[p, q + 1]) p++;
            else q++;
        }
        foreach (var (s, w) in anchors) mapping[w] = s;

        // Spoken words between two anchors are spread in order over the shown words between
        // them; with none between, they fall to the previous anchor's word, or at the start
        // to the next anchor's.
        var aheadOf = (i: -1, j: -1);
        foreach (var (s, w) in anchors.Append((n, m)))
        {
            // aheadOf starts at (-1, -1), so the first stretch counts from the start. The final
            // sentinel (n, m) covers the tail.
            int gap = s - aheadOf.i - 1;       // shown words strictly between the anchors
            int run = w - aheadOf.j - 1;       // spoken words strictly between them
            for (int k = 0; k < run; k++)
            {
                int guess;
                // Spreads evenly, for example 3 shown and 2 spoken words give offsets 0 and 1
                // (k*3/2). Min keeps the index inside the stretch.
                if (gap > 0) guess = aheadOf.i + 1 + Math.Min(gap - 1, k * gap / run);
                else if (aheadOf.i >= 0) guess = aheadOf.i;
                else if (s < n) guess = s;
                else guess = -1;
                mapping[aheadOf.j + 1 + k] = guess;
            }
            aheadOf = (s, w);
        }
        WordForSpoken = mapping;
    }

    /// <summary>The shown word containing this spoken location, or null when there is no place for it.</summary>
    public int? WordAtSpokenLocation(int location)
    {
        if (location < 0) return null;
        for (int k = 0; k < SpokenWords.Count; k++)
            if (location < SpokenWords[k].End) return WordForSpoken[k] < 0 ? null : WordForSpoken[k];
        return null;
    }
}

/// <summary>
/// Follows word notifications: a word at or after the current one is taken, one behind it is
/// ignored, and a second backward step turns word tracking off.
/// </summary>
public sealed class WordFollower
{
    private int _backward;
    public int? Current { get; private set; }
    public bool WordsOff { get; private set; }

    public int? Accept(int? word)
    {
        if (WordsOff) return null;
        // A null word keeps the current position and is not counted as a step back.
        if (word is not int next) return Current;
        if (Current is int prev && next < prev)
        {
            // Backward steps add up over the follower's whole life and are not reset by forward
            // words, so any two steps back turn tracking off for good.
            if (++_backward >= 2) { WordsOff = true; Current = null; return null; }
            return prev;
        }
        Current = next;
        return next;
    }
}

/// <summary>Pure rules for glyph-derived highlight geometry.</summary>
public static class MarkGeometry
{
    /// <summary>True when <paramref name="r"/> is usable inside the reader window.</summary>
    public static bool Plausible(ScreenRect r, ScreenRect window) =>
        r.Width >= 1 && r.Height >= 4 && r.Height <= 200
        && r.Width <= window.Width
        && double.IsFinite(r.MinX) && double.IsFinite(r.MinY);

    /// <summary>A non-empty rect that is implausibly narrow for its run's character count (a rectangle boundary,
    /// not a glyph edge).</summary>
    public static bool TooNarrow(ScreenRect r, int units) => r.Width < 0.15 * r.Height * Math.Max(1, units);

    /// <summary>The widened replacement for a rect whose composition reported an implausible width.</summary>
    public static ScreenRect? Widened(ScreenRect r, int units, ScreenRect pieceFrame)
    {
        // Allows 0.6 × height per unit but never goes past the piece's frame. If that cap still
        // leaves the rect too narrow, the result is null.
        double mx = Math.Min(pieceFrame.MaxX, r.MinX + 0.6 * r.Height * Math.Max(1, units));
        var w = new ScreenRect(r.MinX, r.MinY, mx - r.MinX, r.Height);
        return mx > r.MinX && !TooNarrow(w, units) ? w : null;
    }

    /// <summary>Union boxes into line-level rects: a box whose vertical overlap with the previous line
    /// exceeds half the smaller height joins it; results are in the order the boxes were given (reading order).</summary>
    public static List<ScreenRect> Lines(IEnumerable<ScreenRect> boxes)
    {
        var lines = new List<ScreenRect>();
        foreach (var b in boxes)
        {
            if (lines.Count > 0
                && lines[^1].VerticalOverlap(b) > 0.5 * Math.Min(lines[^1].Height, b.Height))
                lines[^1] = lines[^1].Union(b);
            else lines.Add(b);
        }
        return lines;
    }

    /// <summary>The part of <paramref name="r"/> a glyph can be drawn into: what every clipping ancestor's
    /// own clip lets through, with no rectangle of unrelated markup over it. Fully clipped, with less than
    /// <paramref name="minVisible"/> of its own area left, or covered ⇒ null (overlay omitted).</summary>
    public static ScreenRect? Drawable(ScreenRect r, IEnumerable<ScreenRect> clips,
        IEnumerable<ScreenRect> covers, double minVisible = 0.6)
    {
        var visible = r;
        // Returns as soon as any clip leaves nothing, so later clips are not applied.
        foreach (var c in clips) { visible = visible.Intersect(c); if (visible.IsEmpty) return null; }
        double area = r.Width * r.Height;
        // A zero-area rect is always dropped. This also keeps the division-free ratio check from
        // passing by default.
        if (area <= 0 || visible.Width * visible.Height < minVisible * area) return null;
        // Any overlap with a cover, however small, drops the whole rect.
        foreach (var v in covers) if (!v.Intersect(visible).IsEmpty) return null;
        return visible;
    }

    /// <summary>
    /// Two nulls count as the same, so having no rect on both sides means nothing changed.
    /// </summary>
    public static bool Same(ScreenRect? a, ScreenRect? b, double tolerance = 0.75) =>
        (a is null && b is null)
        || (a is { } x && b is { } y
        && Math.Abs(x.MinX - y.MinX) <= tolerance && Math.Abs(x.MinY - y.MinY) <= tolerance
        && Math.Abs(x.MaxX - y.MaxX) <= tolerance && Math.Abs(x.MaxY - y.MaxY) <= tolerance);
}
