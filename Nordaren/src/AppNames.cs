using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Nordaren;

/// <summary>
/// How an app known by its process name is shown: the name its program gives itself, and its icon.
/// </summary>
internal static class AppNames
{
    // Kept once found: finding an app's program walks the running processes.
    static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, ImageSource> Icons = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// What people call the app: its program's description ("Microsoft Edge" for msedge), or, while it
    /// isn't running or describes itself with nothing, the name tidied ("my_notes" becomes "My notes").
    /// </summary>
    public static string Friendly(string processName)
    {
        if (Names.TryGetValue(processName, out var known)) return known;
        if (ProgramOf(processName) is { } program
            && FileVersionInfo.GetVersionInfo(program).FileDescription?.Trim() is { Length: > 0 } described)
            return Names[processName] = described;
        var tidy = processName.Replace('_', ' ').Replace('-', ' ').Trim();
        return tidy.Length == 0 ? processName : char.ToUpperInvariant(tidy[0]) + tidy[1..];
    }

    /// <summary>The app's icon; null while it isn't running or its program can't be read.</summary>
    public static ImageSource? Icon(string? appId)
    {
        if (appId is null) return null;
        if (Icons.TryGetValue(appId, out var known)) return known;
        if (ProgramOf(appId) is not { } program || System.Drawing.Icon.ExtractAssociatedIcon(program) is not { } icon) return null;
        using (icon)
        {
            var image = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return Icons[appId] = image;
        }
    }

    /// <summary>The program file of a running process of that name; null when none runs or Windows won't
    /// tell (an app run as administrator).</summary>
    static string? ProgramOf(string processName)
    {
        foreach (var process in Process.GetProcessesByName(processName))
        {
            using (process)
            {
                try { if (process.MainModule?.FileName is { } file) return file; }
                catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
            }
        }
        return null;
    }
}
