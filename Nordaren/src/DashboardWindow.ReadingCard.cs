using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Nordaren.Core;
using Microsoft.Win32;
using Windows.Media.SpeechSynthesis;
using Color = System.Windows.Media.Color;
using Orientation = System.Windows.Controls.Orientation;
using IOFile = System.IO.File;

namespace Nordaren;

/// <summary>The dashboard: the reading card and the queue, voices, pronunciation and settings pages.</summary>
public partial class DashboardWindow
{
    /// <summary>A text box with its button at the right.</summary>
    private UIElement KeyBox(string placeholder, string name, string button)
    {
        var group = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel row = new();

        TextBox box = new TextBox { Style = (Style)FindResource("Field"), Tag = placeholder };
        System.Windows.Automation.AutomationProperties.SetName(box, name);
        // The click is wired below instead, because the handler needs the box that is made above.
        Button go = Bordered(button, () => { });
        go.Margin = new Thickness(8, 0, 0, 0);
        // The button and Enter both take whatever is in the box, unchanged.
        go.Click += (_, _) => AddCode(box.Text);
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) AddCode(box.Text); };

        row.Children.Add(Docked(go, Dock.Right));
        row.Children.Add(box);
        group.Children.Add(row);
        // The key problem and the added-code message are read when the box is built, so they show
        // only after the page is rebuilt.
        if (_keyProblem != null) group.Children.Add(Text(_keyProblem, 12, brush: "CoralText"));
        if (_codeAdded != null) group.Children.Add(Text(_codeAdded, 12, brush: "TextSecondary"));
        return group;
    }

    /// <summary>The code, out of this window. It keeps the hours you bought, on any machine.</summary>
    private void CodeRow(StackPanel group)
    {
        string? code = License.CodeToCopy;
        // The row shows only when there is a code and either hours were bought or a code was
        // added; a plan key alone doesn't show it.
        if (code == null || (!License.EverBoughtHours && License.AddedCode == null)) return;

        DockPanel row = new() { Margin = new Thickness(0, 10, 0, 0) };
        // Declared before it is assigned so the click handler can change the button's own label.
        Button? copy = null;
        copy = Bordered("Copy code", () =>
        {
            try
            {
                // The clipboard can be held by another process; then setting it throws and the
                // label says it failed rather than crashing the window.
                System.Windows.Clipboard.SetText(code);
                copy!.Content = "Copied";
            }
            catch (ExternalException)
            {
                copy!.Content = "Couldn't copy";
            }
        });
        copy.ToolTip = "Your code holds the hours you bought. Paste it in Nordaren on another computer to use them there too.";
        row.Children.Add(Docked(copy, Dock.Right));
        row.Children.Add(new TextBlock { Text = "Hours you bought", VerticalAlignment = VerticalAlignment.Center });
        group.Children.Add(row);
    }

    /// <summary>One plan with how to get it, for the dashboard: the monthly and yearly choices side by side;
    /// <paramref name="note"/>, when given, is shown under the plan's name.</summary>
    private UIElement PlanRow(string name, int hours, (string Label, string Url) monthly, (string Label, string Url) yearly, int monthsFree, string? note)
    {
        StackPanel box = new();
        box.Children.Add(new TextBlock
        {
            Inlines =
            {
                new Run(name) { FontWeight = FontWeights.SemiBold, FontSize = 15 },
                new Run($"   {hours} premium hours a month, unlimited Windows voices") { Foreground = (Brush)FindResource("TextSecondary") }
            }
        });
        if (note != null) box.Children.Add(Text(note, 12, brush: "CoralText"));

        StackPanel pair = Row(Prominent(monthly.Label, () => Open(monthly.Url), large: false),
            Bordered($"{yearly.Label} ({monthsFree} months free)", () => Open(yearly.Url)));
        pair.Margin = new Thickness(0, 8, 0, 0);
        box.Children.Add(pair);
        return box;
    }

    private void RemoveKey()
    {
        MessageBoxResult answer = System.Windows.MessageBox.Show(this,
            "Remove the " + License.PlanName + " key from this PC?\n\n" +
            "Premium voices stop on this PC, and the subscription keeps running. To use it again, paste the key from your email (or use \u201cLost your key?\u201d).",
            "Nordaren", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        // Cancel, or closing the box, keeps the key.
        if (answer == MessageBoxResult.OK) License.Deactivate();
    }

    private List<PremiumVoice> _premiumVoices = new();
    private bool _loading = true;
    /// <summary>Words per minute of each voice at each speed.</summary>
    private readonly Dictionary<(string Voice, PacePreset Pace), int> _wpm = new();

    internal DashboardWindow(AppController app)
    {
        _app = app;
        InitializeComponent();
        Nordaren.AppIcon.Show(Logo, 22);

        // Most of it won't fit on a small screen, so the window can be shorter and narrower than designed for.
        System.Windows.Rect usable = System.Windows.SystemParameters.WorkArea;
        // Each limit is at most the work area less 40 pixels, so the window fits with a margin; on
        // a large screen the designed sizes stand. The minimums are lowered first so the smaller
        // Width and Height are not clamped back up by them.
        MinWidth = Math.Min(MinWidth, usable.Width - 40);
        MinHeight = Math.Min(MinHeight, usable.Height - 40);
        Width = Math.Min(Width, usable.Width - 40);
        Height = Math.Min(Height, usable.Height - 40);

        // The cached voice list is dropped first, so voices installed since the last opening show
        // up here.
        WindowsVoices.Forget();
        _voices = WindowsVoices.All
            // The voice's own name first, the rest of its label as the detail.
            .Select(v => { var parts = WindowsVoices.Label(v).Split(" · ", 2); return new VoiceItem(v.Id, parts[0], parts.Length > 1 ? parts[1] : "", false); })
            .ToList();
        // With no voices installed the pickers still hold one entry; its null id stands for the
        // default voice.
        if (_voices.Count == 0) _voices.Add(new VoiceItem(null, "Windows' default voice", "", false));
        VoiceBox.ItemsSource = _voices;
        SettingsVoiceBox.ItemsSource = _voices;

        ReadKeyBox.ItemsSource = ShortcutChoices(HotkeyCombo.ReadPresets);
        SaveKeyBox.ItemsSource = ShortcutChoices(HotkeyCombo.SavePresets);
        PauseKeyBox.ItemsSource = ShortcutChoices(HotkeyCombo.PausePresets);
        StopKeyBox.ItemsSource = ShortcutChoices(HotkeyCombo.StopPresets);
        PaceFirst.Text = PacePresets.Label(PacePresets.All[0]);
        PaceLast.Text = PacePresets.Label(PacePresets.All[^1]);
        NeverRead.Text = $"Never read (always on): password managers and Windows sign-in, {ExclusionPolicy.DefaultExcluded.Count} apps. " +
            "Password fields are never read.";
        Footer.Text = "Version " + Version + ". Nordaren stays in the tray, by the clock. Closing this window keeps it running.";

        var navs = new[] { (NavHome, HintHome), (NavQueue, HintQueue), (NavVoices, HintVoices),
                           (NavPronunciation, HintPronunciation), (NavSettings, HintSettings) };
        foreach (var (item, hint) in navs) { item.MouseEnter += (_, _) => hint.Visibility = Visibility.Visible;
                                             item.MouseLeave += (_, _) => hint.Visibility = Visibility.Collapsed; }

        PreviewKeyDown += PageShortcut_KeyDown;

        LoadSettings();
        // Cleared only after the settings are in the controls, so the change handlers that fire
        // while loading don't write those same values back.
        _loading = false;
        NavHome.IsChecked = true;
        Refresh();

        // Each source of change refreshes only what it touches: queue changes redraw the queue,
        // stats the home page, and app-wide changes everything. All three stop, and every handler
        // on the app is removed, when the window closes, so nothing redraws or keeps a closed window.
        QuietRefresh all = new QuietRefresh(Dispatcher, _app.Session, Refresh);
        QuietRefresh home = new QuietRefresh(Dispatcher, _app.Session, RefreshHome);
        QuietRefresh queue = new QuietRefresh(Dispatcher, _app.Session, RefreshQueue);
        _app.Changed += all.Ask;
        // Progress redraws the card directly, since it changes with every chunk and the card is
        // cheap to redraw.
        _app.Session.Progressed += RefreshCard;
        _app.Stats.Changed += home.Ask;
        _app.Queue.Changed += queue.Ask;
        // The bar is drawn in pixels, so it has to follow the width of the track, not the moments it redraws.
        ProgressTrack.SizeChanged += (_, _) => RefreshCard();
        // What was typed into the exclusions box and not yet applied is applied as the window closes.
        Closing += (_, _) => Exclusions_LostFocus(this, new RoutedEventArgs());
        Closed += (_, _) =>
        {
            all.Stop(); home.Stop(); queue.Stop();
            _app.Session.Progressed -= RefreshCard; _app.Changed -= all.Ask; _app.Stats.Changed -= home.Ask; _app.Queue.Changed -= queue.Ask;
        };
        SourceInitialized += (_, _) => RoundCorners();
        StateChanged += (_, _) => FitMaximized();
        // Bringing the window to the front tells the app you came back.
        Activated += (_, _) => _app.CameBack();
    }

    internal static string Version
    {
        get
        {
            Version? version = typeof(DashboardWindow).Assembly.GetName().Version;
            // Only three parts of the assembly version are shown; with no version it falls back to
            // 0.1.0.
            return version is null ? "0.1.0" : $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    internal static string KeyLabel(HoldKeyChoice? choice) => HoldKeyHook.Label(choice ?? HoldKeyHook.DefaultChoice);
    /// <summary>What you press to have it read: the hold key if it's on, else the read shortcut,
    /// else the default shortcut.</summary>
    private string ReadingKey => _app.Settings.HoldKeyEnabled
        ? _app.Settings.HoldKeyLabel
        : _app.ReadShortcutLabel ?? "Alt+Shift+R";

    /// <summary>Opens Settings at the button that chooses the reading key.</summary>
    internal void ShowReadingKey()
    {
        ShowPage(Page.Settings);
        // Scrolled to once the page has laid out.
        Dispatcher.BeginInvoke(new Action(() => ChooseKeyButton.BringIntoView()), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>Shows one of the pages by choosing its nav button.</summary>
    public void ShowPage(Page page)
    {
        RadioButton nav = page switch
        {
            Page.Queue => NavQueue,
            Page.Voices => NavVoices,
            Page.Pronunciation => NavPronunciation,
            Page.Settings => NavSettings,
            _ => NavHome
        };
        nav.IsChecked = true;
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        HomePage.Visibility = VisibleWhenChecked(NavHome);
        QueuePage.Visibility = VisibleWhenChecked(NavQueue);
        VoicesPage.Visibility = VisibleWhenChecked(NavVoices);
        PronunciationPage.Visibility = VisibleWhenChecked(NavPronunciation);
        SettingsPage.Visibility = VisibleWhenChecked(NavSettings);
        // The speeds are measured only when the Voices page is shown, not at every navigation.
        if (NavVoices.IsChecked == true) MeasurePaceAsync();
    }

    private void Refresh()
    {
        RefreshCard();
        RefreshHome();
        RefreshQueue();
        RefreshVoices();
        RefreshPronunciation();
        // Settings are reloaded on a full refresh, so controls follow changes made elsewhere, such
        // as from the tray.
        LoadSettings();
        RefreshPremium();
    }

    private void Feedback_Click(object sender, RoutedEventArgs e) => FeedbackWindow.Open(_app, this);

    private void RefreshCard()
    {
        ReadingSession session = _app.Session;
        // Any state but idle, including preparing and paused, counts as reading and shows the
        // active card.
        bool reading = session.State != ReadingState.Idle;
        IdleCard.Visibility = reading ? Visibility.Collapsed : Visibility.Visible;
        ActiveCard.Visibility = reading ? Visibility.Visible : Visibility.Collapsed;
        if (!reading)
        {
            IdleHint.Inlines.Clear();
            IdleHint.Inlines.Add(new Run("Point at text, hold"));
            IdleHint.Inlines.Add(Keycap(ReadingKey, true));
            return;
        }
        // A premium voice's own sample is a preview, not reading the app: say what's being heard.
        bool onVoiceTest = _app.PreviewingVoice != null;
        // A voice sample outranks the queue and the app name, so a preview is never labelled as
        // reading.
        ReadingTitle.Text = onVoiceTest ? "Playing a sample"
            : _app.QueuePlaying != null ? "Reading your queue"
            : _app.ReadingApp is { } sayingApp ? "Reading " + sayingApp : "Reading";
        // Preparing and paused come before the voice or source, whatever is being read.
        ReadingSub.Text = session.State == ReadingState.Preparing ? "Finding the text…"
            : session.State == ReadingState.Paused ? "Paused"
            : onVoiceTest ? VoiceName(_app.PreviewingVoice)
            : _app.ReadingHighlight ? "Your highlight" : "From the mouse";
        // The icon belongs to the app it's reading from. A voice test reads a sample, not from anywhere.
        ReadingIcon.Source = onVoiceTest ? null : AppNames.Icon(_app.ReadingAppId);
        ReadingIcon.Visibility = ReadingIcon.Source == null ? Visibility.Collapsed : Visibility.Visible;
        // Hidden, not collapsed, so the card's layout doesn't shift when speaking stops and
        // starts.
        Bars.Visibility = session.State == ReadingState.Speaking ? Visibility.Visible : Visibility.Hidden;
        bool paused = session.State == ReadingState.Paused;
        PauseButton.Tag = FindResource(paused ? "IconPlay" : "IconPause");
        PauseButton.ToolTip = paused ? "Resume" : "Pause";
        System.Windows.Automation.AutomationProperties.SetName(PauseButton, paused ? "Resume" : "Pause");
        int total = Math.Max(session.ChunkCount, 1);
        // Progress counts the chunk being spoken as done, except while preparing. E.g. chunk 2 of
        // 5 speaking gives (2+1)/5 = 0.6; preparing chunk 2 gives 2/5 = 0.4. The count is floored
        // at 1 so zero chunks can't divide by zero.
        double progress = (session.CurrentChunk + (session.State == ReadingState.Preparing ? 0 : 1.0)) / total;
        // Capped at the full track, and never narrower than 4 pixels so a just-started reading
        // still shows a sliver.
        ProgressFill.Width = Math.Max(4, ProgressTrack.ActualWidth * Math.Min(progress, 1));
    }

    private string VoiceName(string? id) =>
        _voices.FirstOrDefault(v => v.Id == (string.IsNullOrEmpty(id) ? WindowsVoices.Find(null)?.Id : id))?.Name
        ?? "Windows voice";

    private void Pause_Click(object sender, RoutedEventArgs e) => _app.PauseOrResume();
    private void Stop_Click(object sender, RoutedEventArgs e) => _app.Stop();

    private void Previous_Click(object sender, RoutedEventArgs e) => _app.Skip(-1);
    private void Next_Click(object sender, RoutedEventArgs e) => _app.Skip(1);

    /// <summary>Switch voice quickly. Your language's voices on top: usually there are several per
    /// language, and this is the one you're choosing between while reading.</summary>
    private void QuickVoice_Click(object sender, RoutedEventArgs e)
    {
        QuickVoiceList.Children.Clear();
        string? current = CurrentVoiceId;
        // The display name of the UI culture, as a voice's detail would spell it, is what marks
        // your language's voices.
        string language = new System.Globalization.CultureInfo(System.Globalization.CultureInfo.CurrentUICulture.Name).DisplayName;
        bool premiumActive = _app.PremiumReady;
        // Your language's voices first and at most ten in all; the sort is stable, so each group
        // keeps the list's order.
        foreach (VoiceItem v in _voices.OrderByDescending(v => v.HasLanguage(language)).Take(10))
        {
            // While premium is on, no Windows voice gets the tick; the premium row has it instead.
            bool chosen = !premiumActive && v.Id == current;
            Button option = new()
            {
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                Template = RowTemplate(Color.FromArgb(0x14, 255, 255, 255))
            };
            DockPanel inner = new() { Margin = new Thickness(8, 6, 8, 6) };
            inner.Children.Add(Docked(new TextBlock { Text = chosen ? "\uE73E" : "", Width = 18, FontSize = 12,
                FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont"),
                Foreground = (Brush)FindResource("Coral"), VerticalAlignment = VerticalAlignment.Center }, Dock.Left));
            inner.Children.Add(new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = v.Name, FontSize = 13, FontWeight = chosen ? FontWeights.SemiBold : FontWeights.Normal, Foreground = (Brush)FindResource("OnInkD") },
                    new TextBlock { Text = v.Detail, FontSize = 11.5, Foreground = (Brush)FindResource("OnInk2") }
                }
            });
            option.Content = inner;
            System.Windows.Automation.AutomationProperties.SetName(option, v.ToString());
            // Both pickers are set, so the settings and home page agree; their change handlers
            // save the choice.
            option.Click += (_, _) => { SettingsVoiceBox.SelectedItem = v; VoiceBox.SelectedItem = v; QuickVoicePopup.IsOpen = false; };
            QuickVoiceList.Children.Add(option);
        }
        // The voice you pay for, when there is one to pick.
        if (License.Route != null && _app.Settings.PremiumVoiceId != null)
        {
            QuickVoiceList.Children.Add(new Border { Height = 1, Margin = new Thickness(8, 4, 8, 4),
                Background = new SolidColorBrush(Color.FromArgb(0x1F, 255, 255, 255)) });
            Button premium = new()
            {
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                Template = RowTemplate(Color.FromArgb(0x14, 255, 255, 255))
            };
            DockPanel inner = new() { Margin = new Thickness(8, 6, 8, 6) };
            inner.Children.Add(Docked(new TextBlock { Text = premiumActive ? "\uE73E" : "", Width = 18, FontSize = 12,
                FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont"),
                Foreground = (Brush)FindResource("Coral"), VerticalAlignment = VerticalAlignment.Center }, Dock.Left));
            inner.Children.Add(new TextBlock { Text = PremiumName + " (Premium)", FontSize = 13,
                FontWeight = premiumActive ? FontWeights.SemiBold : FontWeights.Normal, Foreground = (Brush)FindResource("OnInkD") });
            premium.Content = inner;
            System.Windows.Automation.AutomationProperties.SetName(premium, PremiumName + " (Premium)");
            // Picking it only turns premium on; the voice used is the one already set in settings.
            premium.Click += (_, _) => { _app.SetPremiumEnabled(true); QuickVoicePopup.IsOpen = false; };
            QuickVoiceList.Children.Add(premium);
        }
        QuickVoicePopup.IsOpen = true;
    }

    /// <summary>The premium switch on the home page; ignored while the settings are being loaded.</summary>
    private void QuickPremium_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked can be null for a three-state toggle; only true turns premium on.
        if (!_loading) _app.SetPremiumEnabled(QuickPremium.IsChecked == true);
    }

    /// <summary>Sets the side an element docks to inside a DockPanel and returns the element.</summary>
    private static T Docked<T>(T element, Dock dock) where T : UIElement
    { DockPanel.SetDock(element, dock); return element; }

    /// <summary>A plain button whose whole row is the button: no shape, only the given colour on hover.</summary>
    private static ControlTemplate RowTemplate(Color hover)
    {
        ControlTemplate template = new(typeof(Button));
        // The border is named so the hover trigger can set its background by that name.
        FrameworkElementFactory edge = new(typeof(Border), "b");
        edge.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        // A transparent background, not none, so the whole row takes the mouse and the hover shows
        // anywhere on it.
        edge.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        edge.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        template.VisualTree = edge;
        System.Windows.Trigger t = new() { Property = IsMouseOverProperty, Value = true };
        t.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(hover), "b"));
        template.Triggers.Add(t);
        return template;
    }

    /// <summary>A small flat menu under a button, in the window's own colours. A "-" label draws a rule.</summary>
    private void ShowMenu(FrameworkElement target, IEnumerable<(string Label, Action Run)> items)
    {
        StackPanel panel = new();
        // StaysOpen false closes the menu on any click outside it; a new popup is made on every
        // call.
        Popup popup = new()
        {
            PlacementTarget = target, Placement = PlacementMode.Bottom, StaysOpen = false,
            AllowsTransparency = true, VerticalOffset = 4
        };
        foreach ((string label, Action run) in items)
        {
            if (label == "-")
                panel.Children.Add(new Border { Style = (Style)FindResource("RowRule"), Margin = new Thickness(4, 4, 4, 4) });
            else
            {
                Button choice = new()
                {
                    Cursor = System.Windows.Input.Cursors.Hand,
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                    Template = RowTemplate(((SolidColorBrush)FindResource("Rule")).Color),
                    Content = new TextBlock { Text = label, Margin = new Thickness(10, 6, 10, 6), FontSize = 13.5 }
                };
                choice.SetResourceReference(ForegroundProperty, "TextPrimary");
                // The menu closes before the action runs, so an action that opens a window or
                // dialog isn't covered by it.
                choice.Click += (_, _) => { popup.IsOpen = false; run(); };
                panel.Children.Add(choice);
            }
        }
        Border frame = new()
        {
            CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Padding = new Thickness(4), MinWidth = 220,
            Child = panel
        };
        // Resource references, not copies, so the menu follows a theme change while it is open.
        frame.SetResourceReference(Border.BackgroundProperty, "Surface");
        frame.SetResourceReference(Border.BorderBrushProperty, "Rule");
        popup.Child = frame;
        popup.IsOpen = true;
    }

    /// <summary>The Windows voice the settings point to.</summary>
    private string? CurrentVoiceId => WindowsVoices.Find(_app.Settings.VoiceId)?.Id;
}
