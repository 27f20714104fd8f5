using System.Windows;

namespace Nordaren;

/// <summary>The first-run guide: the reading key and shortcut as they are set now, and a line to try them on.</summary>
public partial class SetupWindow : Window
{
    readonly AppController _app;

    /// <summary>
    /// Only one guide exists at a time; it is cleared when that window closes.
    /// </summary>
    static SetupWindow? _open;

    SetupWindow(AppController app)
    {
        _app = app;
        InitializeComponent();
        var settings = app.Settings;
        var shortcut = app.ReadShortcutLabel;
        var lines = new List<string>();
        if (settings.HoldKeyEnabled)
        {
            lines.Add($"Point at any text and hold {settings.HoldKeyLabel}: reading starts there. Let go to stop.");
        }

        if (shortcut is not null)
        {
            lines.Add($"{(settings.HoldKeyEnabled ? "Or point" : "Point")} and press {shortcut}; press it again to stop.");
        }

        lines.Add("Highlight text first to hear only the highlight.");
        Steps.Text = string.Join("\n\n", lines);
    }

    internal static void Open(AppController app)
    {
        if (_open is not null) { _open.Activate(); return; }
        _open = new SetupWindow(app);
        _open.Closed += (_, _) => _open = null;
        _open.Show();
        _open.Activate();
    }

    void TryIt_Click(object sender, RoutedEventArgs e) => _app.Say(TryLine.Text);

    void Done_Click(object sender, RoutedEventArgs e) { _app.Usage.Step(Core.UsagePolicy.SetupDone); Close(); }
}
