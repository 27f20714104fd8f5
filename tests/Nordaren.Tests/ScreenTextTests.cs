/*
 * Checks how ReadingOrderEngine orders recognized lines into blocks from a point, and how
 * VisualSelection reads a coloured highlight from pixels. Lines sit on an 8 by 16 px letter grid
 * and pages are painted byte by byte, so each box and pixel count can be worked out by hand.
 */
using Nordaren.Core;

namespace Nordaren.Tests;

public class ScreenTextTests
{
    // Letters 8 px wide and 16 high, one letter's width between words.
    static OcrLine Line(string text, double x, double y)
    {
        var words = new List<OcrWord>();
        // Words split on single spaces, with start jumping past each space. In "and goes on.",
        // "goes" starts at offset 4, so its box is at x 32 and 32 px wide.
        for (int start = 0, end; start < text.Length; start = end + 1)
        {
            end = text.IndexOf(' ', start) is var space and >= 0 ? space : text.Length;
            words.Add(new OcrWord(text[start..end], new ScreenRect(x + start * 8, y, (end - start) * 8, 16), start, end - start));
        }
        return new OcrLine(text, new ScreenRect(x, y, text.Length * 8, 16), 1, words);
    }

    // Column A holds two paragraphs, column B one; the recognizer hands their rows over mixed.
    static readonly List<OcrLine> Columns =
    [
        Line("Alpha one begins", 0, 0), Line("Beta starts here", 400, 0),
        Line("and goes on.", 0, 22), Line("and carries on", 400, 22), Line("to its end.", 400, 44),
        Line("Second part here", 0, 70), Line("ends the column.", 0, 92),
    ];

    static string Texts(IEnumerable<ReadingBlock> blocks) => string.Join(" | ", blocks.Select(b => b.Text));

    [Fact]
    public void TwoColumnsAreReadOneAtATime()
    {
        // (20, 30) lies inside "and goes on." (x 0–96, y 22–38), so column A is read. It comes
        // back as two blocks, split where its rows jump from y 38 to y 70. (420, 30) lies in
        // column B instead.
        var config = new ReadingOrderEngine.Config();
        Assert.Equal("Alpha one begins and goes on. | Second part here ends the column.",
            Texts(ReadingOrderEngine.Read(Columns, new ScreenPoint(20, 30), config).Blocks));
        Assert.Equal("Beta starts here and carries on to its end.",
            Texts(ReadingOrderEngine.Read(Columns, new ScreenPoint(420, 30), config).Blocks));
        Assert.False(ReadingOrderEngine.IsSingleColumn(Columns));
        Assert.True(ReadingOrderEngine.IsSingleColumn(Columns.Where(l => l.Rect.MinX == 0).ToList()));
    }

    /// <summary>
    /// Column A's widest row ends at x 128 and column B starts at x 400, so (300, 10) falls between
    /// them. y 400 is below every row.
    /// </summary>
    [Theory]
    [InlineData(300, 10, ReadingProblem.BetweenColumns)]
    [InlineData(20, 400, ReadingProblem.NoBoxAtPointer)]
    public void APointOffTheTextIsRefused(double x, double y, ReadingProblem problem) =>
        Assert.Equal(problem, Assert.Throws<ReadingException>(
            () => ReadingOrderEngine.Read(Columns, new ScreenPoint(x, y), new ReadingOrderEngine.Config())).Problem);

    [Fact]
    public void TheRestContinuesOnlyTheColumnBelow()
    {
        // The rect is column A's first paragraph. Column B's "to its end." also lies below it but
        // is left out.
        var column = new ScreenRect(0, 0, 128, 38);
        Assert.Equal("Second part here ends the column.",
            Texts(ReadingOrderEngine.ContinuationBlocks(Columns, 50, column, new ReadingOrderEngine.Config())));
    }

    // The pieces in the order the recognizer gives them.
    [Theory]
    [InlineData("Hello|world again")]
    [InlineData("Hello|again|world")]
    public void ARowSplitByTheRecognizerIsOneLineWithItsWordsKept(string pieces)
    {
        // Each piece sits at 8 px times its offset in "Hello world again", so all pieces share one
        // row whatever order they come in. (10, 5) is on "Hello".
        var lines = pieces.Split('|').Select(p => Line(p, 8 * "Hello world again".IndexOf(p), 0)).ToList();
        var result = ReadingOrderEngine.Read(lines, new ScreenPoint(10, 5), new ReadingOrderEngine.Config { KeepSources = true });
        var run = Assert.Single(Assert.Single(result.Blocks).Runs!);
        Assert.Equal("Hello world again", run.Text);
        Assert.Equal(3, ((PictureLine)run.Handle.Value!).Words.Count);
    }

    // A white page 200 by 20 with the line "one two three four" at y 2, a dark stem at the start of
    // each word, and a colour behind x 30 to paintTo.
    static PixelBuffer Page(int paintTo, byte r, byte g, byte b)
    {
        // The word boxes of Line("one two three four", 0, 2) are 0–24, 32–56, 64–104 and 112–144,
        // so each two-pixel stem marks a word's start.
        var bytes = new byte[200 * 20 * 4];
        Array.Fill<byte>(bytes, 255);
        void Paint(int x, int y, byte red, byte green, byte blue) => (bytes[(y * 200 + x) * 4], bytes[(y * 200 + x) * 4 + 1], bytes[(y * 200 + x) * 4 + 2]) = (red, green, blue);
        for (var y = 0; y < 20; y++)
            for (var x = 30; x < paintTo; x++) Paint(x, y, r, g, b);
        foreach (var stem in new[] { 0, 32, 64, 112 })
            for (var y = 2; y < 18; y++) { Paint(stem, y, 0, 0, 0); Paint(stem + 1, y, 0, 0, 0); }
        return new PixelBuffer(200, 20, bytes, new ScreenRect(0, 0, 200, 20));
    }

    [Theory]
    [InlineData(106, 255, 255, 0, "two three")]
    [InlineData(106, 153, 193, 218, "two three")]
    [InlineData(88, 255, 255, 0, "two|thr*")]
    public void AHighlightGivesItsWordsAndCutsPartWords(int paintTo, byte r, byte g, byte b, string expected)
    {
        // Painting to 106 covers "two" and "three" whole. Painting to 88 covers only x 64–88 of
        // "three", three letters, so "thr" comes back with a Region and is starred.
        var parts = VisualSelection.Highlight([Line("one two three four", 0, 2)], Page(paintTo, r, g, b), HighlightLook.Unknown)!;
        Assert.Equal(expected, string.Join("|", parts.Select(p => p.Text + (p.Region is null ? "" : "*"))));
        Assert.Equal(expected.Replace("|", " ").Replace("*", ""), VisualSelection.Join(parts));
    }

    [Fact]
    public void EdgePdfBlueIsCountedAndRemoved()
    {
        // The colour covers x 30–59 on 20 rows, 600 pixels, less the black stem at x 32–33 on rows
        // 2–17, 32 pixels: 568.
        var pixels = Page(60, 153, 193, 218);
        var without = VisualSelection.WithoutEdgePdfBlue(pixels);
        Assert.Equal(30 * 20 - 2 * 16, VisualSelection.EdgePdfBluePixels(pixels));
        Assert.Equal(0, VisualSelection.EdgePdfBluePixels(without));
        Assert.Equal(0, without.Bytes[(5 * 200 + 32) * 4]);
        Assert.Equal(255, without.Bytes[(5 * 200 + 40) * 4]);
    }

    [Theory]
    [InlineData("ple", "mple", true)]
    [InlineData("|", "mple", false)]
    [InlineData("example text", "ple", false)]
    public void AReReadMustFitTheFirstReading(string reread, string first, bool plausible) =>
        Assert.Equal(plausible, VisualSelection.Plausible(reread, first));

    /// <summary>
    /// The misread "docurnent" comes back as the document's "document", together with the
    /// document's lower-case "pages".
    /// </summary>
    [Theory]
    [InlineData("the END.", "the end.")]
    [InlineData("Pages of the docurnent as worded", "pages of the document as worded")]
    [InlineData("nothing like it", null)]
    public void SeenTextIsWordedAsTheDocumentHasIt(string seen, string? placed) =>
        Assert.Equal(placed, VisualSelection.InText("Read the end. Then, pages of the document as worded here.", seen));
}
