using System.Text;
using System.Text.RegularExpressions;

namespace Nordaren.Core;

/// <summary>
/// Number forms in running text said as the maths speech says them. Plain numbers are left to the
/// voice.
/// </summary>
public static partial class NumberSpeech
{
    // A minus sign before a number, a small fraction such as 3/4 or ½, or a number or letter with a
    // superscript power. Fractions within dates such as 1/2/2024 or 2026/5/6 are not touched.
    [GeneratedRegex(@"(?<![\p{L}\p{N}])(?:(?<neg>[−-]\d+(?:\.\d+)?)|(?<!/)(?<num>[1-9])/(?<den>[2-9]|10)(?![/\d])|(?<vulgar>[¼½¾⅐-⅞])|(?<base>\d+|\p{L})(?<exp>[⁰¹²³⁴-⁹]+))(?![\p{L}\p{N}/])")]
    private static partial Regex Forms();

    /// <summary>
    /// The text with those forms in words: "−3" becomes "negative 3", "3/4" and "¾" become
    /// "3 quarters", and "x²" becomes "x squared".
    /// </summary>
    public static string Normalize(string s) => Forms().Replace(s, m =>
    {
        var g = m.Groups;
        var node = g["neg"].Success ? MathNode.Mn(g["neg"].Value)
            : g["num"].Success ? MathNode.Frac(MathNode.Mn(g["num"].Value), MathNode.Mn(g["den"].Value))
            : g["vulgar"].Success ? Fraction(g["vulgar"].Value.Normalize(NormalizationForm.FormKD).Split('⁄'))
            : MathNode.Sup(Leaf(g["base"].Value), MathNode.Mn(g["exp"].Value.Normalize(NormalizationForm.FormKD)));
        return MathSpeech.Words(node);
    });

    private static MathNode Fraction(string[] parts) => MathNode.Frac(MathNode.Mn(parts[0]), MathNode.Mn(parts[1]));

    private static MathNode Leaf(string s) => char.IsDigit(s[0]) ? MathNode.Mn(s) : MathNode.Mi(s);
}
