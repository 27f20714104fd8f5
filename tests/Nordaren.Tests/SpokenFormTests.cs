/*
 * Checks how TextSegmenter cuts and rewrites text for speech, and where AnchorResolver starts
 * reading.
 */
using Nordaren.Core;

// SpeechCleanup.Enabled, Pronunciations.Rules and the service address are shared state, so tests run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nordaren.Tests;

public class SpokenFormTests
{
    [Fact]
    public void ChunksLoseReferenceMarkersBeforeSentencesAreCut()
    {
        // [1] and [2][3] are removed before sentences are cut, so "ends." still closes the first
        // sentence.
        var chunks = TextSegmenter.Chunks("Einstein[1]'s theory ends.[2][3] Next one.");
        Assert.Equal(["Einstein's theory ends.", "Next one."], chunks.Select(c => c.Text));
    }

    [Theory]
    [InlineData(true, "Great 👍 news ----- today ★", "Great news today")]
    [InlineData(true, "so 𝑠𝑖𝑛 of 𝛼", "so sin of α")]
    [InlineData(true, "done✅next ℹ️ love❤️you", "done next love you")]
    [InlineData(false, "Great 👍 news", "Great 👍 news")]
    public void SpokenFormCleansSymbolsOnlyWhileEnabled(bool enabled, string text, string spoken)
    {
        // The finally block turns cleanup back on, the value the other tests expect, even if the
        // assertion fails.
        SpeechCleanup.Enabled = enabled;
        try { Assert.Equal(spoken, TextSegmenter.SpeechNormalized(text)); }
        finally { SpeechCleanup.Enabled = true; }
    }

    /// <summary>
    /// Single fractions are spoken, but dates and runs such as 24/7 or 1/2/3 stay as written.
    /// </summary>
    [Theory]
    [InlineData("It fell to −3 today", "It fell to negative 3 today")]
    [InlineData("Add 3/4 cup and ½ spoon", "Add 3 quarters cup and 1 half spoon")]
    [InlineData("Area is 5 m²", "Area is 5 m squared")]
    [InlineData("Due 1/2/2024, open 24/7", "Due 1/2/2024, open 24/7")]
    [InlineData("Since 2026/5/6, steps 1/2/3", "Since 2026/5/6, steps 1/2/3")]
    public void SpokenFormSaysNumberForms(string text, string spoken)
        => Assert.Equal(spoken, TextSegmenter.SpeechNormalized(text));

    [Fact]
    public void ReadingStartsAtTheWordUnderThePointer()
    {
        const string text = "Hello world. Second sentence here.";
        // Offset 12, the space after "world.", moves on to 13, the start of "Second". Offsets
        // inside a word go back to that word's start.
        Assert.Equal([13, 6, 0], new[] { 12, 8, 3 }.Select(at => AnchorResolver.Resolve(text, at)));
    }
}
