using NAudio.Wave;
using Nordaren.Core;

namespace Nordaren.Tests;

public class ReadingTests
{
    // Edge gives a PDF page as one text element a line: a line that carries on the one before joins
    // its paragraph, and the pointer's line is found again in the joined text.
    [Theory]
    [InlineData(2, "tence here.")]
    [InlineData(4, "Next one.")]
    public void PdfLinesJoin(int pointed, string from)
    {
        List<string> runs = ["Reading starts on the", "second line of a sen-", "tence here.", "  ", "Next one."];
        var text = Uia.JoinPdfRuns(runs, pointed, out var start);
        Assert.Equal("Reading starts on the second line of a sentence here.\nNext one.", text);
        Assert.StartsWith(from, text[start..]);
    }

    // Only a pointer lookup that found nothing, for a reason a picture of the screen can get past,
    // is read on the screen.
    [Theory]
    [InlineData("pointer on a picture", null, SelectionOutcome.UseCursor, true)]
    [InlineData("own window", null, SelectionOutcome.UseCursor, false)]
    [InlineData("chat", "Hi there.", SelectionOutcome.UseCursor, false)]
    [InlineData("highlight", null, SelectionOutcome.RefuseUnreadable, false)]
    public void ScreenRescues(string how, string? pointerText, SelectionOutcome outcome, bool rescued) =>
        Assert.Equal(rescued, ScreenReading.MayRescue(new TextFound { How = how, PointerText = pointerText, Selection = new(outcome) }));

    // A Windows voice may speak 22,050 Hz stereo; every clip plays at the premium voices' 24 kHz
    // mono, with its word times kept.
    [Fact]
    public void ClipsPlayInOneFormat()
    {
        WordTime[] words = [new(0.25, new Range16(0, 4))];
        var half = new PcmClip(new WaveFormat(22_050, 16, 2), new byte[22_050 * 2], words);
        var played = PremiumSpeech.Convert(half, PremiumSpeech.Format);
        Assert.Equal((24_000, 1, 16), (played.Format.SampleRate, played.Format.Channels, played.Format.BitsPerSample));
        Assert.InRange(played.Data.Length, 23_500, 24_000);
        Assert.Same(words, played.Words);
        Assert.Same(played, PremiumSpeech.Convert(played, PremiumSpeech.Format));
    }

    // Three lines of stripes, each its own width, on a white 300 by 200 window; dy scrolls them.
    static PixelBuffer Page(int dy)
    {
        var bytes = new byte[300 * 200 * 4];
        Array.Fill<byte>(bytes, 255);
        for (int k = 0; k < 3; k++)
            for (int y = 20 + 40 * k + dy; y < 34 + 40 * k + dy; y++)
                for (int x = 10; x < 250; x++)
                    if (x / (3 + k) % 2 == 0) bytes[(y * 300 + x) * 4] = bytes[(y * 300 + x) * 4 + 1] = bytes[(y * 300 + x) * 4 + 2] = 0;
        return new PixelBuffer(300, 200, bytes, new ScreenRect(0, 0, 300, 200));
    }

    // The window was read again after it scrolled 30 px: each line marked over the picture is put
    // where its print now shows.
    [Fact]
    public void PictureLinesFollowAScroll()
    {
        string[] texts = ["First line of the page", "Second line of the page", "Third line of the page"];
        var before = Page(0);
        var lines = texts.Select((t, k) => new PictureLine(t, new ScreenRect(10, 20 + 40 * k, 240, 14), [])).ToList();
        foreach (var line in lines) line.Print = InkPrint.Make(before, line.Rect)!;
        var now = texts.Select((t, k) => new OcrLine(t, new ScreenRect(12, 47 + 40 * k, 240, 14), 1, [])).ToList();
        var (found, _) = PictureBoard.Find(lines, Page(30), now, 1);
        Assert.Equal(3, found.Count);
        Assert.Equal(new ScreenRect(10, 90, 240, 14), found[lines[1]].Rect);
        // Where the text is found but no print shows, as under a blank window, no line is kept.
        var blank = new PixelBuffer(300, 200, Enumerable.Repeat((byte)255, 300 * 200 * 4).ToArray(), before.Area);
        Assert.Empty(PictureBoard.Find(lines, blank, now, 1).Item1);
    }
}
