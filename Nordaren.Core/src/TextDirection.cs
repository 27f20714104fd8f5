using System.Text;

namespace Nordaren.Core;

/// <summary>
/// Which way a text reads, judged by its letters: text mostly in Hebrew,
/// Arabic or another right-to-left script reads right to left.
/// </summary>
public static class TextDirection
{
    /// <summary>
    /// True where more of the string's letters belong to right-to-left
    /// scripts than to others.
    /// </summary>
    public static bool IsRightToLeft(string s)
    {
        var rtl = 0;
        var ltr = 0;
        foreach (var u in s.EnumerateRunes())
        {
            if (!Rune.IsLetter(u))
            {
                continue;
            }

            // Letters in these Hebrew, Arabic and other right-to-left blocks and presentation-form
            // ranges count toward right to left; every other letter counts against it.
            if (u.Value is >= 0x0590 and <= 0x08FF
                or >= 0xFB1D and <= 0xFDFF or >= 0xFE70 and <= 0xFEFF
                or >= 0x10800 and <= 0x10FFF or >= 0x1E800 and <= 0x1EFFF)
            {
                rtl++;
            }
            else
            {
                ltr++;
            }
        }

        // Strict majority: a tie, and a string with no letters at all, reads left to right.
        return rtl > ltr;
    }
}
