using Microsoft.Win32;

namespace Nordaren;

/// Whether the app launches in the background when the user signs in,
/// through the per-user Run key. Turning the option off removes the value.
internal static class StartAtSignIn
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "Nordaren";

    /// <summary>
    /// The path is quoted so a path with spaces stays one argument; --background starts the app
    /// without a window.
    /// </summary>
    private static string Command => "\"" + Environment.ProcessPath + "\" --background";

    /// Whether the Run value is there.
    public static bool IsOn
    {
        get
        {
            try
            {
                using var run = Registry.CurrentUser.OpenSubKey(RunKey);

                // An empty value counts as off, like a missing one.
                return run?.GetValue(Name) is string s && s.Length > 0;
            }
            catch
            {
                return false; // an unreadable key counts as off
            }
        }
    }

    /// The Run value is removed, not left saying nothing.
    public static void Set(bool on)
    {
        try
        {
            // CreateSubKey opens the key, creating it if needed, so turning the option on works on
            // a fresh profile.
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);

            if (on)
            {
                run.SetValue(Name, Command);
            }
            else
            {
                run.DeleteValue(Name, throwOnMissingValue: false);
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged; the caller can read IsOn to see what took effect.
            Log.Error("start at sign-in", ex);
        }
    }

}
