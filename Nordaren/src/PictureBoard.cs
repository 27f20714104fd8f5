using System.Diagnostics;
using System.Windows;
using Nordaren.Core;

namespace Nordaren;

// Keeps, for one window, the lines that were printed: where each stood when it was taken, the words on it and the ink print along it. LookAsync says whether the lines a set of spots is on still look as they did; LookAgainAsync reads the window again and moves every line it can find to where its text is now.
internal sealed class PictureBoard
{
    // The handle the picture was taken from, kept to see whether it is still there and still somewhere that can be measured.
    public nint Window { get; }

    // where the window was when the rectangles were taken; when it moves the rectangles move by the difference, when it changes size they stay where they were
    public ScreenRect Bounds { get; private set; }
    public double Scale { get; }

    // reads of the screen and how long each check and look took
    public int Looks { get; private set; }
    public int Checks { get; private set; }
    public List<double> CheckMillis { get; } = new();
    public List<double> LookMillis { get; } = new();

    // what the last look found, out of how many lines it had
    public string LastLook { get; private set; } = "";

    private readonly List<PictureLine> _lines = new();
    private readonly HashSet<PictureLine> _known = new();
    private Dictionary<PictureLine, Placed> _placed = new();

    public PictureBoard(nint window)
    {
        Window = window;
        // A handle that is zero or has no usable rectangle leaves Bounds at its default, so the
        // first RefreshWindow on a live window sees a change against it.
        Bounds = WindowRect(window) ?? default;
        // the per-monitor dpi of the window
        var dpi = window == 0 ? 0u : GetDpiForWindow(window);
        // GetDpiForWindow measures against 96 as 100%; a window at 144 dpi gives a Scale of 1.5,
        // and a failed call that returns 0 falls back to 1.
        Scale = dpi > 0 ? dpi / 96.0 : 1;
    }

    internal IReadOnlyDictionary<PictureLine, Placed> PlacedLines => _placed;
    internal sealed record Placed(ScreenRect Rect, IReadOnlyList<OcrWord> Words, InkPrint Print);
    internal sealed record Sight(bool Match, InkPrint? Strip, ScreenRect Region);

    // Adds the lines of blocks being printed that this board has not met before; a line already known keeps the place it has.
    public void Register(IEnumerable<MarkBlock> blocks)
    {
        foreach (var run in blocks.SelectMany(b => b.Runs))
        {
            // The known set stops a line from being added twice when several runs or blocks share
            // it; a run whose handle holds no PictureLine is skipped.
            if (run.Handle?.Value is not PictureLine line || !_known.Add(line)) continue;
            _lines.Add(line);
            // A line without a print is still kept in _lines, so a later look can check it, but it
            // is not placed until then.
            if (line.Print is { } print) _placed[line] = new Placed(line.Rect, line.Words, print);
        }
    }

    public enum WindowChange { Same, Moved, Resized, Gone }

    // reads where the window is now; a window that moved without changing size carries its rectangles and prints with it, one that changed size leaves them where they were until somebody looks again
    public WindowChange RefreshWindow()
    {
        var now = IsWindow(Window) && Native.IsWindowVisible(Window) && !Native.IsIconic(Window) && !Cloaked(Window)
            ? WindowRect(Window) : null;
        if (now is not { } rect) return WindowChange.Gone;
        // Differences of up to 0.75 on the edges count as no change, so sub-pixel jitter does not
        // shift anything.
        if (MarkGeometry.Same(rect, Bounds, 0.75)) return WindowChange.Same;
        var dx = rect.MinX - Bounds.MinX;
        var dy = rect.MinY - Bounds.MinY;
        // A change of one pixel or less in width and height still counts as a move, so rounding in
        // the reported size does not drop the placements.
        var moved = Math.Abs(rect.Width - Bounds.Width) <= 1 && Math.Abs(rect.Height - Bounds.Height) <= 1;
        // The dictionary is rebuilt rather than edited; the prints stay as they are, since they
        // describe ink relative to each line's own rectangle.
        if (moved) _placed = _placed.ToDictionary(p => p.Key, p => new Placed(Moved(p.Value.Rect, dx, dy), p.Value.Words.Select(w => w with { Rect = Moved(w.Rect, dx, dy) }).ToList(), p.Value.Print));
        Bounds = rect;
        return moved ? WindowChange.Moved : WindowChange.Resized;
    }

    // The lines the spots' runs are on, distinct, in run order.
    public List<PictureLine> LinesOf(IReadOnlyList<SourceRun> runs, IReadOnlyList<WordSpot> spots)
    {
        var wanted = spots.SelectMany(s => s.Pieces.Select(p => p.Run)).ToHashSet();
        if (wanted.Count == 0)
        {
            // a spot that matched no text got no piece; the run that is the whole element still says which line is meant
            var whole = Enumerable.Range(0, runs.Count).FirstOrDefault(i => runs[i].WholeElement, -1);
            if (whole >= 0) wanted = new HashSet<int> { whole };
        }
        // Ordering the run indices keeps run order; runs whose handle is not a PictureLine drop
        // out here.
        return wanted.Order().Select(i => runs[i].Handle?.Value).OfType<PictureLine>().ToList();
    }

    // Gives the drawable rectangles of every piece of each spot; a piece that is not on screen, has an odd box or is out of view drops the whole spot and is counted among the misses. With no line to draw, the line of the whole element stands in.
    public MarkLayout Layout(IReadOnlyList<SourceRun> runs, IReadOnlyList<WordSpot> spots)
    {
        var layout = new MarkLayout { Window = Window, WindowBounds = Bounds };
        layout.Probes.Window = Window;
        foreach (var _ in spots) layout.Words.Add(new List<ScreenRect>());
        var lines = runs.Select(r => r.Handle?.Value as PictureLine).ToList();   // the line each run's characters are on
        for (var s = 0; s < spots.Count; s++)
        {
            if (spots[s].Pieces.Count == 0) continue;
            var boxes = new List<ScreenRect>();
            string? miss = null;
            foreach (var piece in spots[s].Pieces)
            {
                if (lines[piece.Run] is not PictureLine line || !_placed.TryGetValue(line, out var placed))
                { miss = "not on screen"; break; }
                // A piece's range is relative to its run, so the run's Base turns it into an
                // offset in the line's text.
                var absolute = runs[piece.Run].Base + piece.Range.Location;
                if (PictureLine.Box(new Range16(absolute, piece.Range.Length), placed.Words) is not { } box
                    || !MarkGeometry.Plausible(box, Bounds))
                { miss = "odd box"; break; }
                if (MarkGeometry.Drawable(box, new[] { Bounds }, Array.Empty<ScreenRect>(), 0.6) is not { } drawable)
                { miss = "out of view"; break; }
                boxes.Add(drawable);
            }
            // One bad piece empties the whole spot rather than leaving part of a word marked; the
            // miss is counted once per spot under its reason.
            if (miss is not null) { boxes = new List<ScreenRect>(); layout.Misses[miss] = layout.Misses.GetValueOrDefault(miss) + 1; }
            layout.Words[s] = boxes;
        }
        // Spots with no pieces were skipped in the loop above and are counted here instead.
        layout.Misses["not found in the text"] = spots.Count(s => s.Pieces.Count == 0);
        layout.Lines = MarkGeometry.Lines(layout.Words.SelectMany(w => w));
        if (layout.Lines.Count == 0)
        {
            var whole = Enumerable.Range(0, runs.Count).FirstOrDefault(i => runs[i].WholeElement, -1);
            if (whole >= 0 && lines[whole] is PictureLine full && _placed.TryGetValue(full, out var placed)
                && placed.Rect.Height >= 4 * Scale && placed.Rect.Height <= 200 * Scale
                    && MarkGeometry.Drawable(placed.Rect, new[] { Bounds }, Array.Empty<ScreenRect>(), 0.9) is { } box)
                layout.Lines = new List<ScreenRect> { box };
        }
        return layout;
    }

    // Takes the pixels around the lines the spots are on, or a strip across the middle of the window when none of them is placed, and says whether every one of those lines still shows its print; the print of the region's middle comes back with it.
    public async Task<Sight> LookAsync(IReadOnlyList<SourceRun> runs, IReadOnlyList<WordSpot> spots)
    {
        var watch = Stopwatch.StartNew();
        var wanted = LinesOf(runs, spots).Select(l => _placed.GetValueOrDefault(l)).OfType<Placed>().ToList();
        ScreenRect region;
        if (wanted.Count > 0)
        {
            var box = wanted.Skip(1).Aggregate(wanted[0].Rect, (u, p) => u.Union(p.Rect));
            // For lines 20 pixels high the margin is round(5) + 3 = 8 pixels above and below, with
            // 4 pixels at each side.
            var above = InkPrint.Round(wanted.Max(p => p.Rect.Height) * 0.25) + 3;
            region = ScreenRect.FromEdges(box.MinX - 4, box.MinY - above, box.MaxX + 4, box.MaxY + above);
        }
        else
            region = new ScreenRect(Bounds.MinX + 40 * Scale, Bounds.MidY - 40 * Scale, Bounds.Width - 80 * Scale, 80 * Scale);
        region = Integral(region).Intersect(Integral(Bounds));
        // A region this small is not captured at all and never counts as a match.
        if (region.Width < 16 || region.Height < 8) return new Sight(false, null, region);
        PixelBuffer pixels;
        try { pixels = await Task.Run(() => ScreenOcr.Capture(region)); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or System.Runtime.InteropServices.ExternalException or ArgumentException) { return new Sight(false, null, region); }
        // every line a run is on has to agree
        var match = wanted.Count > 0 && wanted.All(p => InkPrint.Make(pixels, p.Rect) is { } now && p.Print.Matches(now));
        // The middle 60% of the region's height, leaving out the margins added above and below.
        var strip = new ScreenRect(region.MinX, region.MinY + region.Height * 0.2, region.Width, region.Height * 0.6);
        Checks++;
        CheckMillis.Add(watch.Elapsed.TotalMilliseconds);
        return new Sight(match, InkPrint.Make(pixels, strip), region);
    }

    // Reads the window again: recognizes the text on screen and puts every known line it can find where it is now; a line it cannot find drops out, and the note says how it went.
    public async Task<bool> LookAgainAsync()
    {
        var watch = Stopwatch.StartNew();
        Looks++;
        // Only the part of the window on some monitor is captured; a window entirely off screen
        // keeps its old placement.
        var area = Integral(Bounds).Intersect(Screens());
        if (area.Width < 16 || area.Height < 8) return _placed.Count > 0;
        // A copy, so the work on the pool thread does not see lines that Register adds meanwhile.
        var all = _lines.ToList();
        var scale = Scale;
        (Dictionary<PictureLine, Placed> found, string note) result;
        try
        {
            result = await Task.Run(async () =>
            {
                var pixels = ScreenOcr.Capture(area);
                var recognized = await ScreenOcr.RecognizeAsync(pixels);
                return Find(all, pixels, ReadingOrderEngine.MergedLines(recognized, null), scale);
            });
        }
        catch (Exception e) { Log.Error("marks: reading the window again", e); return _placed.Count > 0; }
        // The old placements are replaced, so any line not found this time is no longer placed.
        _placed = result.found;
        LastLook = result.note;
        LookMillis.Add(watch.Elapsed.TotalMilliseconds);
        return result.found.Count > 0;
    }

    // Places the known lines on a new reading: the text match gives a first move, the prints of the widest matched lines refine it, first up and down and then across over the full range, then by a pixel each way against the larger of both distances; a line is kept where its print shows again after the move.
    internal static (Dictionary<PictureLine, Placed>, string) Find(IReadOnlyList<PictureLine> all, PixelBuffer pixels, IReadOnlyList<OcrLine> now, double scale)
    {
        // Lines with no text cannot be matched by words; hits below are indexed in the order of
        // this filtered list, not of all.
        var lines = all.Where(l => l.Text.Length > 0).ToList();
        var match = PictureMatch.Place(lines.Select(l => new PictureMatch.Line(l.Text, l.Rect)).ToList(),
            now.Select(l => new PictureMatch.Line(l.Text, l.Rect)).ToList(), 10 * scale);
        if (match is null)
        {
            var same = now.Select(l => PictureMatch.Key(l.Text)).ToHashSet().Intersect(lines.Select(l => PictureMatch.Key(l.Text))).Count();
            return (new(), $"{lines.Count} lines looked for among {now.Count}: {same} with the same words, no move they agree on");
        }
        var (hits, shiftX, shiftY) = match.Value;
        // Only the four widest found lines with a print are scored, which bounds the cost of every
        // trial shift.
        var sample = lines.Where((l, i) => hits[i].HasValue && l.Print is not null).OrderByDescending(l => l.Rect.Width).Take(4).ToList();
        if (sample.Count == 0) return (new(), $"{lines.Count} lines looked for: none of those found has a print");
        var pad = (int)Math.Ceiling(10 * scale);
        // At Scale 1 this tries the 21 shifts from -10 to 10.
        var steps = Enumerable.Range(-pad, 2 * pad + 1).Select(i => (double)i).ToList();
        var small = new double[] { -1, 0, 1 };
        double Cost(double x, double y, Func<(double, double), double> part) =>
            sample.Sum(line => InkPrint.Make(pixels, Moved(line.Rect, x, y)) is { } ink && line.Print!.Distances(ink) is { } d ? part(d) : 2);
        var dx = Math.Round(shiftX);
        var dy = Math.Round(shiftY);
        // Vertical is searched first with the vertical distance alone, then horizontal from that
        // new row; the final one-pixel steps score both distances.
        dy += BestStep(steps, s => Cost(dx, dy + s, d => d.Item2));
        dx += BestStep(steps, s => Cost(dx + s, dy, d => d.Item1));
        dy += BestStep(small, s => Cost(dx, dy + s, d => Math.Max(d.Item1, d.Item2)));
        dx += BestStep(small, s => Cost(dx + s, dy, d => Math.Max(d.Item1, d.Item2)));
        var found = new Dictionary<PictureLine, Placed>();
        // Every line is checked here, including those without text or a hit, since one shared
        // shift moves them all.
        foreach (var line in all)
            if (line.Print is { } ink && InkPrint.Make(pixels, Moved(line.Rect, dx, dy)) is { } there && ink.Matches(there))
                found[line] = new Placed(Moved(line.Rect, dx, dy), line.Words.Select(w => w with { Rect = Moved(w.Rect, dx, dy) }).ToList(), ink);
        return (found, $"{found.Count} of {all.Count} lines found, moved by ({dx:0}, {dy:0})");
    }

    private static ScreenRect Moved(ScreenRect r, double dx, double dy) => new(r.MinX + dx, r.MinY + dy, r.Width, r.Height);

    // Rounded out to whole pixels
    private static ScreenRect Integral(ScreenRect r) => ScreenRect.FromEdges(Math.Floor(r.MinX), Math.Floor(r.MinY), Math.Ceiling(r.MaxX), Math.Ceiling(r.MaxY));

    // the step with the smallest cost, the earlier among ties
    internal static double BestStep(IEnumerable<double> steps, Func<double, double> cost)
    {
        (double shift, double cost) best = (0, double.PositiveInfinity);
        foreach (var shift in steps)
        {
            var value = cost(shift);
            // Strict less-than keeps the earlier step among ties; if no cost is below infinity the
            // result is a shift of 0.
            if (value < best.cost) best = (shift, value);
        }
        return best.shift;
    }

    private static ScreenRect? WindowRect(nint window)
    {
        // A rectangle with no width counts as no window.
        if (window == 0 || !Native.GetWindowRect(window, out var rect) || rect.Right <= rect.Left) return null;
        return ScreenRect.FromEdges(rect.Left, rect.Top, rect.Right, rect.Bottom);
    }

    // the whole virtual screen, not the primary one
    private static ScreenRect Screens() => new(GetSystemMetrics(SM_XVIRTUALSCREEN), GetSystemMetrics(SM_YVIRTUALSCREEN), GetSystemMetrics(SM_CXVIRTUALSCREEN), GetSystemMetrics(SM_CYVIRTUALSCREEN));

    private const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79, DWMWA_CLOAKED = 14;

    /// <summary>
    /// When the call fails the window is taken as not cloaked.
    /// </summary>
    private static bool Cloaked(nint window) => DwmGetWindowAttribute(window, DWMWA_CLOAKED, out var value, 4) == 0 && value != 0;

    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool IsWindow(nint window);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint window);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);
}
