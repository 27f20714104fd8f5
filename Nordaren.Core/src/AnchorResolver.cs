using System.Text.RegularExpressions;

namespace Nordaren.Core;

/// <summary>
/// Locates the position in a text where reading should start for a pointer at a character offset.
/// </summary>
public static partial class AnchorResolver
{
    [GeneratedRegex(@"[\p{L}\p{N}\p{M}]+(?:['’\-.][\p{L}\p{N}\p{M}]+)*")]
    private static partial Regex Word();

    /// <summary>The offset to start reading from, or <see cref="string.Length"/> when no sentence applies.</summary>
    public static int Resolve(string text, int offset)
    {
        if (text.Length == 0) return 0;
        int off = Math.Clamp(offset, 0, text.Length);
        if (off < text.Length && char.IsLowSurrogate(text[off]) && off > 0) off--; // mid-scalar
        var sentences = TextSegmenter.SentenceRanges(text);
        int si = sentences.FindIndex(s => off < s.At + s.Length);
        if (si < 0) return text.Length;
        var sentence = sentences[si];
        var words = Word().Matches(text, sentence.At)
            .Cast<Match>().TakeWhile(m => m.Index < sentence.At + sentence.Length).ToList();
        if (words.Count == 0) return sentence.At; // punctuation-only: start of the sentence
        var last = words[^1];
        if (off >= last.Index + last.Length && off < text.Length && char.IsWhiteSpace(text[off])
            && si + 1 < sentences.Count) return sentences[si + 1].At; // past the sentence's last word
        int hit = words.FindIndex(w => off < w.Index + w.Length);        // inside word i or the gap before it
        if (hit < 0) hit = words.Count - 1;                              // gap after the last word
        return hit == 0 || off <= words[0].Index ? sentence.At : words[hit].Index;
    }
}
