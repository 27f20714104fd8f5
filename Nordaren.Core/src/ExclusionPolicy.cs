namespace Nordaren.Core;

/// <summary>
/// Processes never extracted from. On Windows the identity is the executable's
/// process name (lowercase, no ".exe").
/// </summary>
public static class ExclusionPolicy
{
    /// <summary>Well-known password managers and OS secure desktops.</summary>
    public static readonly IReadOnlySet<string> DefaultExcluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "1password", "bitwarden", "keepass", "keepassxc", "lastpass", "dashlane",
        "keeperpasswordmanager", "enpass", "nordpass", "proton pass", "roboform",
        "passwordsafe", "kwallet",
        // Windows secure desktops (UAC, credential prompts).
        "credentialuibroker", "consent", "lockapp", "logonui",
    };

    /// <summary>True iff the process is excluded. Default managers plus the user's list.</summary>
    public static bool IsExcluded(string? processName, IEnumerable<string>? userExclusions = null)
    {
        if (string.IsNullOrEmpty(processName)) return false;
        var name = processName!;
        if (DefaultExcluded.Contains(name)) return true;
        return userExclusions?.Contains(name, StringComparer.OrdinalIgnoreCase) ?? false;
    }
}
