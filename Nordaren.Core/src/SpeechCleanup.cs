using System.Text;
using System.Text.RegularExpressions;

namespace Nordaren.Core;

/// <summary>
/// Clean-up of what a voice is given: symbols read out as noise, styled maths letters and reference
/// markers. Only the spoken form changes; the shown text keeps them.
/// </summary>
public static partial class SpeechCleanup
{
    /// <summary>Whether <see cref="Clean"/> drops symbols; the "clean up symbols" setting.</summary>
    public static bool Enabled { get; set; } = true;

    // Emoji and pictographs with their joiners and variation selectors, such as ℹ️, and box drawing
    // and block elements. Signs that words stand for, such as ° or ©, are not among them. A dropped
    // run stands where a space would, so "done✅next" becomes "done next".
    [GeneratedRegex(@"(?:[\u2139\u2500-\u259F\u2600-\u27BF\u2B00-\u2BFF\u200D\uFE0F\u20E3]|\uD83C[\uDC00-\uDFFF]|\uD83D[\uDC00-\uDFFF]|\uD83E[\uDC00-\uDFFF]|\uDB40[\uDC20-\uDC7F])+")]
    private static partial Regex Pictographs();

    // A decorative rule: three or more dashes, stars, equals signs, underscores, tildes or hashes.
    [GeneratedRegex(@"[-‐‒–—―_=*~#]{3,}")]
    private static partial Regex Rules();

    [GeneratedRegex(@"\[\d+(?: *[,–-] *\d+)*\]")]
    private static partial Regex ReferenceMarker();

    [GeneratedRegex(@" {2,}")]
    private static partial Regex Spaces();

    /// <summary>
    /// The text as a voice should get it: with <see cref="Enabled"/> on, styled maths letters
    /// plain and pictographs and decorative rules dropped, single-spaced and trimmed. "so 𝑥 ★ --- y"
    /// becomes "so x y".
    /// </summary>
    public static string Clean(string s)
    {
        if (!Enabled) return s;
        var plain = PlainMathLetters(s);
        var cleaned = Rules().Replace(Pictographs().Replace(plain, " "), " ");
        // Words without symbols are left as they were, so spoken words still match shown ones.
        return ReferenceEquals(cleaned, plain) ? plain : Spaces().Replace(cleaned, " ").Trim();
    }

    /// <summary>
    /// Styled maths letters and digits as plain ones: "a𝑥b" becomes "axb" and 𝛼 becomes α. Text
    /// below U+2100 is left as is.
    /// </summary>
    public static string PlainMathLetters(string s)
    {
        StringBuilder? sb = null;
        for (int i = 0; i < s.Length; i++)
        {
            int u = Scalar(s, i, out int width);
            // Maths letters, and the letterlike ones that fill the gaps in their block, such as ℎ.
            // ℹ is an emoji, not a letter.
            var plain = u is >= 0x2100 and <= 0x214F and not 0x2139 or >= 0x1D400 and <= 0x1D7FF
                ? s.Substring(i, width).Normalize(NormalizationForm.FormKC) : null;
            // A plain form that runs to more than one scalar, such as ™ as "TM", keeps the sign.
            if (plain != null && Scalar(plain, 0, out int w) != u && w == plain.Length)
            {
                sb ??= new StringBuilder(s, 0, i, s.Length);
                sb.Append(plain);
            }
            else sb?.Append(s, i, width);
            i += width - 1;
        }
        return sb?.ToString() ?? s;
    }

    /// <summary>
    /// The text without reference markers such as [1] or [2, 3], with no space put in their
    /// place: "end.[1] Next" becomes "end. Next". Line breaks are kept.
    /// </summary>
    public static string RemovingReferenceMarkers(string s) => ReferenceMarker().Replace(s, "");

    private static int Scalar(string s, int i, out int width)
    {
        width = char.IsSurrogatePair(s, i) ? 2 : 1;
        return width == 2 ? char.ConvertToUtf32(s, i) : s[i];
    }
}
