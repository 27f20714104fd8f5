/*
 * Checks how raw text becomes spoken chunks. Wrapped lines rejoin into paragraphs, paragraphs
 * split into sentences, and long sentences are cut. The spoken form drops bullets, invisible marks
 * and stray punctuation, while the display text keeps them. It also checks that two-part chunking
 * concatenates to the one-pass result and that pronunciation rules touch only whole matching
 * words.
 */
using Nordaren.Core;

namespace Nordaren.Tests;

public class TextTests
{
    [Fact]
    public void ChunksByParagraph()
    {
        // The bullet stays in Text only, the single newline becomes a space, and the blank line
        // starts block 1.
        var chunks = MarkSource.Chunks("•  First one.  Second\none.\n\nThird part.");
        Assert.Equal(["•  First one.", "Second one.", "Third part."], chunks.Select(c => c.Text));
        Assert.Equal(["First one.", "Second one.", "Third part."], chunks.Select(c => c.Spoken));
        Assert.Equal([0, 0, 1], chunks.Select(c => c.Block));
    }

    /// <summary>
    /// A wrap joins with a space. "well-" and "co-" keep their hyphen while "harm-" loses it. A
    /// line ending in a period, or "Title" before a capitalized line, stays apart. After a digit,
    /// the hyphen and a space stay. U+2028 and vertical tab are treated as plain spaces.
    /// </summary>
    [Theory]
    [InlineData("A news wire\r\nhard-wraps its lines.\r\n\r\n\r\nNext", "A news wire hard-wraps its lines.|Next")]
    [InlineData("a well-\nknown co-\nfounder", "a well-known co-founder")]
    [InlineData("harm-\nless", "harmless")]
    [InlineData("It ended.\nthen more", "It ended.|then more")]
    [InlineData("2-\nx", "2- x")]
    [InlineData("Title\nBody text", "Title|Body text")]
    [InlineData(" \u00A0one\t\u2028two\u000Bthree", "one two three")]
    public void ParagraphsJoinWraps(string text, string paragraphs)
        => Assert.Equal(paragraphs, string.Join("|", TextSegmenter.Paragraphs(text)));

    /// <summary>
    /// Abbreviations, "p.m." and initials do not end sentences, and a closing quote stays with its
    /// sentence. The ideographic full stop ends a sentence with no space after it.
    /// </summary>
    [Theory]
    [InlineData("Dr. Smith left. He came.", "Dr. Smith left.|He came.")]
    [InlineData("Meet at 3 p.m. today. Bye.", "Meet at 3 p.m. today.|Bye.")]
    [InlineData("J. R. R. Tolkien wrote it. Yes!", "J. R. R. Tolkien wrote it.|Yes!")]
    [InlineData("He said \"Stop.\" Then he left.", "He said \"Stop.\"|Then he left.")]
    [InlineData("雨です。晴れ", "雨です。|晴れ")]
    public void SentenceEnds(string text, string sentences)
        => Assert.Equal(sentences, string.Join("|", TextSegmenter.Sentences(text)));

    /// <summary>
    /// No piece is longer than max. The emoji is two UTF-16 units, so "😀c" fills all 3.
    /// </summary>
    [Theory]
    [InlineData("aaaa bbbb cccc, dddd eeee", 20, "aaaa bbbb cccc,|dddd eeee")]
    [InlineData("aa, bbbb cccc dddd eeee", 20, "aa, bbbb cccc dddd|eeee")]   // a comma in the first third is not a cut
    [InlineData("abcdefghij", 4, "abcd|efgh|ij")]
    [InlineData("ab😀cd", 3, "ab|😀c|d")]                                      // a surrogate pair stays whole
    public void SplitLongCuts(string s, int max, string pieces)
        => Assert.Equal(pieces, string.Join("|", TextSegmenter.SplitLong(s, max)));

    [Theory]
    [InlineData("Once it ended, all of us went home.", "Once it ended,|all of us went home.")]
    [InlineData("It ended; then, all of us went home.", "It ended;|then, all of us went home.")]
    [InlineData("So, it ended and all of us went home.", "")]   // too near the start
    [InlineData("It ended and all of us went home, then.", "")]  // past the first 30
    [InlineData("It ended and we went home, I sat.", "")]        // the tail is too short
    [InlineData("Short, kept whole.", "")]
    public void SplitLeadingCuts(string text, string parts)
    {
        // Block 4 must survive on every piece. Only one cut is made, so the comma after "then"
        // stays in the tail.
        var split = TextSegmenter.SplitLeading(new SpeechChunk(text, text, 4), 30, 6);
        Assert.Equal(parts == "" ? text : parts, string.Join("|", split.Select(c => c.Text)));
        Assert.All(split, c => Assert.Equal(4, c.Block));
    }

    [Theory]
    [InlineData(". Then", "Then")]
    [InlineData(".5 left", ".5 left")]
    public void LeftoverPunctuation(string s, string spoken)
        => Assert.Equal(spoken, TextSegmenter.DroppingLeftoverPunctuation(s));

    /// <summary>
    /// Soft hyphen, zero-width space and byte order mark vanish, so "because" reads as one word.
    /// Whitespace runs collapse and the ends are trimmed.
    /// </summary>
    [Theory]
    [InlineData("  be\u00ADcause\u200B \t it\uFEFF ", "because it")]
    [InlineData("• . Then", "Then")]
    [InlineData("•\u00AD", "")]
    public void SpokenFormDropsMarks(string s, string spoken)
        => Assert.Equal(spoken, TextSegmenter.SpeechNormalized(s));

    [Fact]
    public void ChunksInTwoMatchChunks()
    {
        var text = string.Join("\r\n\r\n", Enumerable.Range(1, 6).Select(i => $"Paragraph {i} says\r\nsomething here. Then more."));
        // Remaining yields the later chunks only when called, and it is null when the limit
        // reaches the end of the text.
        var (first, rest) = TextSegmenter.ChunksInTwo(text, 60);
        Assert.NotNull(rest);
        Assert.Equal(TextSegmenter.Chunks(text).Select(c => c.Text), first.Concat(rest()).Select(c => c.Text));
        var (head, more) = MarkSource.ChunksInTwo(text, 60);
        Assert.Equal(MarkSource.Chunks(text), head.Concat(more!()));
        Assert.Null(TextSegmenter.ChunksInTwo(text, text.Length).Remaining);
    }

    /// <summary>
    /// With atLeast 0 the cut is 21, just after the newline that ends "line two.", rather than
    /// after the single break. With no break at or after 10, the cut is the text length, 18.
    /// </summary>
    [Theory]
    [InlineData("Line one\r\nline two.\r\n\r\nNext", 0, 21)]   // the CR before a break does not end the line above
    [InlineData("Line one\nNext line", 0, 9)]
    [InlineData("Line one\nNext line", 10, 18)]
    public void ParagraphCuts(string text, int atLeast, int cut)
        => Assert.Equal(cut, TextSegmenter.ParagraphCut(text, atLeast));

    [Fact]
    public void PictureBlockNumbers()
    {
        // Numbering starts at 2, so both sentences of the first picture block share it.
        // FromPicture joins the blocks with a newline.
        var blocks = MarkSource.PictureBlocks([new ReadingBlock("One. Two.", default, default, 0, null), new ReadingBlock("Three.", default, default, 1, null)]);
        Assert.Equal([2, 2, 3], MarkSource.Chunks(blocks, 2).Select(c => c.Block));
        Assert.Equal("One. Two.\nThree.", MarkSource.FromPicture(blocks).Text);
    }

    [Theory]
    [InlineData("Open the App Store app, apply.", "Open the shop A P P, apply.")]
    [InlineData("happy apps", "happy apps")]
    public void PronunciationsWholeWords(string text, string said)
    {
        // Matching ignores case, and the longer "app store" wins even though it is listed second.
        // " A P P " adds no doubled spaces. "apply", "happy" and "apps" stay unchanged, and the
        // blank pattern changes nothing.
        PronunciationRule[] rules = [new("app", " A P P "), new("app store", "shop"), new(" ", "x"), new("gone", "")];
        Assert.Equal(said, Pronunciations.Apply(text, rules));
    }

    /// <summary>
    /// "have read" becomes "red" and the capital stays in "Wownd". All-caps, "read-only" and
    /// sentence-initial "Read" are left alone.
    /// </summary>
    [Theory]
    [InlineData("Wound up tight", "Wownd up tight")]
    [InlineData("Tears rolled down her cheek", "Tiers rolled down her cheek")]
    [InlineData("I have read the book", "I have red the book")]
    [InlineData("traces of lead in water", "traces of led in water")]
    [InlineData("WOUND up tight", "WOUND up tight")]
    [InlineData("a read-only file", "a read-only file")]
    [InlineData("Read this", "Read this")]
    public void HeteronymRespelling(string text, string said)
        => Assert.Equal(said, Heteronyms.Apply(text));
}
