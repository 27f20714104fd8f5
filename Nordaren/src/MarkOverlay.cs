using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Nordaren.Core;

namespace Nordaren;

// Draws where the sentence and the word under the pointer are. One window, kept and hidden between uses
// rather than opened and closed each time. It never takes focus and lets the pointer through. Raw input
// tells us when the scroll wheel turned or the pointer was dragged with the left button down; the answer
// from UI Automation doesn't change when the window underneath scrolls.
internal sealed class MarkOverlay : Window
{
    // Keeps the marks out of screenshots and screen recordings. Windows only honours this from 20H1.
    internal static bool ExcludedFromCapture = true;

    private readonly Canvas _canvas;
    private readonly Path _sentence, _word;

    private nint _hwnd;
    private bool _listening;
    private bool _leftDown;

    public event Action<Native.POINT>? Disturbed;     // pointer dragged or wheel turned, screen coordinates

    internal nint Handle => _hwnd;
    internal (IReadOnlyList<ScreenRect> Lines, IReadOnlyList<ScreenRect> Word) Drawn { get; private set; }

    public MarkOverlay()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        Focusable = false;
        // The same coral as the notices: a faint shade for the sentence, and the word lit over it
        // at 40% so the text still shows through.
        _sentence = new Path { Fill = new SolidColorBrush(Color.FromArgb(0x26, 242, 107, 91)) };
        _word = new Path { Fill = new SolidColorBrush(Color.FromArgb(0x66, 242, 107, 91)) };
        _canvas = new Canvas { Children = { _sentence, _word } };
        Content = _canvas;
        // The handle is made now rather than at the first Show: the first sentence starts listening
        // for the wheel before any marks are drawn, and Listen needs the handle.
        SourceInitialized += OnHandleCreated;
        new WindowInteropHelper(this).EnsureHandle();
    }

    private void OnHandleCreated(object sender, EventArgs e)
    {
        _hwnd = new WindowInteropHelper(this).Handle;
        // NOACTIVATE keeps focus in the text being read, TOOLWINDOW keeps the overlay off the
        // taskbar and Alt+Tab, and TRANSPARENT passes mouse input to the window beneath.
        nint exstyle = Native.GetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE);
        Native.SetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE,
            exstyle | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW | Native.WS_EX_TRANSPARENT);
        if (ExcludedFromCapture) Native.SetWindowDisplayAffinity(_hwnd, Native.WDA_EXCLUDEFROMCAPTURE);
        HwndSource.FromHwnd(_hwnd)?.AddHook(Hook);
    }

    public void ShowMarks(IReadOnlyList<ScreenRect> lines, IReadOnlyList<ScreenRect> word)
    {
        var rects = lines.Concat(word).ToList();
        // This check must come before Aggregate, which throws on an empty list when given no seed.
        // Hiding also empties Drawn.
        if (rects.Count == 0) { HideMarks(); return; }

        ScreenRect union = rects.Aggregate((a, b) => a.Union(b));
        // The area is in device pixels, padded by 6 for the widened, rounded marks. A union from
        // (10.3, 20.7) to (110.2, 40.1) gives (4, 14) to (117, 47).
        ScreenRect area = ScreenRect.FromEdges(
            Math.Floor(union.MinX) - 6, Math.Floor(union.MinY) - 6,
            Math.Ceiling(union.MaxX) + 6, Math.Ceiling(union.MaxY) + 6);

        if (!IsVisible) Show();

        // Where the window lands depends on the DPI of the screen it leaves. If moving it changed the
        // scale, place it once more so the size is taken at the new scale.
        double before = Dpi(), scale;
        Position(area);
        if (Math.Abs((scale = Dpi()) - before) > 0.001) Position(area);
        _sentence.Data = Build(lines, 2, area, scale);
        _word.Data = Build(word, 1.5, area, scale);
        Drawn = (lines, word);
    }

    public void HideMarks()
    {
        Drawn = ([], []);
        if (IsVisible) Hide();
    }

    private void Position(ScreenRect area)
    {
        // SWP_NOACTIVATE: the overlay never takes focus.
        Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, (int)area.X, (int)area.Y, (int)area.Width, (int)area.Height,
            Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
    }
    private double Dpi() => PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1;

    /// <summary>
    /// Maps device pixels to WPF units relative to the window and widens each rect by grow on the
    /// left and right. With area.X 294, r.X 300, width 60, scale 1.5 and grow 2, x is 2 and width
    /// is 44. Nonzero fill keeps overlaps solid.
    /// </summary>
    private Geometry Build(IEnumerable<ScreenRect> rects, double grow, ScreenRect area, double scale)
    {
        var group = new GeometryGroup { FillRule = FillRule.Nonzero };
        foreach (var r in rects)
        {
            var rect = new Rect((r.X - area.X) / scale - grow, (r.Y - area.Y) / scale,
                                r.Width / scale + 2 * grow, r.Height / scale);
            double radius = Math.Min(3, Math.Min(rect.Width, rect.Height) / 2);
            group.Children.Add(new RectangleGeometry(rect, radius, radius));
        }
        return group;
    }

    // ---- raw input ------------------------------------------------------------------------------------

    public void Listen(bool on)
    {
        // A failed registration leaves _listening as it was, so a later call retries.
        if (on == _listening || _hwnd == 0) return;
        // INPUTSINK delivers mouse input while another window has focus, which here is always the
        // case.
        var device = new RAWINPUTDEVICE
        {
            UsagePage = 1, Usage = 2,
            Flags = on ? RIDEV_INPUTSINK : RIDEV_REMOVE,
            Target = on ? _hwnd : 0,
        };
        if (RegisterRawInputDevices([device], 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>())) _listening = on;
        // A release missed while not listening must not leave a drag stuck on.
        if (!on) _leftDown = false;
    }

    private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        switch (msg)
        {
            case Native.WM_MOUSEACTIVATE:
                handled = true;
                return Native.MA_NOACTIVATE;     // clicking the overlay never takes focus from the text
            case Native.WM_NCHITTEST:
                handled = true;
                return Native.HTTRANSPARENT;
            case Native.WM_INPUT:
                HandleInput(lParam);
                return 0;
            default:
                return 0;
        }
    }

    private void HandleInput(nint lParam)
    {
        // The first call, with no buffer, only reports the size needed.
        uint size = 0, header = (uint)Marshal.SizeOf<RAWINPUTHEADER>();
        GetRawInputData(lParam, RID_INPUT, 0, ref size, header);
        if (size == 0 || size > 256) return;

        nint buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (GetRawInputData(lParam, RID_INPUT, buffer, ref size, header) != size) return;
            if (Marshal.ReadInt32(buffer) != 0) return;         // 0 mouse, 1 keyboard, 2 HID
            // The header size differs between 32- and 64-bit processes because of its
            // pointer-sized fields.
            var mouse = Marshal.PtrToStructure<RAWMOUSE>(buffer + (int)header);
            ushort flags = mouse.ButtonFlags;
            // Up is tested after down, so a press and release in one packet leave the button up.
            if ((flags & 0x0001) != 0) _leftDown = true;
            if ((flags & 0x0002) != 0) _leftDown = false;
            bool wheel = (flags & 0x0c00) != 0;
            bool movedWithButtonDown = _leftDown && (mouse.LastX != 0 || mouse.LastY != 0);
            // Raw packets carry movement, not position, so the pointer's screen position is read
            // separately.
            if ((wheel || movedWithButtonDown) && Native.GetCursorPos(out var p)) Disturbed?.Invoke(p);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    // ---- raw input interop ----------------------------------------------------------------------------

    private const uint RIDEV_INPUTSINK = 0x00000100;
    private const uint RIDEV_REMOVE = 0x00000001;
    private const uint RID_INPUT = 0x10000003;

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICE { public ushort UsagePage, Usage; public uint Flags; public nint Target; }
    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTHEADER { public uint Type, Size; public nint Device, WParam; }
    [StructLayout(LayoutKind.Explicit)]
    private struct RAWMOUSE
    {
        [FieldOffset(0)] public ushort Flags;
        [FieldOffset(4)] public ushort ButtonFlags;
        [FieldOffset(6)] public ushort ButtonData;
        [FieldOffset(8)] public uint RawButtons;
        [FieldOffset(12)] public int LastX;
        [FieldOffset(16)] public int LastY;
        [FieldOffset(20)] public uint ExtraInformation;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);

    [DllImport("user32.dll")]
    private static extern uint GetRawInputData(nint rawInput, uint command, nint data, ref uint size, uint headerSize);
}
