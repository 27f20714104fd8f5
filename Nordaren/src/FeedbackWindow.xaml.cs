/*
 * Lets the user pick a problem, add an optional note and email, and send the report through
 * Feedback. The constructor chooses a default problem from the last reading and adds a radio
 * button per offered problem; each radio, text change and checkbox click calls Update, which
 * refreshes the hint, the sentence controls and the "Sent:" summary. Send_Click builds the body
 * with ReportBody, shows the error or a thank-you, and on success closes after a pause. Open keeps
 * the static instance so a second call brings the existing window forward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Nordaren;

/// <summary>“What did you say?” and the other reports.</summary>
public partial class FeedbackWindow : Window
{
    readonly AppSettings _settings;
    readonly LastReading? _reading;
    Feedback.Problem _problem;
    /// <summary>
    /// Set only once the server accepts, so clicks during the closing pause do nothing.
    /// </summary>
    bool _sent;

    /// <summary>
    /// One window at a time; cleared when it closes so the next Open creates a fresh one.
    /// </summary>
    static FeedbackWindow? _open;

    internal FeedbackWindow(AppSettings settings, LastReading? reading)
    {
        _settings = settings;
        _reading = reading;
        InitializeComponent();
        // No reading defaults to Idea; an origin beginning with "failed" (ordinal, case-sensitive)
        // defaults to NothingRead; anything else to ReadInterface.
        _problem = reading is null ? Feedback.Problem.Idea
            : reading.Origin.StartsWith("failed", StringComparison.Ordinal) ? Feedback.Problem.NothingRead
            : Feedback.Problem.ReadInterface;

        Heading.Text = reading is null ? "Tell us what to fix" : "What went wrong?";
        // Only "highlight" and "queue" are named; any other mode is described as from mouse.
        Context.Text = reading is null ? "Problems, ideas and complaints all help. The founder reads every one."
            : $"About the last reading: {reading.AppName}, {(reading.Mode == "highlight" ? "your highlight" : reading.Mode == "queue" ? "your queue" : "from mouse")}, {Ago(reading.Date)}";

        // Without a reading only Voice, Idea and Other are listed, which still includes the
        // default Idea, so one button starts checked.
        foreach (var p in Enum.GetValues<Feedback.Problem>().Where(p => reading is not null || !Feedback.NeedsReading(p)))
        {
            var radio = new System.Windows.Controls.RadioButton
            {
                Content = Feedback.Label(p),
                GroupName = "Problem",
                IsChecked = p == _problem
            };
            // Each iteration has its own p, so each radio sets the problem it shows.
            radio.Checked += (_, _) => { _problem = p; Update(); };
            Problems.Children.Add(radio);
        }
        Sentence.Text = reading?.FirstSentence is { } s ? "“" + s + "”" : "";
        Update();
    }

    internal static void Open(AppController app, Window? owner)
    {
        if (_open is not null) { _open.Activate(); return; }
        _open = new FeedbackWindow(app.Settings, app.Last);
        // An owner is used only while visible; otherwise the window opens centred on screen.
        if (owner is not null && owner.IsVisible) _open.Owner = owner;
        else _open.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _open.Closed += (_, _) => _open = null;
        _open.Show();
        _open.Activate();
    }

    static string Ago(DateTime d)
    {
        // Minutes are truncated, so 59.9 minutes reads "59 minutes ago"; an hour or more shows the
        // clock time without a date, and a future time gives a negative count that reads "just
        // now".
        var m = (int)(DateTime.Now - d).TotalMinutes;
        return m < 1 ? "just now" : m == 1 ? "1 minute ago" : m < 60 ? $"{m} minutes ago" : d.ToString("t");
    }

    void Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => Update();
    void Changed_Click(object sender, RoutedEventArgs e) => Update();

    void Update()
    {
        // Returns while the window is still loading and the named controls may not exist yet.
        if (!IsInitialized || WhatsSent is null) return;
        var wantsSentence = Feedback.NeedsReading(_problem) && _reading is not null;
        Note.Tag = _problem == Feedback.Problem.Idea ? "What would make Nordaren better for you?" : "What happened? (optional, but it helps a lot)";
        IncludeSentence.Visibility = wantsSentence && _reading?.FirstSentence is not null ? Visibility.Visible : Visibility.Collapsed;
        SentenceBox.Visibility = IncludeSentence.Visibility == Visibility.Visible && IncludeSentence.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

        var parts = new List<string>();
        // Mirrors ReportBody: app and origin go out only when the reading is attached.
        if (wantsSentence) parts.AddRange(["the app", "how the text was found"]);
        parts.AddRange(["what you picked", "the app version"]);
        if (Note.Text.Trim().Length > 0) parts.Add("your note");
        if (wantsSentence && IncludeSentence.IsChecked == true) parts.Add("that sentence");
        // Same '@' test as ReportBody; trimming never removes '@', so the summary matches what is
        // sent.
        var hasEmail = Email.Text.Contains('@');
        if (hasEmail) parts.Add("your email, so we can reply");
        WhatsSent.Text = "Sent: " + string.Join(", ", parts) + "." + (hasEmail ? "" : " Anonymous: no account or email.");
    }

    async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (_sent) return;
        SendButton.IsEnabled = false;
        // Passing a null reading for Voice, Idea and Other makes ReportBody use its fallbacks, so
        // the last reading is never attached to those.
        var wants = Feedback.NeedsReading(_problem);
        var error = await Feedback.SendAsync(Feedback.ReportBody(_settings.InstallId,
            wants ? _reading : null, _problem, Note.Text,
            wants && IncludeSentence.IsChecked == true, Email.Text));
        Result.Visibility = Visibility.Visible;
        if (error is not null)
        {
            Result.Text = error;
            Result.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "CoralText");
            // Re-enabled only on failure, so the user can retry.
            SendButton.IsEnabled = true;
            return;
        }
        _sent = true;
        SendButton.Content = "Sent";
        Result.Text = Email.Text.Contains('@') ? "Thanks. We read every one, and we’ll reply by email." : "Thanks. Reports like this make reading better for everyone.";
        // The button stays disabled and _sent stays true while the thanks is shown for 1.4 seconds
        // before closing.
        await System.Threading.Tasks.Task.Delay(1400);
        Close();
    }

    void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
