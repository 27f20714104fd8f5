/*
 * Builds a borderless, topmost, non-activating window whose whole pill is made in code: an icon, a
 * status line, Previous/Pause/Next buttons and Stop, each button calling into the AppController.
 * Native extended styles and capture exclusion are applied in SourceInitialized, because the
 * window handle exists only from then on. ShowNearTopRight places the window once, on its first
 * show, using the work area of the monitor under the cursor, and then calls Refresh. Refresh reads
 * the session state and rewrites the glyph, the text, the button visibility and the pause/play
 * toggle. Nothing here observes the session, so the window changes only when Refresh is called.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Nordaren.Core;

namespace Nordaren;

// The compact floating player (active-window state): a rounded 340x64 pill near the top right
// of the monitor under the cursor — app icon + status, dynamic transport (Previous / Pause or
// Play / Next — hidden while preparing), and a persistent Stop. Borderless and transparent
// around the pill, which is excluded from capture — see init.
sealed class PlayerWindow : Window
{
    /// <summary>
    /// Each button action goes to this controller, and each Refresh reads its state from it.
    /// </summary>
    readonly AppController _app;
    readonly TextBlock _icon;
    readonly TextBlock _status;
    /// <summary>
    /// Kept as a field so that Refresh can collapse Previous, Pause and Next together as one group.
    /// </summary>
    readonly StackPanel _transport;
    readonly Button _pause;
    readonly Button _stop;

    public PlayerWindow(AppController app)
    {
        _app = app;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Together with WS_EX_NOACTIVATE added later, this leaves keyboard focus in whichever
        // window had it when the pill appears or is clicked.
        ShowActivated = false;
        Topmost = true;
        Width = 340;
        Height = 64;
        Title = "Nordaren player";

        var icon = new TextBlock
        {
            FontSize = 18,
            Width = 26,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Resource references rather than fixed values, so a change to the IconFont or
        // TextSecondary resource reaches the pill while it is open.
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        icon.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        var status = new TextBlock
        {
            FontSize = 13.5,
            FontWeight = System.Windows.FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,   // long app names stay on one line
            VerticalAlignment = VerticalAlignment.Center,
        };
        status.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");

        // Sets Tag by resource key, so the shape resource itself lands in Tag rather than its
        // name. The tooltip and the automation name share one label, so screen readers announce
        // the same text that is shown on hover.
        Button Control(string shape, string label, Action action)
        {
            var b = new Button
            {
                ToolTip = label,
                Margin = new Thickness(2, 0, 0, 0),
            };
            b.SetResourceReference(StyleProperty, "ShapeButton");
            b.SetResourceReference(TagProperty, shape);
            System.Windows.Automation.AutomationProperties.SetName(b, label);
            b.Click += (_, _) => action();
            return b;
        }

        _transport = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _transport.Children.Add(Control("IconBackwardEnd", "Previous sentence", () => _app.Skip(-1)));
        // A single button toggles; Refresh swaps its shape and label to match the state.
        _pause = Control("IconPause", "Pause", _app.PauseOrResume);
        _transport.Children.Add(_pause);
        _transport.Children.Add(Control("IconForwardEnd", "Next sentence", () => _app.Skip(1)));
        _stop = Control("IconStop", "Stop", _app.Stop);
        _status = status;
        _icon = icon;

        // Docked children take space in the order they are added: the icon goes left, Stop goes to
        // the far right, and the transport sits just left of Stop. The status, added last, fills
        // what remains, so a long name is trimmed rather than pushing the buttons off the pill.
        var row = new DockPanel { Margin = new Thickness(14, 0, 10, 0) };
        DockPanel.SetDock(icon, System.Windows.Controls.Dock.Left);
        DockPanel.SetDock(_stop, System.Windows.Controls.Dock.Right);
        DockPanel.SetDock(_transport, System.Windows.Controls.Dock.Right);
        row.Children.Add(icon);
        row.Children.Add(_stop);
        row.Children.Add(_transport);
        row.Children.Add(status);

        var pill = new Border
        {
            CornerRadius = new System.Windows.CornerRadius(12),
            BorderThickness = new Thickness(1),
            Child = row,
            Margin = new Thickness(0),
        };
        pill.SetResourceReference(Border.BackgroundProperty, "Surface");
        pill.SetResourceReference(Border.BorderBrushProperty, "Rule");
        // DragMove throws unless the left button is down, so the press is checked first; the pill
        // can be dragged anywhere.
        pill.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
        };
        Content = pill;

        // The read-modify-write of the extended style keeps the bits already set on the window.
        // WS_EX_TOOLWINDOW keeps the window out of Alt+Tab.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
            SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);   // keep the pill out of captures/recordings
        };
    }

    // Near the top right of the monitor under the cursor, clear of the taskbar. Show without activating.
    public void ShowNearTopRight()
    {
        // Position is computed only when the window is hidden, so later calls leave a user-dragged
        // position alone but still refresh the content.
        if (!IsVisible)
        {
            Native.GetCursorPos(out var cursor);
            var hmon = MonitorFromPoint(cursor, 2 /* MONITOR_DEFAULTTONEAREST */);
            var info = new MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFO>() };
            GetMonitorInfo(hmon, ref info);
            // Show comes first because PresentationSource is null until the window has a source;
            // if it is null, the scale falls back to 1.0.
            Show();
            // work-area RECT is in device pixels; Left/Top are DIPs
            var dpi = System.Windows.PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            // Example: a work-area right edge of 2560 px at scale 1.5 gives 1706.67 DIPs, minus
            // 340 minus 16, so Left is about 1350.67. A work-area top of 0 px gives a Top of 12.
            Left = info.rcWork.Right / dpi - Width - 16;
            Top = info.rcWork.Top / dpi + 12;
        }
        Refresh();
    }

    public void Refresh()
    {
        // A single read, so every field below reflects the same state.
        var state = _app.Session.State;
        _icon.Text = state == ReadingState.Preparing ? "\uE721"       // Search
            : state == ReadingState.Paused ? "\uE769"                  // Pause
            : "\uE995";                                                // Volume
        // Checked in priority order: preparing, paused, queue, then the app name, and plain
        // "Reading" if none applies.
        _status.Text = state == ReadingState.Preparing ? "Finding the text…"
            : state == ReadingState.Paused ? "Paused"
            : _app.QueuePlaying is not null ? "Reading your queue"
            : _app.ReadingApp is { } appName ? $"Reading {appName}" : "Reading";

        // Shown only while speaking or paused; it is collapsed for Preparing, Idle and any other
        // state.
        _transport.Visibility = state is ReadingState.Speaking or ReadingState.Paused
            ? Visibility.Visible : Visibility.Collapsed;
        _pause.SetResourceReference(TagProperty, state == ReadingState.Paused ? "IconPlay" : "IconPause");
        // Stop stays available in every state but Idle, including Preparing, when the transport is
        // hidden.
        _stop.Visibility = state == ReadingState.Idle ? Visibility.Collapsed : Visibility.Visible;
        _pause.ToolTip = state == ReadingState.Paused ? "Resume" : "Pause";
        System.Windows.Automation.AutomationProperties.SetName(_pause,
            state == ReadingState.Paused ? "Resume" : "Pause");
    }

    #region Win32 — position on the taskbar-free desktop work area, and hide the pill from video capture / animated clips

    /// <summary>
    /// Sequential layout matches the native struct; cbSize must hold its size before GetMonitorInfo
    /// is called, as it is in ShowNearTopRight.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// GWL_EXSTYLE selects the extended style word that GetWindowLong and SetWindowLong read and
    /// write.
    /// </summary>
    const int GWL_EXSTYLE = -20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
    const uint WDA_EXCLUDEFROMCAPTURE = 0x11;   // WDA_EXCLUDEFROMCAPTURE, Windows 10 2004+

    [DllImport("user32.dll")] private static extern nint MonitorFromPoint(Native.POINT pt, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);
    [DllImport("user32.dll")] private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(nint hwnd, int index, int value);
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    #endregion
}
