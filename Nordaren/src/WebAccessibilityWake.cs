using System.Runtime.InteropServices;
using System.Text;

namespace Nordaren;

/// <summary>
/// Chromium browsers and Electron apps build their accessibility tree only once something asks for it,
/// so the first reading in one would find no text. Each Chromium window that comes to the front is asked
/// for its accessible object, which switches the tree on before the person presses the key.
/// </summary>
internal sealed class WebAccessibilityWake : IDisposable
{
    const uint EVENT_SYSTEM_FOREGROUND = 3, WINEVENT_OUTOFCONTEXT = 0;
    const int OBJID_CLIENT = -4;
    static readonly Guid IID_IAccessible = new("618736E0-3C3D-11CF-810C-00AA00389B71");

    delegate void WinEventProc(nint hook, uint what, nint window, int objectId, int childId, uint thread, uint time);

    // Kept in a field: Windows calls it long after Start, and a collected delegate would crash.
    readonly WinEventProc _onForeground = (_, _, window, _, _, _, _) => Wake(window);
    nint _hook;

    /// <summary>Called on the UI thread, whose message loop delivers the foreground changes.</summary>
    public void Start()
    {
        _hook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, 0, _onForeground, 0, 0, WINEVENT_OUTOFCONTEXT);
        Wake(Native.GetForegroundWindow());
    }

    static void Wake(nint window)
    {
        if (ClassOf(window) != "Chrome_WidgetWin_1") return;
        // Asked on the pool: a page that hangs would otherwise hold the UI thread.
        Task.Run(() =>
        {
            if (AccessibleObjectFromWindow(window, OBJID_CLIENT, IID_IAccessible, out var accessible) == 0 && accessible != 0)
                Marshal.Release(accessible);
        });
    }

    /// <summary>A window's class name; null for a window that is gone.</summary>
    public static string? ClassOf(nint window)
    {
        var name = new StringBuilder(256);
        return GetClassName(window, name, name.Capacity) > 0 ? name.ToString() : null;
    }

    public void Dispose()
    {
        if (_hook != 0) UnhookWinEvent(_hook);
        _hook = 0;
    }

    [DllImport("user32.dll")]
    static extern nint SetWinEventHook(uint min, uint max, nint module, WinEventProc proc, uint process, uint thread, uint flags);

    [DllImport("user32.dll")]
    static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(nint window, StringBuilder name, int size);

    [DllImport("oleacc.dll")]
    static extern int AccessibleObjectFromWindow(nint window, int objectId, in Guid riid, out nint accessible);
}
