using System.Runtime.InteropServices;
using Nordaren.Core;

namespace Nordaren;

/// <summary>
/// The Win32 calls, structs and constants shared by the key hook, the hotkeys, the overlays and
/// the text lookup.
/// </summary>
internal static class Native
{
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public POINT pt; }

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public nint dwExtraInfo; }

    public delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    public const int WH_KEYBOARD_LL = 13, GWL_EXSTYLE = -20;
    public const int WM_MOUSEACTIVATE = 0x21, WM_NCHITTEST = 0x84, WM_INPUT = 0xFF, WM_HOTKEY = 0x312;
    public const uint WM_QUIT = 0x12, WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
    public const uint LLKHF_EXTENDED = 0x01, LLKHF_INJECTED = 0x10;
    public const uint VK_ESCAPE = 0x1B, VK_SPACE = 0x20, VK_OEM_PERIOD = 0xBE, MOD_NOREPEAT = 0x4000;
    public const uint SWP_NOACTIVATE = 0x10, SWP_NOOWNERZORDER = 0x200, WDA_EXCLUDEFROMCAPTURE = 0x11;
    public const nint WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
    public const nint HWND_TOPMOST = -1, HWND_MESSAGE = -3, MA_NOACTIVATE = 3, HTTRANSPARENT = -1;
    const uint GA_ROOT = 2, WM_IME_CONTROL = 0x283, SMTO_ABORTIFHUNG = 2;
    const nint IMC_GETOPENSTATUS = 5;

    /// <summary>
    /// Seconds on the tick clock that key events are stamped with. It never jumps with the
    /// wall clock.
    /// </summary>
    public static double NowSeconds => Environment.TickCount64 / 1000.0;

    /// <summary>
    /// A key event's stamp on the <see cref="NowSeconds"/> clock. The stamp is 32-bit milliseconds
    /// and wraps every 49.7 days, so it is read as its distance back from now: a stamp 30 ms old is
    /// 30 ms before now, across a wrap too.
    /// </summary>
    public static double EventSeconds(uint time)
    {
        long now = Environment.TickCount64;
        return (now - (int)((uint)now - time)) / 1000.0;
    }

    /// <summary>The modifiers held now, whichever side they are on.</summary>
    public static KeyMods HeldMods() =>
        (Down(0x11) ? KeyMods.Ctrl : 0) | (Down(0x12) ? KeyMods.Alt : 0) | (Down(0x10) ? KeyMods.Shift : 0)
        | (Down(0x5B) || Down(0x5C) ? KeyMods.Win : 0);

    static bool Down(int vk) => GetAsyncKeyState(vk) < 0;

    /// <summary>
    /// Whether Ctrl+Alt (AltGr), with Shift or without, types a character or a dead key on the
    /// keyboard layout in use, as Ctrl+Alt+E types € on a German one.
    /// </summary>
    public static bool TypesWithCtrlAlt(int vk, bool shift)
    {
        var state = new byte[256];
        state[0x11] = state[0x12] = 0x80;
        if (shift) state[0x10] = 0x80;
        // Flag 4 leaves the layout's pending dead key alone, so asking types nothing after.
        return ToUnicodeEx((uint)vk, (uint)ScanCodeOf(vk), state, new char[8], 8, 4, GetKeyboardLayout(0)) != 0;
    }

    /// <summary>
    /// Whether Japanese input is on in the foreground window: its layout is Japanese (language
    /// 0x0411) and its input method is open rather than typing plain letters.
    /// </summary>
    public static bool JapaneseInputOn()
    {
        var window = GetForegroundWindow();
        if ((GetKeyboardLayout(GetWindowThreadProcessId(window, out _)) & 0xFFFF) != 0x0411) return false;
        // This runs in the key hook, so an input method that doesn't answer within 50 ms counts as off.
        return SendMessageTimeout(ImmGetDefaultIMEWnd(window), WM_IME_CONTROL, IMC_GETOPENSTATUS, 0,
            SMTO_ABORTIFHUNG, 50, out var open) != 0 && open != 0;
    }

    public static int ForegroundPid()
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out var pid);
        return (int)pid;
    }

    /// <summary>The top-level window a window belongs to.</summary>
    public static nint RootOf(nint window) => GetAncestor(window, GA_ROOT);

    public static int ScanCodeOf(int vk) => (int)MapVirtualKey((uint)vk, 0);

    /// <summary>What the keyboard layout calls the key with this scan code, such as "Ö" or "Pause".</summary>
    public static string KeyName(uint scanCode, string fallback)
    {
        var name = new char[64];
        var length = GetKeyNameText((int)(scanCode << 16), name, name.Length);
        return length > 0 ? new string(name, 0, length) : fallback;
    }

    /// <summary>The 64-bit calls are missing from 32-bit Windows, where the plain ones do the same.</summary>
    public static nint GetWindowLongPtr(nint window, int index) =>
        IntPtr.Size == 8 ? GetWindowLongPtr64(window, index) : GetWindowLong32(window, index);

    public static nint SetWindowLongPtr(nint window, int index, nint value) =>
        IntPtr.Size == 8 ? SetWindowLongPtr64(window, index, value) : SetWindowLong32(window, index, (int)value);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern nint GetWindowLongPtr64(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] static extern int GetWindowLong32(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern nint SetWindowLongPtr64(nint window, int index, nint value);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] static extern int SetWindowLong32(nint window, int index, int value);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] static extern nint GetKeyboardLayout(uint threadId);
    [DllImport("user32.dll")] internal static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint window, out uint pid);
    [DllImport("user32.dll")] static extern nint GetAncestor(nint window, uint flags);
    [DllImport("user32.dll", EntryPoint = "MapVirtualKeyW")] static extern uint MapVirtualKey(uint code, uint mapType);
    [DllImport("user32.dll", EntryPoint = "GetKeyNameTextW", CharSet = CharSet.Unicode)]
    static extern int GetKeyNameText(int lParam, [Out] char[] name, int size);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int ToUnicodeEx(uint vk, uint scanCode, byte[] state, [Out] char[] text, int size, uint flags, nint layout);
    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW")]
    static extern nint SendMessageTimeout(nint window, uint msg, nint wParam, nint lParam, uint flags, uint timeoutMs, out nint result);
    [DllImport("imm32.dll")] static extern nint ImmGetDefaultIMEWnd(nint window);

    [DllImport("user32.dll")] public static extern int GetKeyboardType(int which);
    [DllImport("user32.dll")] public static extern nint WindowFromPoint(POINT point);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] public static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint window, out RECT rect);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(nint window, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern bool SetWindowDisplayAffinity(nint window, uint affinity);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint window, int id);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc proc, nint module, uint threadId);
    [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] public static extern nint CallNextHookEx(nint hook, int nCode, nint wParam, nint lParam);
    [DllImport("user32.dll", EntryPoint = "GetMessageW")] public static extern int GetMessage(out MSG msg, nint window, uint min, uint max);
    [DllImport("user32.dll")] public static extern bool TranslateMessage(in MSG msg);
    [DllImport("user32.dll", EntryPoint = "DispatchMessageW")] public static extern nint DispatchMessage(in MSG msg);
    [DllImport("user32.dll", EntryPoint = "PostThreadMessageW")] public static extern bool PostThreadMessage(uint threadId, uint msg, nint wParam, nint lParam);
    [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandle(string? name);
}
