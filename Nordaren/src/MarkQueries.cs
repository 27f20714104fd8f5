using System.Runtime.InteropServices;
using Interop.UIAutomationClient;
using Nordaren.Core;

namespace Nordaren;

/// <summary>Where the page shows each word of sentences that carry marks. A mark is a rectangle over
/// that word; the page underneath is never changed. Each word's bounds are read fresh from the page's
/// text ranges.</summary>
internal static class MarkQueries
{
    /// <summary>Per document: its paragraph blocks, where each block's sentences' words fall, and a
    /// cursor per text source so the next word is reached by walking from the last one.</summary>
    private sealed class Plan
    {
        public readonly int Generation;
        public readonly MarkSource Marks;
        public List<MarkBlock> Blocks;
        public readonly Dictionary<int, List<List<WordSpot>>> Located = new();
        public readonly Dictionary<UiaTextSource, (int At, IUIAutomationTextRange R)> Cursors = new();

        public Plan(int generation, MarkSource marks) { Generation = generation; Marks = marks; }
    }

    /// <summary>The plan survives between calls for the same document, so a later selection measures
    /// only itself.</summary>
    [ThreadStatic]
    private static Plan _plan;

    private static Plan PlanFor(int generation, MarkSource marks)
    {
        var plan = _plan;
        if (plan != null && plan.Generation == generation && ReferenceEquals(plan.Marks, marks)) return plan;
        return _plan = new Plan(generation, marks);
    }

    public static MarkLayout Layout(IUIAutomation automation, int generation, MarkSource marks,
        int block, IReadOnlyList<string> sentences, int nth) => Layout(automation, generation, marks, block, sentences, nth, nth);

    public static MarkLayout Layout(IUIAutomation automation, int generation, MarkSource marks,
        int block, IReadOnlyList<string> sentences, int first, int last)
    {
        var layout = new MarkLayout();

        var plan = PlanFor(generation, marks);
        plan.Blocks ??= MarkLocator.ParagraphBlocks(marks.Text, marks.Sources);
        if (block < 0 || block >= plan.Blocks.Count) { layout.Misses["no block"] = 1; return layout; }
        var runs = plan.Blocks[block].Runs;

        if (!plan.Located.TryGetValue(block, out var located) || located.Count != sentences.Count)
            located = plan.Located[block] = MarkLocator.Locate(sentences, runs);
        if (first < 0 || last >= located.Count || last < first) { layout.Misses["no sentence"] = 1; return layout; }

        var spots = Enumerable.Range(first, last - first + 1)
            .SelectMany(k => located[k]).ToList();
        foreach (var _ in spots)
        {
            layout.Words.Add(new List<ScreenRect>());
            layout.Whole.Add(new List<ScreenRect>());
        }

        var srcs = runs.Select(r => r.Handle?.Value as UiaTextSource).ToList();
        var needed = spots.SelectMany(s => s.Pieces.Select(p => p.Run)).ToHashSet();
        // The lowest-numbered run any word needs supplies the window and clipping element for the
        // whole layout.
        if (needed.Count == 0 || srcs[needed.Min()] is not { } firstSource)
        { layout.Misses["not found in the text"] = spots.Count; Probe(layout, null); return layout; }

        var win = firstSource.Window;
        layout.Probes.Window = win;
        layout.Probes.Element = firstSource.Clip;
        // A window that is hidden or minimised has no screen to put boxes on.
        if (!Native.IsWindowVisible(win) || Native.IsIconic(win) || WindowRect(win) is not { } wr)
        { layout.Misses["window not on screen"] = spots.Count; Probe(layout, null); return layout; }
        layout.Window = win;
        layout.WindowBounds = wr;
        var clips = new List<ScreenRect> { wr };
        if (ElementRect(firstSource.Clip) is { } cr) clips.Add(cr);
        var page = clips.Aggregate((x, y) => x.Intersect(y));
        layout.Page = page.IsEmpty ? null : page;

        // Every piece of a word must be found, answer with plausible boxes and be in view; otherwise
        // the whole word is dropped and the reason counted.
        var ranges = new List<IUIAutomationTextRange>();
        var firstRange = new IUIAutomationTextRange[spots.Count];
        for (int wi = 0; wi < spots.Count; wi++)
        {
            if (spots[wi].Pieces.Count == 0) continue;
            var seen = new List<ScreenRect>();
            var boxes = new List<ScreenRect>();
            string miss = null;
            foreach (var p in spots[wi].Pieces)
            {
                var run = runs[p.Run];
                if (srcs[p.Run] is not { } src) { miss = "no source"; break; }
                var text = run.Text.Substring(p.Range.Location, p.Range.Length);
                if (RangeFor(plan, src, run.Base + p.Range.Location, text, layout) is not { } range)
                { miss = "text changed"; break; }
                var got = Rects(range);
                if (got.Count == 0) { miss = "no answer"; break; }
                if (!got.All(r => MarkGeometry.Plausible(r, wr)))
                { miss = "odd box"; break; }
                ranges.Add(range);
                // The first piece's range stands for the word when asking whether it is covered.
                firstRange[wi] ??= range;
                foreach (var r in got)
                {
                    // The 0.6 is passed to Drawable unchanged; any one box that isn't drawable
                    // drops the word.
                    if (MarkGeometry.Drawable(r, clips, Array.Empty<ScreenRect>(), 0.6) is not { } d)
                    { miss = "out of view"; break; }
                    seen.Add(d);
                    boxes.Add(r);
                }
                if (miss != null) break;
            }
            // One failing piece empties the whole word, including boxes already kept from earlier
            // pieces, so a word is never half drawn.
            if (miss != null)
            { seen = new(); boxes = new(); layout.Misses[miss] = layout.Misses.GetValueOrDefault(miss) + 1; }
            layout.Words[wi] = seen;
            layout.Whole[wi] = boxes;
        }

        // Words are grouped into visual lines; each line is checked for being covered by something.
        var late = AnswersLate(win);
        var line = new List<int>();
        for (int wi = 0; wi < layout.Words.Count; wi++)
        {
            if (layout.Words[wi].Count == 0) continue;
            var head = layout.Words[wi][0];
            if (line.Count > 0)
            {
                var prev = layout.Words[line[^1]][0];
                // A word starts a new line when its first box overlaps the previous word's first
                // box vertically by no more than half the shorter height, e.g. heights 20 and 16
                // need over 8 pixels of overlap to share a line.
                if (prev.VerticalOverlap(head) <= 0.5 * Math.Min(prev.Height, head.Height)) Flush();
            }
            line.Add(wi);
        }
        Flush();

        // Assigned rather than added, so this overwrites any count under this reason; words with
        // pieces that failed were counted under their own reasons in the loop.
        layout.Misses["not found in the text"] =
            spots.Count(s => s.Pieces.Count == 0);  // stale answers etc. already counted above
        layout.Lines = MarkGeometry.Lines(layout.Words.SelectMany(w => w));
        if (ranges.Count > 0) layout.Probes.Places.Add(ranges[0]);
        if (ranges.Count > 1) layout.Probes.Places.Add(ranges[^1]);
        layout.Signature = Signature(layout.Probes);
        return layout;

        // A word with no range or no visible box counts as standing, so it never triggers the
        // covering check.
        bool Standing(int i) =>
            firstRange[i] is not { } r || layout.Words[i].Count == 0 || OnTop(automation, r, layout.Words[i][0], late);

        void Flush()
        {
            if (line.Count == 0) return;
            int wi = line[0], lastWord = line[^1];
            // A line whose first and last words stand needs no more questions.
            if (!Standing(wi) || lastWord != wi && !Standing(lastWord))
                foreach (int i in line.Where(k => !Standing(k)).ToList())
                {
                    layout.Words[i] = new();
                    layout.Misses["under something"] = layout.Misses.GetValueOrDefault("under something") + 1;
                }
            line.Clear();
        }
    }

    /// <summary>What the page is doing when it is asked.</summary>
    private static void Probe(MarkLayout layout, IUIAutomationTextRange place)
    {
        if (place != null) layout.Probes.Places.Add(place);
        layout.Signature = Signature(layout.Probes);
    }

    /// <summary>One word's range, starting from wherever the previous one was: adjacent words sit a couple
    /// of characters apart, so walking from there is cheaper than counting from the start of the text.
    /// The cursor is kept per text source. Where the text isn't found where expected, a bounded search
    /// onward is tried.</summary>
    private static IUIAutomationTextRange RangeFor(Plan plan, UiaTextSource src, int offset, string expected,
        MarkLayout counts)
    {
        try
        {
            // A missing cursor, or an offset before it, restarts from the start of the source's
            // text, since the walk only moves forward.
            if (!plan.Cursors.TryGetValue(src, out var c) || offset < c.At)
            {
                if (src.Range is not { } root) return null;
                c = (0, Collapsed(root, atEnd: false));
            }
            // Characters between the cursor's end and this word; zero when words touch, and the
            // start is then left in place.
            var skip = offset - c.At;
            var r = c.R.Clone();
            if (skip > 0) r.MoveEndpointByUnit(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
                TextUnit.TextUnit_Character, skip);
            // Collapsing onto the start before extending makes the range exactly expected.Length
            // characters.
            r.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, r,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
            r.MoveEndpointByUnit(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End,
                TextUnit.TextUnit_Character, expected.Length);
            // GetText is allowed 8 extra characters so a range that ran longer than expected fails
            // the comparison instead of being cut to match.
            if (r.GetText(expected.Length + 8) != expected)
            {
                // Not at the expected offset: look onward, bounded.
                var onward = c.R.Clone();
                // The search window reaches 160 characters past where the word should end, e.g.
                // skip 3 and a 5-letter word allow 168 characters.
                onward.MoveEndpointByUnit(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End,
                    TextUnit.TextUnit_Character, skip + expected.Length + 160);
                r = onward.FindText(expected, 0, 0);
                if (r is null || r.GetText(expected.Length + 8) != expected) return null;
                counts.Searched++;
            }
            else counts.Moved++;
            // The cursor records the source offset just past the word and a collapsed range there;
            // when found by search, the range may sit later than that offset.
            plan.Cursors[src] = (offset + expected.Length, Collapsed(r, atEnd: true));
            return r;
        }
        catch (Exception e) when (e is COMException or ArgumentException or InvalidOperationException or TimeoutException)
        { return null; }       // an element that is gone costs that word, not all of them
    }

    /// <summary>
    /// Only windows of this class get the repeated covering check in OnTop.
    /// </summary>
    public static bool AnswersLate(nint window) =>
        window != 0 && WebAccessibilityWake.ClassOf(window) == "Chrome_WidgetWin_1";

    private static IUIAutomationTextRange Collapsed(IUIAutomationTextRange r, bool atEnd)
    {
        var c = r.Clone();
        if (atEnd)
            c.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, r,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_End);
        else
            c.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, r,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
        return c;
    }

    /// <summary>How often a point was asked about twice because the window answers late, and how often
    /// the two answers differed.</summary>
    internal static int AskedTwice, AnsweredDifferently;

    /// <summary>Whether the word is what is drawn at its own middle, rather than something covering it.
    /// For a window that answers late, the question is asked twice, 12ms apart, and a third time when
    /// the two disagree.</summary>
    private static bool OnTop(IUIAutomation automation, IUIAutomationTextRange word, ScreenRect box, bool answersLate)
    {
        IUIAutomationElement own;
        try { own = word.GetEnclosingElement(); }
        catch (Exception e) when (e is COMException or TimeoutException or InvalidOperationException) { return true; }
        // When the word's enclosing element can't be read, the word is treated as uncovered.
        if (own is null) return true;
        bool? Ask()
        {
            try
            {
                return automation.ElementFromPoint(new tagPOINT { x = (int)Math.Round(box.MidX), y = (int)Math.Round(box.MidY) }) is { } hit
                    ? Related(automation, hit, own) : null;
            }
            catch (Exception e) when (e is COMException or TimeoutException or InvalidOperationException) { return null; }
        }
        // A question that can't be answered counts as not covered.
        if (!answersLate) return Ask() ?? true;
        var first = Ask(); Thread.Sleep(12); var second = Ask();
        Interlocked.Increment(ref AskedTwice);
        if (first == second) return second ?? true;
        Interlocked.Increment(ref AnsweredDifferently);
        // A third answer settles a disagreement; if it fails, the second answer stands, then
        // uncovered.
        Thread.Sleep(12); return Ask() ?? second ?? true;
    }

    /// <summary>Whether <c>hit</c> relates to what the word's own range says encloses it: the same
    /// element, one of its ancestors, or a descendant of it.</summary>
    private static bool Related(IUIAutomation automation, IUIAutomationElement hit, IUIAutomationElement own)
    {
        // CompareElements returns nonzero for the same element.
        if (automation.CompareElements(hit, own) != 0) return true;
        var w = automation.RawViewWalker;
        var at = hit;
        // Up to 8 parents of the hit are checked, so a hit on something inside the word's element
        // still counts.
        for (int i = 0; i < 8; i++)
        {
            if ((at = w.GetParentElement(at)) is null) break;
            if (automation.CompareElements(at, own) != 0) return true;         // the word, hit through its drawing
        }
        at = own;
        // Up to 12 parents of the word's element are checked, so a hit on a container of the word
        // also counts.
        for (int i = 0; i < 12; i++)
        {
            if ((at = w.GetParentElement(at)) is null) break;
            if (automation.CompareElements(at, hit) != 0) return true;         // something enclosing the word
        }
        return false;
    }

    /// <summary>The window's rectangle, the clipping element's rectangle, and the first box of each probed
    /// range: comparing two of these says whether the page moved between them.</summary>
    public static IReadOnlyList<ScreenRect?> Signature(MarkProbes p)
    {
        var s = new List<ScreenRect?> { WindowRect(p.Window), ElementRect(p.Element) };
        // A range with no boxes contributes null, keeping positions aligned so two signatures
        // compare item by item.
        foreach (var t in p.Places) { var rs = Rects(t); s.Add(rs.Count > 0 ? rs[0] : null); }
        return s;
    }

    /// <summary>The bounding boxes of a range, in screen pixels, read live every time, before any
    /// clipping; drawing uses <see cref="MarkGeometry.Drawable"/>.</summary>
    private static List<ScreenRect> Rects(IUIAutomationTextRange r)
    {
        try
        {
            var v = r.GetBoundingRectangles();
            var list = new List<ScreenRect>();
            if (v is not null)
                for (int i = 0; i + 3 < v.Length; i += 4)
                    list.Add(new ScreenRect(v[i], v[i + 1], v[i + 2], v[i + 3]));
            return list;
        }
        catch (Exception e) when (e is COMException or TimeoutException or InvalidOperationException)
        {
            // A range that can't answer is "no answer" to every caller, not an exception.
            return new();
        }
    }

    /// <summary>An element's bounding rectangle in screen pixels, or nothing when it has no area or
    /// can't be asked.</summary>
    private static ScreenRect? ElementRect(IUIAutomationElement e)
    {
        try
        {
            if (e is null) return null;
            var r = e.CurrentBoundingRectangle;
            // Only an element with positive width and height gives a rectangle.
            return r.right > r.left && r.bottom > r.top
                ? ScreenRect.FromEdges(r.left, r.top, r.right, r.bottom) : null;
        }
        catch (Exception ex) when (ex is COMException or TimeoutException or InvalidOperationException) { return null; }
    }

    private static ScreenRect? WindowRect(nint window) =>
        window != 0 && Native.GetWindowRect(window, out var r) && r.Right > r.Left
            ? ScreenRect.FromEdges(r.Left, r.Top, r.Right, r.Bottom) : null;
}
