namespace Nordaren.Core;

/// <summary>Recognising a free-trial redemption code.</summary>
public static class HoursCode
{
    const string Prefix = "TRIAL1";

    /// <summary><paramref name="raw"/> with its whitespace removed, if what is left is
    /// a code at all.</summary>
    public static string? Cleaned(string raw)
    {
        // This removes every whitespace character, including whitespace inside the code, not only
        // at the ends.
        string cleaned = new([.. raw.Where(c => !char.IsWhiteSpace(c))]);
        return IdOf(cleaned) is null ? null : cleaned;
    }

    /// <summary>The package ID <paramref name="code"/> names, or null when it is not shaped like a
    /// code: the prefix, a 24-digit lowercase hex package ID and a 32-character token of ASCII
    /// letters, digits, '-' and '_', separated by dots.</summary>
    public static string? IdOf(string? code)
    {
        if (code is null) return null;
        var p = code.Split('.');
        // There must be exactly three parts. Extra dots, or a wrong or differently cased prefix,
        // reject the code.
        if (p.Length != 3 || p[0] != Prefix) return null;
        var (package, date) = (p[1], p[2]);
        // Only lowercase hex is accepted, so an uppercase package ID is rejected and never
        // case-folded.
        if (package.Length != 24 || !package.All(c =>
                c is >= '0' and <= '9' or >= 'a' and <= 'f')) return null;
        // The c < 128 test limits the token to ASCII, because char.IsLetterOrDigit alone would
        // accept non-ASCII letters and digits.
        if (date.Length != 32 || !date.All(c =>
                c < 128 && (char.IsLetterOrDigit(c) || c is '-' or '_'))) return null;
        return package;
    }

    /// <summary>The product key for <paramref name="code"/>: <c>free_</c> followed by its
    /// package ID, or null when it is not a code.</summary>
    public static string? BuyId(string code)
    {
        string? id = IdOf(code);
        return id is null ? null : "free_" + id;
    }
}
