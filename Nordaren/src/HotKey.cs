/*
 * Registers system-wide hotkeys with RegisterHotKey on a message-only window and raises Pressed
 * when its WM_HOTKEY arrives. HotkeyCombo pairs a label with Win32 modifier flags and a virtual
 * key, and offers preset lists for reading, saving, pausing and stopping.
 */
using System.Windows.Interop;

namespace Nordaren;

internal sealed record HotkeyCombo(string Label, uint Modifiers, uint Vk)
{
    /// <summary>
    /// The label must match exactly, case included; no match gives null.
    /// </summary>
    public static HotkeyCombo? Find(HotkeyCombo[] presets, string label) => presets.FirstOrDefault(p => p.Label == label);
    /// <summary>
    /// These are the RegisterHotKey modifier flags MOD_ALT, MOD_CONTROL and MOD_SHIFT.
    /// </summary>
    const uint Alt = 0x0001, Ctrl = 0x0002, Shift = 0x0004;

    public static readonly HotkeyCombo[] ReadPresets =
    [
        new("Alt+Shift+R", Alt | Shift, (uint)'R'),
        new("Ctrl+Alt+R", Ctrl | Alt, (uint)'R'),
        new("Ctrl+Alt+Space", Ctrl | Alt, Native.VK_SPACE),
    ];
    public static readonly HotkeyCombo[] SavePresets =
    [
        new("Alt+Shift+S", Alt | Shift, (uint)'S'),
        new("Ctrl+Alt+S", Ctrl | Alt, (uint)'S'),
    ];
    public static readonly HotkeyCombo[] PausePresets =
    [
        new("Ctrl+Alt+P", Ctrl | Alt, (uint)'P'),
        new("Alt+Shift+P", Alt | Shift, (uint)'P'),
    ];
    public static readonly HotkeyCombo[] StopPresets =
    [
        new("Ctrl+Alt+.", Ctrl | Alt, Native.VK_OEM_PERIOD),
        new("Alt+Shift+X", Alt | Shift, (uint)'X'),
    ];
}

/// <summary>
/// An app-level global hotkey, received on a message-only window.
/// </summary>
sealed class HotKey : IDisposable
{
    public const string Label = "Alt+Shift+R";
    public event Action? Pressed;
    /// <summary>
    /// Null while nothing is registered, so callers can tell that a combination was refused.
    /// </summary>
    public HotkeyCombo? Combo => _registered ? _combo : null;

    static int _nextId = 0x5041;
    /// <summary>
    /// Ids start at 0x5042 and are taken atomically, so hotkeys built on different threads never
    /// share an id.
    /// </summary>
    readonly int _id = Interlocked.Increment(ref _nextId);
    readonly HwndSource _window;
    HotkeyCombo _combo;
    bool _registered;

    public HotKey(HotkeyCombo? combo = null)
    {
        _combo = combo ?? HotkeyCombo.ReadPresets[0];
        _window = new HwndSource(new HwndSourceParameters("Nordaren hotkey")
        {
            ParentWindow = Native.HWND_MESSAGE,
            WindowStyle = 0,
        });
        _window.AddHook(WndProc);
    }

    /// <summary>Register the current combination.</summary>
    public bool Register() => Register(_combo);

    public bool Register(HotkeyCombo combo)
    {
        // Already registered with this combination: leave it. Windows reports the
        // same hotkey as taken the second time it is asked for.
        if (_registered && combo == _combo) return true;
        Unregister();
        _combo = combo;
        // A null combination leaves the hotkey unregistered and counts as success.
        if (combo == null) return true;
        // MOD_NOREPEAT keeps a held combination from raising Pressed repeatedly.
        _registered = Native.RegisterHotKey(_window.Handle, _id, combo.Modifiers | Native.MOD_NOREPEAT, combo.Vk);
        if (!_registered) Log.Info($"{combo.Label} is taken by another app");
        return _registered;
    }

    public void Unregister()
    {
        if (!_registered) return;
        Native.UnregisterHotKey(_window.Handle, _id);
        _registered = false;
    }

    nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Only this instance's id is handled; every message returns 0.
        if (msg == Native.WM_HOTKEY && wParam == _id)
        {
            handled = true;
            Pressed?.Invoke();
        }
        return 0;
    }

    public void Dispose()
    {
        // The hotkey is released while its window handle is still valid.
        Unregister();
        _window.Dispose();
    }
}
