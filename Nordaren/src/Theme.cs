using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Nordaren;

/// <summary>
/// Light/dark theming, following the Windows app theme.
/// </summary>
internal static class Theme
{
    public static bool IsDark
    {
        get
        {
            // A registry read failure falls back to the light palette instead of throwing from a
            // property getter.
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                // A missing key or value, or a non-int value, counts as light. AppsUseLightTheme
                // is 0 only in dark mode, so 1 means light.
                return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Layer the dark palette over the resource dictionary when <paramref name="dark"/>
    /// is true or, if it is unset, when the system theme is dark; otherwise leave it as is.
    /// </summary>
    public static void Apply(System.Windows.ResourceDictionary resources, bool? dark = null)
    {
        if (!dark ?? !IsDark) return;
        // Unpacks 0xRRGGBB by shifting and truncating to byte, e.g. 0xFF7A66 gives red 255, green
        // 122, blue 102.
        void Set(string key, uint rgb) =>
            resources[key] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(
                (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        Set("Page", 0x14171F);
        Set("Card", 0x1E222C);
        Set("Line", 0x3A3F4B);
        Set("Text", 0xF2F2F5);
        Set("Soft", 0xA1A1AA);
        Set("Ink", 0xFBFBFD);
        Set("OnInk", 0x14171F);
        Set("CoralText", 0xFF9482);
        Set("Keycap", 0x2B303B);
        Set("InkD", 0x121826);
        Set("InkRaised", 0x1D2536);
        Set("Paper", 0x171C26);
        Set("Surface", 0x1F2532);
        Set("TextPrimary", 0xECE8E1);
        Set("TextSecondary", 0xA3A9B6);
        Set("Rule", 0x2C3342);
        Set("Coral", 0xFF7A66);
        Set("CoralWash", 0x3A2A2E);
        Set("Good", 0x5FCB94);
        // Hover is the one translucent entry, about 6% white, so it tints whatever surface sits
        // beneath it.
        resources["Hover"] = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF));
    }
}
