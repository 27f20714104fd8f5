/*
 * Shows one transient notice at the bottom-right corner of the work area, optionally with
 * clickable links. Each static Show call closes the notice on screen and opens a new one, which it
 * tracks in _current. The window fades in once its content has rendered and starts a timer of 4
 * seconds, or 12 when it has links. When the timer ticks, the window fades out and closes. With
 * links, hovering stops the timer, and clicking a link closes the notice before running that
 * link's action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Nordaren;

/// <summary>
/// Toast-style notice pinned above the system tray. Non-activating, and click-through
/// unless it carries links, so it never steals focus from the app being narrated.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class NoticeWindow : Window
{
    private static NoticeWindow? _current;

    public static void Show(string message) =>
        Show(message, Array.Empty<(string Label, Action Click)>());

    /// <summary>
    /// A null label or a null callback gives a notice with no links, so it stays click-through and
    /// uses the short timeout.
    /// </summary>
    public static void Show(string message, string action, Action onAction) =>
        Show(message, action == null || onAction == null
            ? Array.Empty<(string Label, Action Click)>()
            : new[] { (action, onAction) });

    public static void Show(string message, IReadOnlyList<(string Label, Action Click)> links)
    {
        // A new notice replaces the one on screen rather than stacking.
        _current?.Close();
        _current = new NoticeWindow(message, links);
        _current.Show();
    }

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(4) };
    private readonly bool _clickable;

    /// <summary>Link labels in display order.</summary>
    internal IReadOnlyList<string> Links { get; }

    internal static NoticeWindow? Current => _current;

    private NoticeWindow(string message, IReadOnlyList<(string Label, Action Click)> links)
    {
        // _clickable decides the longer timeout, the hover handlers and whether
        // OnSourceInitialized makes the window click-through.
        _clickable = links.Count > 0;
        Links = links.Select(l => l.Label).ToList();
        if (_clickable)
        {
            _timer.Interval = TimeSpan.FromSeconds(12);
        }

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false; // never steals focus, even when clicked
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Focusable = false;
        // The window starts invisible, and OnContentRendered animates it up to full opacity.
        Opacity = 0;

        var dark = Theme.IsDark;
        var text = new StackPanel { MaxWidth = 330 };
        text.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
            Foreground = new SolidColorBrush(dark ? Color.FromRgb(242, 242, 242) : Color.FromRgb(27, 31, 42)),
        });
        if (_clickable)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            foreach (var (label, act) in links)
            {
                var link = new Hyperlink(new Run(label))
                {
                    Foreground = new SolidColorBrush(dark ? Color.FromRgb(255, 148, 130) : Color.FromRgb(194, 65, 48)),
                    TextDecorations = null,
                    Cursor = Cursors.Hand,
                };
                link.Click += (_, _) =>
                {
                    // Closing first means the notice is already gone when the action runs, so an
                    // action that shows a new notice does not have that notice closed by this one.
                    Close();
                    act();
                };
                row.Children.Add(new TextBlock(link)
                {
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, row.Children.Count < links.Count - 1 ? 18 : 0, 0),
                    FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
                });
            }

            text.Children.Add(row);
            // Pause while the user is reading or about to click.
            MouseEnter += (_, _) => { _timer.Stop(); BeginAnimation(OpacityProperty, null); Opacity = 1; };
            // Leaving starts a fresh full interval. The enter handler clears any running fade-out
            // because an active animation overrides the local Opacity of 1, and its Completed
            // handler would still close the window.
            MouseLeave += (_, _) => _timer.Start();
        }

        Content = new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(dark ? Color.FromRgb(43, 47, 58) : Color.FromRgb(255, 255, 255)),
            BorderBrush = new SolidColorBrush(dark ? Color.FromArgb(0x40, 255, 255, 255) : Color.FromArgb(0x30, 0, 0, 0)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(12),
            MaxWidth = 380,
            Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = 0.25 },
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Border
                    {
                        // This thin accent bar uses one fixed colour in both themes.
                        Width = 4,
                        CornerRadius = new CornerRadius(2),
                        Margin = new Thickness(0, 2, 12, 2),
                        Background = new SolidColorBrush(Color.FromRgb(242, 107, 91)),
                    },
                    text,
                },
            },
        };

        // A tick starts the fade-out rather than closing the window at once.
        _timer.Tick += (_, _) => FadeOut();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The native handle exists only after the source is initialized, so the extended styles
        // are set here rather than in the constructor.
        var handle = new WindowInteropHelper(this).Handle;
        // OR-ing keeps the existing styles. WS_EX_NOACTIVATE stops clicks from activating the
        // window, and WS_EX_TOOLWINDOW keeps it out of Alt+Tab.
        var exStyle = Native.GetWindowLongPtr(handle, Native.GWL_EXSTYLE)
            | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW;
        // Click-through when nothing on it needs the click.
        if (!_clickable) exStyle |= Native.WS_EX_TRANSPARENT;
        Native.SetWindowLongPtr(handle, Native.GWL_EXSTYLE, exStyle);
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        var area = SystemParameters.WorkArea;
        // ActualWidth and ActualHeight are known only after SizeToContent layout, so placement
        // waits for rendering, leaving a 4-unit gap from the work area's corner.
        Left = area.Right - ActualWidth - 4;
        Top = area.Bottom - ActualHeight - 4;
        BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(150)));
        // The 150 ms fade-in runs within the timeout, not before it.
        _timer.Start();
    }

    private void FadeOut()
    {
        _timer.Stop();
        // The 400 ms fade to transparent ends in Close, which reaches OnClosed.
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(400));
        fade.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fade);
    }

    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        // The reference is cleared only if it still points to this window, so an older notice that
        // closes late cannot erase a newer one.
        if (ReferenceEquals(_current, this)) _current = null;
        base.OnClosed(e);
    }
}
