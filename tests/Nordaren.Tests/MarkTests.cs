using Nordaren.Core;

namespace Nordaren.Tests;

public class MarkTests
{
    private static readonly SourceHandle Handle = new(null);

    private static string Spots(List<WordSpot> line, string sentence) => string.Join(" ", line.Select(s =>
        sentence.Substring(s.Word.Location, s.Word.Length) + ":" + string.Join(",", s.Pieces.Select(p => $"{p.Run}/{p.Range.Location}+{p.Range.Length}"))));

    [Fact]
    public void LocateInRuns()
    {
        const string sentence = "A big harm\u00ADless word.";
        SourceRun[] runs = [new(Handle, "A harm-"), new(Handle, "[pic]", WholeElement: true), new(Handle, "less[1] word.")];
        var line = Assert.Single(MarkLocator.Locate([sentence], runs));
        Assert.Equal("A:0/0+1 big: harm\u00ADless:0/2+4,2/0+4 word.:2/8+5", Spots(line, sentence));
    }

    [Fact]
    public void FarWordNeedsFollowers()
    {
        SourceRun[] runs = [new(Handle, "menu to skip. Then the story goes on and on.")];
        string[] sentences = ["the end", "Then the story goes on."];
        var spots = MarkLocator.Locate(sentences, runs);
        Assert.Equal("the: end:", Spots(spots[0], sentences[0]));
        Assert.Equal("Then:0/14+4 the:0/19+3 story:0/23+5 goes:0/29+4 on.:0/41+3", Spots(spots[1], sentences[1]));
    }

    [Theory]
    [InlineData("One two three four fiv.\n\nSix seven.", "One two three four@104|")]   // four of five words found
    [InlineData("One two XX YY ZZ.", "")]
    public void ParagraphBlockRuns(string text, string runs)
    {
        var blocks = MarkLocator.ParagraphBlocks(text, [new SourceRun(Handle, "xyz One two three four five.", 100)]);
        Assert.Equal(runs, string.Join("|", blocks.Select(b => string.Join(",", b.Runs.Select(r => $"{r.Text}@{r.Base}")))));
    }

    [Theory]
    [InlineData(2, 1, 2)]
    [InlineData(1, 1, 2)]
    [InlineData(3, 3, 3)]   // a piece of closing marks ends its sentence
    [InlineData(9, 9, 9)]
    public void SentenceGroups(int i, int start, int end)
        => Assert.Equal((start, end), MarkLocator.SentenceGroup(["A b.", "C d", "e f.", " ”)", "h"], i));

    [Fact]
    public void WordTiming()
    {
        var timeline = new WordTimeline("Hi 😀 you");
        timeline.Add(["H", "i", " ", "😀"], [0, 0.1, 0.2, 0.3]);
        Assert.Equal(new double?[] { 0, 0.3, null }, Enumerable.Range(0, 3).Select(timeline.StartOfWord));
        Assert.Equal(new Range16(0, 2), timeline.WordAt(0.25));
        Assert.Equal(new Range16(3, 2), timeline.WordAt(9));
        Assert.Null(timeline.WordAt(-1));
        Assert.Equal(2, timeline.Known().Count);
    }

    [Theory]
    [InlineData("H|x", "0|1")]    // does not continue the text
    [InlineData("H", "0|1")]      // a unit without its start
    [InlineData("H", "-1")]
    [InlineData("H", "NaN")]
    [InlineData("Hi!!", "0")]     // past the end
    public void BadTimingBreaks(string units, string starts)
    {
        var timeline = new WordTimeline("Hi");
        timeline.Add(units.Split('|'), [.. starts.Split('|').Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture))]);
        timeline.Add(["H", "i"], [0, 0.1]);
        Assert.True(timeline.Broken);
        Assert.Null(timeline.StartOfWord(0));
        Assert.Empty(timeline.Known());
    }

    [Theory]
    [InlineData("1,200 apples", "one thousand two hundred apples", "0 0 0 0 1")]
    [InlineData("a b c", "x a c", "0 0 2")]
    [InlineData("a b", "a b more", "0 1 1")]
    [InlineData("", "x", "-1")]
    public void SpokenWordMapping(string text, string spoken, string map)
        => Assert.Equal(map, string.Join(" ", new SpokenWordMap(text, spoken).WordForSpoken));

    [Fact]
    public void SpokenLocations()
    {
        var map = new SpokenWordMap("1,200 apples", "one thousand two hundred apples");
        Assert.Equal(new int?[] { 0, 1, null, null }, new[] { 4, 25, 99, -1 }.Select(map.WordAtSpokenLocation));
    }

    [Fact]
    public void FollowerSteps()
    {
        var follower = new WordFollower();
        Assert.Equal(new int?[] { 0, 2, 2, 2, 3, null, null }, new int?[] { 0, 2, 1, null, 3, 1, 5 }.Select(follower.Accept));
        Assert.True(follower.WordsOff);
    }

    [Fact]
    public void GeometryRules()
    {
        ScreenRect window = new(0, 0, 1000, 800), narrow = new(10, 0, 2, 20);
        Assert.Equal([true, false, false, false], new ScreenRect[] { new(5, 5, 10, 20), new(5, 5, 0.5, 20), new(5, 5, 10, 201), new(5, 5, 1001, 20) }
            .Select(r => MarkGeometry.Plausible(r, window)));
        Assert.True(MarkGeometry.TooNarrow(narrow, 5));
        Assert.Equal(new ScreenRect(10, 0, 60, 20), MarkGeometry.Widened(narrow, 5, new(0, 0, 500, 20)));
        Assert.Null(MarkGeometry.Widened(narrow, 5, new(0, 0, 20, 20)));
        Assert.Equal([new(0, 0, 50, 22), new(0, 30, 10, 20)], MarkGeometry.Lines([new(0, 0, 10, 20), new(20, 2, 30, 20), new(0, 30, 10, 20)]));
    }

    // A 10 by 20 rect under a clip from 0,0 of that width, and a cover on its corner.
    [Theory]
    [InlineData(7, false, "0,0,7,20")]    // 70% left
    [InlineData(5, false, "")]            // half left
    [InlineData(0, false, "")]
    [InlineData(100, true, "")]
    public void Drawable(double clipWidth, bool covered, string drawn)
    {
        var visible = MarkGeometry.Drawable(new(0, 0, 10, 20), [new ScreenRect(0, 0, clipWidth, 100)], covered ? [new ScreenRect(9, 19, 5, 5)] : []);
        Assert.Equal(drawn, visible is { } v ? $"{v.X},{v.Y},{v.Width},{v.Height}" : "");
    }

    [Fact]
    public void TrackerHidesUntilQuiet()
    {
        var now = new DateTime(2024, 1, 1);
        var tracker = new MarkTracker(afterInput: TimeSpan.FromSeconds(1), now: () => now);
        ScreenRect?[] a = [new(0, 0, 10, 10), null], moved = [new(0, 5, 10, 10), null];
        tracker.Begin(a);
        Assert.Equal(MarkTracker.Step.Keep, tracker.Check([new(0.5, 0, 10, 10), null]));
        Assert.Equal(MarkTracker.Step.Hide, tracker.Check(moved));
        Assert.Equal(MarkTracker.Step.Refresh, tracker.Check(moved));
        Assert.Equal(MarkTracker.Step.Keep, tracker.Check(moved));
        Assert.Equal(MarkTracker.Step.Hide, tracker.Disturbed());
        Assert.Equal(MarkTracker.Step.Hide, tracker.Check(moved));
        Assert.Equal(MarkTracker.Step.Hide, tracker.Check(moved));   // quiet, but not yet long enough after the input
        now = now.AddSeconds(2);
        Assert.Equal(MarkTracker.Step.Refresh, tracker.Check(moved));
        Assert.Equal(MarkTracker.Step.Hide, tracker.Check([moved[0]]));
    }

    private static PictureMatch.Line L(string text, double x, double y) => new(text, new ScreenRect(x, y, 200, 20));

    [Fact]
    public void PictureLinesPlaced()
    {
        PictureMatch.Line[] old = [L("First long line", 10, 10), L("Second long line", 10, 40), L("ok", 10, 70), L("ok", 10, 100), L("Fourth long line", 10, 130), L("Gone long line", 10, 160)];
        PictureMatch.Line[] now = [L("ok", 15, 130), L("Fourth  long line", 15, 160), L("First long line", 15, 40), L("Second long line", 15, 70), L("ok", 15, 100), L("Gone long line", 300, 500)];
        var (pairs, x, y) = PictureMatch.Place(old, now)!.Value;
        Assert.Equal((5.0, 30.0), (x, y));
        Assert.Equal(new int?[] { 2, 3, 4, 0, 1, null }, pairs);
    }

    [Fact]
    public void NoOffsetWithoutAgreement()
    {
        PictureMatch.Line[] old = [L("First long line", 10, 10), L("Second long line", 10, 40), L("Third long line", 10, 70)];
        Assert.Null(PictureMatch.Place(old, [L("First long line", 10, 10), L("Second long line", 10, 140), L("Third long line", 10, 270)]));
        Assert.Null(PictureMatch.Place(old, [L("short", 10, 10)]));
    }

    // The print of a line at y, 10 high, in a white 100 by 40 RGBA picture whose rows 15 to 24 are dark where ink(x).
    private static InkPrint? Print(Func<int, bool> ink, byte dark = 0, double y = 15)
    {
        var bytes = new byte[100 * 40 * 4];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = i / 400 is >= 15 and < 25 && ink(i / 4 % 100) && i % 4 < 3 ? dark : (byte)255;
        return InkPrint.Make(new PixelBuffer(100, 40, bytes, new ScreenRect(0, 0, 100, 40)), new ScreenRect(0, y, 100, 10));
    }

    [Fact]
    public void InkPrints()
    {
        var bars = Print(x => x % 10 < 4)!;
        Assert.Equal((25, 8), (bars.Across.Count, bars.Down.Count));
        Assert.True(bars.NearlyEqual(Print(x => x % 10 < 4, 2)!) && bars.Matches(Print(x => x % 10 < 4, 2)!));
        Assert.False(bars.Matches(Print(x => x % 10 >= 6)!));
        Assert.Null(Print(x => true, y: 30));               // the pad falls off
        Assert.Null(Print(x => false)!.Distance(bars));     // no contrast to judge by
    }

    [Fact]
    public void PictureLineBox()
    {
        OcrWord[] words = [new("Hello", new(0, 0, 50, 20), 0, 5), new("world", new(60, 0, 50, 20), 6, 5)];
        Assert.Equal(new ScreenRect(0, 0, 110, 20), PictureLine.Box(new Range16(3, 5), words));
        Assert.Null(PictureLine.Box(new Range16(5, 1), words));
        Assert.Empty(new PictureLine("Hello there", default, words).Words);
    }
}
