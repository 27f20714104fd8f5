/*
 * Open keeps at most one review window alive through the static _open, which the Closed handler
 * clears. The constructor builds five star buttons. Each click stores its value in _stars and
 * calls Update, which redraws the glyphs and decides whether Send is enabled. Send_Click posts the
 * review through Feedback and, on success, sets _sent so the window cannot send again.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Nordaren.Core;

namespace Nordaren;

// Asks for a rating of one to five stars, with optional words, a first name and consent to show the
// review on the site, and sends it once.

public partial class ReviewWindow : Window
{
    private readonly AppSettings _settings;
    private int _stars;
    private bool _sent;

    private static ReviewWindow? _open;
    internal static void Open(AppController app, Window? owner)
    {
        if (_open != null) { _open.Activate(); return; }    // only one review window at a time
        _open = new ReviewWindow(app.Settings);
        if (owner != null && owner.IsVisible) _open.Owner = owner;
        else _open.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Clearing _open when the window closes lets the next Open build a fresh window instead of
        // activating a closed one.
        _open.Closed += (_, _) => _open = null;
        _open.Show();
        _open.Activate();
    }

    internal ReviewWindow(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();

        for (int i = 1; i <= 5; i++)
        {
            // A copy of i, so each click handler captures its own value from 1 to 5 rather than
            // the loop variable's final value of 6.
            int value = i;
            var star = new Button
            {
                Style = (Style)Resources["Star"],
                Content = new TextBlock { FontSize = 24, FontFamily = new FontFamily("Segoe UI Symbol") },
            };
            // Without a name a screen reader announces five buttons that only differ by a glyph.
            AutomationProperties.SetName(star, i == 1 ? "1 star" : $"{i} stars");
            star.Click += (_, _) => { _stars = value; Update(); };
            Stars.Children.Add(star);
        }
        Update();
    }

    internal int StarsChosen => _stars;

    private void Update()
    {
        for (int i = 0; i < Stars.Children.Count; i++)
        {
            var star = (TextBlock)((Button)Stars.Children[i]).Content;
            // i is zero-based, so with _stars = 3 the buttons at 0, 1 and 2 show filled and 3 and
            // 4 show hollow.
            star.Text = i < _stars ? "★" : "☆";
            star.SetResourceReference(TextBlock.ForegroundProperty, i < _stars ? "CoralText" : "TextSecondary");
        }
        StarsText.Text = _stars > 0 ? $"{_stars} out of 5" : "";
        SendButton.IsEnabled = _stars > 0 && !_sent;
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (_sent || _stars == 0) return;
        // Disabled for the await so a second click cannot post twice; the error path below turns
        // it back on for a retry.
        SendButton.IsEnabled = false;

        string? error = await Feedback.SendReviewAsync(Feedback.ReviewBody(
            _settings.InstallId, _stars, Words.Text, FirstName.Text, ShowOnSite.IsChecked == true));

        Result.Visibility = Visibility.Visible;
        // A non-null string from SendReviewAsync is the message shown to the user; null means the
        // review went through.
        if (error != null) { Result.Text = error; Result.SetResourceReference(Control.ForegroundProperty, "CoralText"); SendButton.IsEnabled = true; return; }

        _sent = true;
        SendButton.Content = "Sent";
        CloseButton.Content = "Close";
        Result.Text = "Thank you. The founder reads every review.";
        Result.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
