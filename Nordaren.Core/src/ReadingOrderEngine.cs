namespace Nordaren.Core;

/// <summary>
/// Puts OCR lines in reading order: columns left to right, blocks (paragraphs) top to bottom, read
/// from the block under the pointer to the end of its column.
/// </summary>
public static class ReadingOrderEngine
{
    /// <summary>How the blocks are made.</summary>
    public sealed class Config
    {
        /// <summary>Each block carries one run per line it came from, so its words can be marked on the picture.</summary>
        public bool KeepSources { get; init; }
    }

    /// <summary>The block at the point and the rest of its column below it.</summary>
    /// <exception cref="ReadingException">BetweenColumns when the point is in the gap between two
    /// columns, NoBoxAtPointer when no block is near it.</exception>
    public static OcrReadingResult Read(IReadOnlyList<OcrLine> lines, ScreenPoint at, Config config)
    {
        var merged = MergedLines(lines, null);
        var blocks = Blocks(merged, config);
        var anchor = blocks.FindIndex(b => b.Bounds.Contains(at));
        var precision = merged.Any(l => l.Words.Any(w => w.Rect.Contains(at))) ? AnchorPrecision.Word
            : merged.Any(l => l.Rect.Contains(at)) ? AnchorPrecision.Line : AnchorPrecision.Block;
        if (anchor < 0)
        {
            // Text on both sides at the point's height means the point is in a gutter, and which
            // column is meant can't be told.
            bool Beside(Func<ScreenRect, bool> side) => blocks.Any(b => side(b.Bounds) && b.Bounds.VerticalDistance(at) == 0);
            if (Beside(b => b.MaxX < at.X) && Beside(b => b.MinX > at.X))
                throw new ReadingException(ReadingProblem.BetweenColumns);
            // Otherwise the nearest block within two line heights is read, e.g. for a point in the
            // margin beside a paragraph or in the gap between two.
            var near = blocks.Select((b, i) => (Distance: Math.Max(b.Bounds.HorizontalDistance(at), b.Bounds.VerticalDistance(at)), Index: i))
                .DefaultIfEmpty((Distance: double.PositiveInfinity, Index: -1)).Min();
            if (near.Distance > 2 * Unit(merged))
                throw new ReadingException(ReadingProblem.NoBoxAtPointer);
            (anchor, precision) = (near.Index, AnchorPrecision.Nearest);
        }
        var column = blocks[anchor].Bounds;
        return new OcrReadingResult(InColumn(blocks.Skip(anchor), column), precision, column);
    }

    /// <summary>Whether no two blocks stand side by side, so the lines read straight down.</summary>
    public static bool IsSingleColumn(IReadOnlyList<OcrLine> lines)
    {
        var blocks = Blocks(MergedLines(lines, null), new Config());
        return !blocks.Where((a, i) => blocks.Skip(i + 1)
            .Any(b => a.Bounds.VerticalOverlap(b.Bounds) > 0 && a.Bounds.HorizontalOverlap(b.Bounds) == 0)).Any();
    }

    /// <summary>The blocks of the lines below <paramref name="top"/> that continue the column
    /// read before, in reading order.</summary>
    public static List<ReadingBlock> ContinuationBlocks(IReadOnlyList<OcrLine> lines, double top, ScreenRect column, Config config) =>
        InColumn(Blocks(MergedLines(lines.Where(l => l.Rect.MidY > top).ToList(), null), config), column);

    /// <summary>The lines whose middle lies on no interface control: a button's label is not content.</summary>
    public static List<OcrLine> RemovingInterfaceText(IReadOnlyList<OcrLine> lines, IReadOnlyList<ScreenRect> controls) =>
        lines.Where(l => !controls.Any(c => c.Contains(new ScreenPoint(l.Rect.MidX, l.Rect.MidY)))).ToList();

    /// <summary>Lines the recognizer split within one row, joined left to right with a space. Pieces
    /// are joined across a gap of at most <paramref name="widestGap"/>, or when that is null, the
    /// smaller piece's height, so that a gutter between columns keeps them apart.</summary>
    public static List<OcrLine> MergedLines(IReadOnlyList<OcrLine> lines, double? widestGap)
    {
        var merged = new List<OcrLine>();
        // Left to right, so a piece always joins the one before it in its row, whatever order the
        // recognizer gave them in.
        foreach (var line in lines.OrderBy(l => l.Rect.MinX))
        {
            // One row: the two share at least half the smaller one's height.
            var i = merged.FindIndex(m => m.Rect.VerticalOverlap(line.Rect) * 2 >= Math.Min(m.Rect.Height, line.Rect.Height)
                && Math.Max(line.Rect.MinX - m.Rect.MaxX, m.Rect.MinX - line.Rect.MaxX)
                    <= (widestGap ?? Math.Min(m.Rect.Height, line.Rect.Height)));
            if (i < 0) merged.Add(line);
            else merged[i] = Joined(merged[i], line);
        }
        return merged;
    }

    static OcrLine Joined(OcrLine left, OcrLine right) => new(left.Text + " " + right.Text, left.Rect.Union(right.Rect),
        Math.Min(left.Confidence, right.Confidence),
        [.. left.Words, .. right.Words.Select(w => w with { Start = w.Start + left.Text.Length + 1 })]);

    // From the first block in the column while blocks are in it. A block is in it when at least
    // half of the narrower of the two overlaps, so a short heading stays in and the next column's
    // first block ends it.
    static List<ReadingBlock> InColumn(IEnumerable<ReadingBlock> blocks, ScreenRect column)
    {
        bool In(ReadingBlock b) => b.Bounds.HorizontalOverlap(column) * 2 >= Math.Min(b.Bounds.Width, column.Width);
        return blocks.SkipWhile(b => !In(b)).TakeWhile(In).ToList();
    }

    // The median line height, the yardstick of every gap.
    static double Unit(List<OcrLine> lines) =>
        lines.Count == 0 ? 0 : lines.Select(l => l.Rect.Height).Order().ElementAt(lines.Count / 2);

    static List<ReadingBlock> Blocks(List<OcrLine> lines, Config config)
    {
        var unit = Unit(lines);
        var parts = new List<List<int>>();
        Cut(Enumerable.Range(0, lines.Count).ToList(), lines, unit, parts);
        return parts.SelectMany(part => Paragraphs(part, lines, unit)).Select(p => Block(p, lines, unit, config)).ToList();
    }

    // XY cut. The widest gap between columns is cut first, so a paragraph gap that two columns
    // happen to share never cuts across both; then the widest gap between paragraphs. A part with
    // neither is one block, its lines top to bottom.
    static void Cut(List<int> part, List<OcrLine> lines, double unit, List<List<int>> parts)
    {
        if ((Split(part, lines, true, unit) ?? Split(part, lines, false, 0.8 * unit)) is { } split)
        {
            Cut(split.Before, lines, unit, parts);
            Cut(split.After, lines, unit, parts);
        }
        else if (part.Count > 0) parts.Add(part.OrderBy(i => lines[i].Rect.MinY).ToList());
    }

    // The lines before and after the widest gap across x (or down y) that is at least least wide.
    static (List<int> Before, List<int> After)? Split(List<int> part, List<OcrLine> lines, bool across, double least)
    {
        double Start(int i) => across ? lines[i].Rect.MinX : lines[i].Rect.MinY;
        double End(int i) => across ? lines[i].Rect.MaxX : lines[i].Rect.MaxY;
        var sorted = part.OrderBy(Start).ToList();
        var (at, end, widest) = (-1, double.NegativeInfinity, least);
        for (var k = 0; k < sorted.Count; k++)
        {
            if (k > 0 && Start(sorted[k]) - end >= widest) (at, widest) = (k, Start(sorted[k]) - end);
            end = Math.Max(end, End(sorted[k]));
        }
        return at < 0 ? null : (sorted[..at], sorted[at..]);
    }

    // Paragraphs with no gap between them: a line that ends a sentence more than three line
    // heights short of the block's right edge ends its paragraph.
    static IEnumerable<List<int>> Paragraphs(List<int> part, List<OcrLine> lines, double unit)
    {
        var right = part.Max(i => lines[i].Rect.MaxX);
        var paragraph = new List<int>();
        foreach (var i in part)
        {
            paragraph.Add(i);
            var text = lines[i].Text.TrimEnd();
            if (text.Length > 0 && TextSegmenter.TerminalPunctuation.Contains(text[^1]) && right - lines[i].Rect.MaxX > 3 * unit)
            {
                yield return paragraph;
                paragraph = [];
            }
        }
        if (paragraph.Count > 0) yield return paragraph;
    }

    static ReadingBlock Block(List<int> paragraph, List<OcrLine> lines, double unit, Config config)
    {
        var own = paragraph.Select(i => lines[i]).ToList();
        // The lines of a block wrap into each other, so a word broken at a hyphen is mended.
        var text = own.Skip(1).Aggregate(own[0].Text, (t, l) => TextSegmenter.JoinWrappedLines(t, l.Text));
        // Lines a quarter taller than most on screen make a heading.
        var role = own.Average(l => l.Rect.Height) >= 1.25 * unit ? BlockRole.Heading : BlockRole.Paragraph;
        var runs = config.KeepSources
            ? own.Select(l => new SourceRun(new SourceHandle(new PictureLine(l.Text, l.Rect, l.Words)), l.Text, ReadingLevel.Header)).ToList()
            : null;
        return new ReadingBlock(text, role, own.Skip(1).Aggregate(own[0].Rect, (r, l) => r.Union(l.Rect)), paragraph.Min(), runs);
    }
}
