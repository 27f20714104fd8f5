using System.Globalization;

namespace Nordaren.Core;

/// <summary>
/// Which global keys may be the reading key, and how a refused one is explained.
///
/// A plain letter, digit, punctuation mark or space would be typed into every application on
/// the machine, and Enter, Tab or Delete would break every form. Such a key stays available as
/// <i>part of</i> a reading key, held with Ctrl or Alt, but it cannot be one on its own.
/// </summary>
public static class ReadingKeys
{
    /// <summary>
    /// Not a Windows virtual-key code but the scan code of the key below Esc, whose virtual-key
    /// code differs between keyboard layouts.
    /// </summary>
    public const int BelowEscScanCode = 0x29;

    public const int F1 = 0x70;
    public const int F6 = 0x75;
    public const int F24 = 0x87;
    public const int Insert = 0x2D;
    public const int Pause = 0x13;
    public const int ScrollLock = 0x91;
    public const int Apps = 0x5D;
    public const int Escape = 0x1B;

    /// <returns>The sentence to show, or null when the key is a good reading key.</returns>
    public static string? Refusal(int vk, KeyMods mods = KeyMods.None, bool belowEsc = false)
    {
        // Escape is checked before anything else, so it is refused even when held with Ctrl or
        // Alt.
        if (vk == Escape)
            return "Esc stops a reading. Choose another key.";
        if (IsModifier(vk))
            return "Shift, Ctrl, Alt and Windows go with another key: hold them and press the key.";

        // Held with Ctrl, Alt or Windows the key is free, unless Windows uses the combination
        // itself (Ctrl+Alt+Del among them).
        if ((mods & (KeyMods.Ctrl | KeyMods.Alt | KeyMods.Win)) != 0)
        {
            if (SystemKeeps(vk, mods))
                return "Windows uses that combination itself. Choose another one.";
            return null;
        }

        // A bare or Shift-only key passes when it types nothing, and the key below Esc passes by
        // scan code whatever its virtual-key code is.
        if (IsAllowed(vk) || belowEsc)
            return null;

        // With Shift alone the key still types.
        if ((mods & KeyMods.Shift) != 0)
            return "With only Shift, that key types capitals or symbols. Add Ctrl or Alt, or choose a key like F8.";

        if (Types(vk))
            return "On its own that key types in your documents. Choose one that types nothing, like F8, or hold Ctrl or Alt with it.";

        return "That key can’t be the reading key. Choose one that types nothing, like F8 or Insert.";
    }

    /// <summary>Combinations that work, but whose release Windows acts on.</summary>
    public static string? WindowsRefusal(KeyMods mods)
    {
        // Windows is checked first, so Ctrl + Windows is refused for the Windows key even though
        // Ctrl is held.
        if ((mods & KeyMods.Win) != 0)
            return "Letting go of the Windows key opens Start. Choose a combination without it.";
        // Alt with Ctrl is allowed, since Ctrl held with it keeps the release from opening the
        // menu.
        if ((mods & KeyMods.Alt) != 0 && (mods & KeyMods.Ctrl) == 0)
            return "Letting go of Alt opens the app’s menu. Add Ctrl (like Ctrl + Alt + R), or choose another key.";
        return null;
    }

    /// <summary>
    /// Function keys F1 to F24 and a few keys that type nothing; letters, digits and editing keys
    /// are not allowed bare.
    /// </summary>
    public static bool IsAllowed(int vk) => vk is (>= F1 and <= F24) or Pause or Insert or ScrollLock or Apps;

    /// <summary>
    /// Keys the reading shortcut leaves to the text box: an editing key held with a modifier, and,
    /// while Japanese input is on, the bare F6 to F10, which that input uses to convert text.
    /// </summary>
    public static bool LeftToATextBox(int vk, KeyMods mods, bool japaneseInputOn) =>
        IsEditing(vk) && mods != KeyMods.None
        || japaneseInputOn && vk is >= F6 and <= 0x79 && mods == KeyMods.None;

    /// <summary>
    /// Backspace, Enter, End through Down arrow, and Delete.
    /// </summary>
    private static bool IsEditing(int vk) => vk is 0x08 or 0x0D or >= 0x23 and <= 0x28 or 0x2E;

    /// <summary>
    /// Shift, Ctrl and Alt in generic and left/right forms, Caps Lock, both Windows keys, and Num
    /// Lock are all treated as modifiers.
    /// </summary>
    public static bool IsModifier(int vk) => vk is 0x10 or 0x11 or 0x12 or 0x14 or 0x5B or 0x5C or 0xA0 or 0xA1 or 0xA2 or 0xA3 or 0xA4 or 0xA5 or 0x90;

    /// <summary>
    /// Combinations with Ctrl, Alt or Windows that Windows handles itself.
    /// </summary>
    public static bool SystemKeeps(int vk, KeyMods mods)
    {
        bool ctrl = (mods & KeyMods.Ctrl) != 0;
        bool alt = (mods & KeyMods.Alt) != 0;
        // With Windows held, letters, digits, several punctuation keys and many named keys are
        // taken as Windows' own shortcuts.
        if ((mods & KeyMods.Win) != 0)
            return vk is (>= '0' and <= '9') or (>= 'A' and <= 'Z') or (>= 186 and <= 191) // OEM_1..OEM_7
                or 13 or 32 or 37 or 38 or 39 or 40 or 44 or 36 or Pause or 9;

        // Hold Alt alone and Tab cycles the windows, Space opens the title bar's menu,
        // Print Screen captures the window and F4 closes it.
        if (alt && !ctrl && vk is 9 or 32 or 44 or 115)
            return true;
        // Ctrl+Alt+Tab and Ctrl+Alt+Del.
        if (alt && ctrl && vk is 9 or 46)
            return true;
        return false;
    }

    /// <summary>
    /// Number-pad keys and punctuation count as typing too, as do navigation keys, which move the
    /// caret in text.
    /// </summary>
    private static bool Types(int vk) => vk is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 96 and <= 111 or >= 186 and <= 192 or >= 219 and <= 223 or 226 or 13 or 32 or 46
        or 8 or 9 or 33 or 34 or 35 or 36 or 37 or 38 or 39 or 40; // Delete is Forward Delete: it edits text too.

    /// <returns>The key to show, or null for a key without a name here.</returns>
    public static string? Name(int vk) => vk switch
    {
        >= '0' and <= '9' => ((char)vk).ToString(),
        >= 'A' and <= 'Z' => ((char)vk).ToString(),
        >= F1 and <= F24 => "F" + (vk - F1 + 1).ToString(CultureInfo.InvariantCulture),
        Insert => "Insert",
        Pause => "Pause",
        ScrollLock => "Scroll Lock",
        Apps => "Menu key",
        32 => "Space",
        13 => "Enter",
        9 => "Tab",
        8 => "Backspace",
        46 => "Delete",
        36 => "Home",
        35 => "End",
        33 => "Page Up",
        34 => "Page Down",
        37 => "Left",
        38 => "Up",
        39 => "Right",
        40 => "Down",
        >= 96 and <= 105 => "Num " + (vk - 96).ToString(CultureInfo.InvariantCulture),
        _ => null,
    };

    /// <summary>
    /// Modifiers are always listed in the order Windows, Ctrl, Alt, Shift, whatever order they were
    /// pressed: Ctrl, Alt and R gives "Ctrl + Alt + R".
    /// </summary>
    public static string Label(KeyMods mods, string key)
    {
        var parts = new List<string>();
        if ((mods & KeyMods.Win) != 0) parts.Add("Windows");
        if ((mods & KeyMods.Ctrl) != 0) parts.Add("Ctrl");
        if ((mods & KeyMods.Alt) != 0) parts.Add("Alt");
        if ((mods & KeyMods.Shift) != 0) parts.Add("Shift");
        parts.Add(key);
        return string.Join(" + ", parts);
    }
}
