/*
 * Backs the Voices, Settings and Pronunciation pages of the dashboard. Handlers write the user's
 * choices into _app.Settings, save them, and then call _app.ApplySettings or rebuild the affected
 * part of the page. While code fills controls it sets _loading, and the selection handlers return
 * early when it is set, so filling a control is not taken as a user choice; RefreshVoices and
 * LoadSettings restore the flag's previous value instead of clearing it. Words-per-minute figures
 * are cached in _wpm by voice id and pace, filled by MeasurePaceAsync and Measure_Click and read
 * by LoadSettings for the pace labels. Voice rows, per-app voice rules and pronunciation fixes are
 * built in code, with a RowRule border between rows.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Nordaren.Core;
using Microsoft.Win32;

namespace Nordaren;

/// <summary>The Voices, Settings and Pronunciation pages: the daily controls (pick a voice, preview it, what's read).</summary>
public partial class DashboardWindow : Window
{
    /// <summary>
    /// Sets the main voice id first. If premiumOff is set while premium is on,
    /// SetPremiumEnabled(false) is called instead of saving and refreshing here. Either way the
    /// pace figure for the new voice is then measured without waiting, since MeasurePaceAsync
    /// catches and logs pace-meter failures itself.
    /// </summary>
    private void SetVoice(string id, bool premiumOff = false)
    {
        _app.Settings.VoiceId = id;
        if (premiumOff && _app.Settings.PremiumEnabled)
        {
            _app.SetPremiumEnabled(false);
        }
        else
        {
            _app.Settings.Save();
            Refresh();
        }
        _ = MeasurePaceAsync();
    }

    /// <summary>
    /// True for a subscriber, or on trial while premium time is not used up; it decides whether
    /// RefreshVoices lists premium voices at all.
    /// </summary>
    private bool PremiumAvailable => License.IsSubscribed || (License.OnTrial && !License.PremiumUsedUp);

    /// <summary>
    /// The quick VoiceBox mixes premium and Windows voices. A premium item that matches a known
    /// premium voice is used directly. One that doesn't (the saved id that RefreshVoices lists
    /// under PremiumName) only switches premium on. Picking a Windows voice turns premium off, and
    /// picking the current one does nothing unless premium is on.
    /// </summary>
    private void VoiceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || VoiceBox.SelectedItem is not VoiceItem v) return;
        if (v.Premium)
        {
            var p = _premiumVoices.FirstOrDefault(p => p.Id == v.Id);
            if (p is not null) _app.UsePremiumVoice(p);
            else _app.SetPremiumEnabled(true);
            return;
        }
        if (v.Id == CurrentVoiceId && !_app.Settings.PremiumEnabled) return;
        SetVoice(v.Id, premiumOff: true);
    }

    /// <summary>
    /// Unlike the quick VoiceBox, this picker changes the main voice but leaves premium as it is.
    /// </summary>
    private void SettingsVoice_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || SettingsVoiceBox.SelectedItem is not VoiceItem v || v.Id == CurrentVoiceId) return;
        SetVoice(v.Id, premiumOff: false);
    }

    /// <summary>
    /// An unchanged pace returns early, so no save or measurement happens when the slider rounds
    /// back to the preset already set. LoadSettings then refreshes the pace controls.
    /// </summary>
    private void SetPace(PacePreset pace)
    {
        if (pace == _app.Settings.PaceValue) return;
        _app.Settings.PaceValue = pace;
        _app.Settings.Save();
        LoadSettings();
        _ = MeasurePaceAsync();
    }

    private void Pace_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider works in the preset's integer values, as LoadSettings writes them, so a drag
        // to 2.6 rounds to 3 and becomes that preset.
        if (!_loading) SetPace((PacePreset)(int)Math.Round(((Slider)sender).Value));
    }

    private void PaceBox_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading && PaceBox.SelectedItem is Choice<PacePreset> p) SetPace(p.Value);
    }

    private void TryIt_Click(object sender, RoutedEventArgs e)
        => _app.PlaySample(_app.Settings.VoiceId, _app.Settings.PaceValue);

    /// <summary>Measures (if it isn't cached) and shows how fast the current combination reads.</summary>
    private async Task MeasurePaceAsync()
    {
        // The key is captured before the await so the result is cached under the pair it was
        // measured for. A failed measurement caches nothing and leaves the label as it was, so a
        // later call tries again.
        var key = (CurrentVoiceId, _app.Settings.PaceValue);
        if (!_wpm.ContainsKey(key))
        {
            try { _wpm[key] = await PaceMeter.WordsPerMinuteAsync(key.Item1, key.Item2); }
            catch (Exception ex) { Log.Error("pace meter", ex); return; }
        }
        // Only show it if it's still what's selected.
        if ((CurrentVoiceId, _app.Settings.PaceValue) == key)
            PaceWpm.Text = $"{_wpm[key]} words a minute";
    }

    /// <summary>
    /// The _measuring flag and the disabled button keep a second run from starting. Every preset is
    /// measured in turn, overwriting cached figures. A failure ends the loop but keeps the figures
    /// already stored. CurrentVoiceId is read at each step, so a voice change mid-run files the
    /// remaining paces under the new voice.
    /// </summary>
    private async void Measure_Click(object sender, RoutedEventArgs e)
    {
        if (_measuring) return;
        _measuring = true;
        MeasureButton.Content = "Measuring…";
        MeasureButton.IsEnabled = false;
        try
        {
            foreach (var pace in PacePresets.All)
                _wpm[(CurrentVoiceId, pace)] = await PaceMeter.WordsPerMinuteAsync(CurrentVoiceId, pace);
        }
        catch (Exception ex) { Log.Error("pace meter", ex); }
        _measuring = false;
        MeasureButton.Content = "Measure Words per Minute";
        MeasureButton.IsEnabled = true;
        LoadSettings();
    }

    /// <summary>
    /// Builds the quick list with premium voices first (when available), sorted by name, then the
    /// Windows voices. It selects in both pickers, refreshes the caption and subtitle, and rebuilds
    /// the voice rows and the per-app rules.
    /// </summary>
    private void RefreshVoices()
    {
        string current = CurrentVoiceId;
        var s = _app.Settings;
        var all = new List<VoiceItem>();
        if (PremiumAvailable)
        {
            string? chosen = s.PremiumVoiceId;
            // A saved premium voice missing from _premiumVoices is still listed, under
            // PremiumName, so the selection below can land on it.
            if (chosen is not null && _premiumVoices.All(p => p.Id != chosen))
                all.Add(new VoiceItem(chosen, PremiumName, "", Premium: true));
            all.AddRange(_premiumVoices
                .OrderBy(p => p.Name, StringComparer.CurrentCulture)
                .Select(p => new VoiceItem(p.Id, p.Short, "", Premium: true)));
        }
        all.AddRange(_voices);
        bool wasLoading = _loading;
        _loading = true;
        // The list is replaced only when its items differ by VoiceItem equality, so a refresh with
        // the same voices keeps the existing list in place.
        if (VoiceBox.ItemsSource is not List<VoiceItem> shown || !shown.SequenceEqual(all))
            VoiceBox.ItemsSource = all;
        var models = (List<VoiceItem>)VoiceBox.ItemsSource;
        // Selection order: the saved premium voice when premium is available and enabled, then the
        // current Windows voice, then the first Windows voice.
        var selectTop = PremiumAvailable && s.PremiumEnabled ? s.PremiumVoiceId : null;
        VoiceBox.SelectedItem = (selectTop is not null ? models.FirstOrDefault(v => v.Premium && v.Id == selectTop) : null)
            ?? _voices.FirstOrDefault(v => v.Id == current) ?? _voices[0];
        SettingsVoiceBox.SelectedItem = _voices.FirstOrDefault(v => v.Id == current) ?? _voices[0];
        _loading = wasLoading;

        if (_app.PremiumReady)
        {
            QuickVoiceName.Text = PremiumName;
            int? minutes = License.Premium?.MinutesLeft;
            // For example, 125 minutes shows "Premium, 2 h 5 min left", 45 shows "Premium, 45 min
            // left", and null shows "Premium voice".
            QuickVoiceCaption.Text = minutes switch
            {
                null => "Premium voice",
                0 => "Premium time used up",
                _ => "Premium, " + (minutes >= 60 ? $"{minutes / 60} h {minutes % 60} min left" : $"{minutes} min left"),
            };
        }
        else
        {
            QuickVoiceName.Text = VoiceName(current);
            QuickVoiceCaption.Text = "Windows voice";
        }
        AutomationProperties.SetName(QuickVoiceButton, "Voice: " + QuickVoiceName.Text);
        // A last voice id that starts with "premium:" has those 8 characters cut off before
        // LastPremiumName looks it up; any other id is named as a Windows voice.
        VoicesSubtitle.Text = _app.LastVoiceId is { } u
            ? "Last reading used " + (u.StartsWith("premium:", StringComparison.Ordinal) ? LastPremiumName(u[8..]) : VoiceName(u)) + "."
            : "Pick a voice and a speed.";

        string? playingVoice = _app.PreviewingVoice;
        // Only while the session is speaking a preview does a row get the playing marker. An empty
        // previewing id is resolved through WindowsVoices.Find(null) to a concrete voice id.
        string? sampleId = playingVoice is not null && _app.Session.State == ReadingState.Speaking
            ? (playingVoice.Length == 0 ? WindowsVoices.Find(null)?.Id : playingVoice) : null;
        VoiceRows.Children.Clear();
        for (int i = 0; i < _voices.Count; i++)
        {
            if (i > 0) VoiceRows.Children.Add(new Border { Style = (Style)FindResource("RowRule") });
            var v = _voices[i];
            VoiceRows.Children.Add(VoiceRow(v, v.Id == current, v.Id == sampleId));
        }
        RefreshAppVoices();
    }

    /// <summary>
    /// The whole row is one button that selects the voice without touching premium. The playing row
    /// shows PlayingBars in place of the preview button.
    /// </summary>
    private UIElement VoiceRow(VoiceItem v, bool selected, bool playing)
    {
        // The speaker icon doubles as a preview button: tap it to hear the voice, this one or that one.
        FrameworkElement icon = !playing
            ? SymbolButton("PlayCircleShape", "Preview " + v.Name, () => _app.PlaySample(v.Id, _app.Settings.PaceValue))
            : new PlayingBars { Width = 24 };
        var content = new Button { Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Template = PaperRowTemplate() };
        var row = new DockPanel { Margin = new Thickness(0, 9, 0, 9) };
        row.Children.Add(Docked(RadioMark(selected), Dock.Left));
        row.Children.Add(Docked(icon, Dock.Right));
        row.Children.Add(new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Children = { new TextBlock { Text = v.Name, FontWeight = selected ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal },
                         new TextBlock { Text = v.Detail, FontSize = 12, Foreground = (Brush)FindResource("TextSecondary") } } });
        content.Content = row;
        // A resource reference, not a fixed brush, so the text colour follows changes to the
        // TextPrimary resource.
        content.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
        // The automation name is the VoiceItem's string form, with ", selected" added for the
        // current voice.
        AutomationProperties.SetName(content, $"{v}{(selected ? ", selected" : "")}");
        content.Click += (_, _) => SetVoice(v.Id, premiumOff: false);
        return content;
    }

    /// <summary>
    /// Reaches into the symbol as Viewbox, then Canvas, then its first Path, and binds that path's
    /// stroke to the button's Foreground, so the icon takes whatever foreground the IconButton
    /// style gives the button. A symbol built any other way makes these casts throw.
    /// </summary>
    private Button SymbolButton(string shape, string label, Action act)
    {
        var b = IconButton("", label, act);
        var g = Symbol(shape, "TextSecondary", false, 17);
        ((System.Windows.Shapes.Path)((Canvas)((Viewbox)g).Child).Children[0]).SetBinding(System.Windows.Shapes.Shape.StrokeProperty,
            new System.Windows.Data.Binding("Foreground") { Source = b });
        b.Content = g;
        return b;
    }

    private Button IconButton(string glyph, string label, Action act)
    {
        var b = new Button { Style = (Style)FindResource("IconButton"), Content = glyph, ToolTip = label };
        AutomationProperties.SetName(b, label);
        // Marking Click handled stops it bubbling to an enclosing row button, so pressing preview
        // or remove inside a row doesn't also select that row.
        b.Click += (_, e) => { e.Handled = true; act(); };
        return b;
    }

    /// <summary>
    /// A 16-pixel ring, coral and thicker when selected, with an 8-pixel coral dot inside it.
    /// </summary>
    private UIElement RadioMark(bool selected)
    {
        var mark = new Grid { Width = 16, Height = 16, Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Children = { new Ellipse { Stroke = (Brush)FindResource(selected ? "Coral" : "TextSecondary"),
                StrokeThickness = selected ? 1.6 : 1.2 } } };
        if (selected) mark.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = (Brush)FindResource("Coral") });
        return mark;
    }

    /// <summary>A list row with no button chrome of its own.</summary>
    private static ControlTemplate PaperRowTemplate()
    {
        var t = new ControlTemplate(typeof(Button));
        var b = new FrameworkElementFactory(typeof(Border), "b");
        // A transparent background, unlike none at all, lets clicks anywhere in the row reach the
        // button.
        b.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        b.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        t.VisualTree = b;
        return t;
    }

    private void SpeechSettings_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute is needed to hand the ms-settings URI to the shell rather than run it as
        // a program; a failure is only logged.
        try { Process.Start(new ProcessStartInfo("ms-settings:speech") { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("open speech settings", ex); }
    }

    /// <summary>
    /// Rebuilds one row per app rule: app icon, name, voice picker and remove button. A rule with
    /// no voice shows the current voice, or the first voice if that isn't found.
    /// </summary>
    private void RefreshAppVoices()
    {
        AppVoiceRows.Children.Clear();
        var rules = _app.Settings.AppVoices;
        if (rules.Count == 0)
            AppVoiceRows.Children.Add(new TextBlock { Text = "Every app uses your main voice.", Foreground = (Brush)FindResource("TextSecondary"), Margin = new Thickness(0, 10, 0, 2) });
        for (int i = 0; i < rules.Count; i++)
        {
            var rule = rules[i];
            if (i > 0) AppVoiceRows.Children.Add(new Border { Style = (Style)FindResource("RowRule") });
            var picker = new ComboBox { ItemsSource = _voices, Width = 210 };
            picker.SelectedItem = _voices.FirstOrDefault(v => v.Id == (rule.VoiceId ?? CurrentVoiceId)) ?? _voices[0];
            AutomationProperties.SetName(picker, "Voice for " + rule.AppName);
            // The rule is found again by AppId in the live list rather than through the loop
            // index, since the list may have changed since the row was built; the record is
            // replaced through with.
            picker.SelectionChanged += (_, _) =>
            {
                if (picker.SelectedItem is not VoiceItem v) return;
                var list = _app.Settings.AppVoices;
                int k = list.FindIndex(r => r.AppId == rule.AppId);
                if (k >= 0) list[k] = list[k] with { VoiceId = v.Id };
                _app.Settings.Save();
            };
            var row = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };
            row.Children.Add(Docked(AppIcon(rule.AppId, 20), Dock.Left));
            row.Children.Add(Docked(IconButton("\uE74D", "Remove " + rule.AppName, () =>
            {
                // Removes by AppId and rebuilds the rows, so the row indices and separators stay
                // consistent.
                _app.Settings.AppVoices.RemoveAll(r => r.AppId == rule.AppId);
                _app.Settings.Save();
                RefreshAppVoices();
            }), Dock.Right));
            row.Children.Add(Docked(picker, Dock.Right));
            row.Children.Add(new TextBlock { Text = rule.AppName, Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            AppVoiceRows.Children.Add(row);
        }
    }

    private void AddApp_Click(object sender, RoutedEventArgs e)
    {
        // Things that read aloud for you, by how recently they did, then anything else running right now.
        var have = _app.Settings.AppVoices.Select(r => r.AppId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        have.Add(Process.GetCurrentProcess().ProcessName);
        var offers = new List<(string Label, string Id)>();
        foreach (var heard in _app.Stats.Recent)
            if (heard.AppId is not null && have.Add(heard.AppId)) offers.Add((heard.AppName, heard.AppId));
        foreach (var p in Process.GetProcesses())
        {
            // Processes without a main window are skipped. Any that throw while being read are
            // ignored, and each Process is disposed either way.
            try { if (p.MainWindowHandle != 0 && have.Add(p.ProcessName)) offers.Add((AppNames.Friendly(p.ProcessName), p.ProcessName)); }
            catch { } finally { p.Dispose(); }
        }
        // At most 14 apps are offered. A "-" entry follows them only when there are some, and
        // "Choose an app…" is always last.
        var actions = offers.Take(14)
            .Select(o => (o.Label, (Action)(() => AddAppVoice(o.Label, o.Id)))).ToList();
        if (actions.Count > 0) actions.Add(("-", () => { }));
        actions.Add(("Choose an app…", ChooseAppForVoice));
        ShowMenu(AddAppButton, actions);
    }

    private void AddAppVoice(string name, string id)
    {
        // The duplicate check ignores case, matching how AddApp_Click compares ids. A new rule
        // starts on the main voice, or the first Windows voice if none is set.
        if (_app.Settings.AppVoices.Any(r => string.Equals(r.AppId, id, StringComparison.OrdinalIgnoreCase))) return;
        _app.Settings.AppVoices.Add(new AppVoiceRule(id, name, _app.Settings.VoiceId ?? _voices[0].Id));
        _app.Settings.Save();
        RefreshAppVoices();
    }

    /// <summary>Names a program by what it says about itself, falling back to a tidied file name.</summary>
    private static (string Name, string Id)? ChooseProgram()
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Programs (*.exe)|*.exe",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        };
        if (dlg.ShowDialog() != true) return null;
        // The id is the file name without extension, the same form as the process names
        // AddApp_Click offers.
        var stem = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);
        string name;
        try
        {
            string? described = FileVersionInfo.GetVersionInfo(dlg.FileName).FileDescription;
            // A non-empty FileDescription is used trimmed; an empty one, or a failure reading
            // version info, falls back to AppNames.Friendly on the stem.
            name = described is { Length: > 0 } d ? d.Trim() : AppNames.Friendly(stem);
        }
        catch { name = AppNames.Friendly(stem); }
        return (name, stem);
    }

    private void ChooseAppForVoice()
    {
        // A cancelled dialog returns null and adds nothing.
        if (ChooseProgram() is { } pick) AddAppVoice(pick.Name, pick.Id);
    }

    /// <summary>Puts the saved settings into the pace controls and the Settings page.</summary>
    private void LoadSettings()
    {
        var s = _app.Settings;
        // Restored rather than cleared, as in RefreshVoices, so a load inside another keeps the flag.
        bool was = _loading;
        _loading = true;
        PaceSlider.Value = (int)s.PaceValue;
        // Each pace says how fast the current voice reads at it, once that has been measured.
        var paces = PacePresets.All.Select(p => new Choice<PacePreset>(p,
            _wpm.TryGetValue((CurrentVoiceId, p), out int wpm) ? $"{p.Label()} · {wpm} words a minute" : p.Label())).ToList();
        // Swapped only when a label changed, so an open list isn't closed by every refresh.
        if (PaceBox.ItemsSource is not List<Choice<PacePreset>> shown || !shown.SequenceEqual(paces)) PaceBox.ItemsSource = paces;
        // The box is selected by the pace's position in PacePresets.All, which the list above is
        // built in the same order as.
        PaceBox.SelectedIndex = Array.IndexOf(PacePresets.All, s.PaceValue);

        HoldKeySwitch.IsChecked = s.HoldKeyEnabled;
        HoldKeySwitch.Content = "Hold " + s.HoldKeyLabel + " to read";
        if (!_choosingKey) ChooseKeyButton.Content = ChooseKeyTitle;
        InstantStartSwitch.IsChecked = s.InstantStart;
        ShortcutSwitch.IsChecked = s.ShortcutEnabled;
        // "None" stands for the read shortcut being off.
        SelectChoice(ReadKeyBox, s.ShortcutEnabled ? s.ReadHotkey : null);
        SelectChoice(SaveKeyBox, s.SaveHotkey);
        SelectChoice(PauseKeyBox, s.PauseHotkey);
        SelectChoice(StopKeyBox, s.StopHotkey);

        LightUpNote.Text = LightUpCaption;
        WordAndSentence.IsChecked = s.ShadeSentence;
        WordOnly.IsChecked = !s.ShadeSentence;
        // Left alone while it's being typed in, or a refresh would undo the typing.
        if (!ExclusionsBox.IsKeyboardFocusWithin) ExclusionsBox.Text = string.Join(Environment.NewLine, s.Exclusions);
        ShareUsageSwitch.IsChecked = s.ShareUsageStats;
        SharePronunciationsSwitch.IsChecked = s.SharePronunciations;
        // The sign-in switch reflects StartAtSignIn.IsOn directly rather than a saved setting.
        SignInSwitch.IsChecked = StartAtSignIn.IsOn;
        _loading = was;
    }

    /// <summary>The switches of Settings and Pronunciation, read together as QuickSwitch_Click does, so
    /// one handler serves them all.</summary>
    private void Switch_Click(object sender, RoutedEventArgs e)
    {
        // Every switch is written back on any click, including UseSharedSwitch from the
        // Pronunciation page. So each switch must already show its setting, as LoadSettings and
        // RefreshPronunciation set it, or one click would overwrite an unrelated setting.
        var s = _app.Settings;
        s.HoldKeyEnabled = HoldKeySwitch.IsChecked == true;
        s.InstantStart = InstantStartSwitch.IsChecked == true;
        s.ShortcutEnabled = ShortcutSwitch.IsChecked == true;
        s.ShareUsageStats = ShareUsageSwitch.IsChecked == true;
        s.SharePronunciations = SharePronunciationsSwitch.IsChecked == true;
        s.UseSharedPronunciations = UseSharedSwitch.IsChecked == true;
        s.Save();
        _app.ApplySettings();
    }

    private void ShortcutBox_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        var s = _app.Settings;
        // "None" for reading turns the read shortcut off, as its switch does, and keeps the last
        // combination for when it comes back on; the other three are simply unassigned.
        s.ShortcutEnabled = SelectedChoice(ReadKeyBox) is not null;
        s.ReadHotkey = SelectedChoice(ReadKeyBox) ?? s.ReadHotkey;
        // These three take null straight from the box, unlike ReadHotkey above.
        s.SaveHotkey = SelectedChoice(SaveKeyBox);
        s.PauseHotkey = SelectedChoice(PauseKeyBox);
        s.StopHotkey = SelectedChoice(StopKeyBox);
        s.Save();
        _app.ApplySettings();
    }

    private void Exclusions_LostFocus(object sender, RoutedEventArgs e)
    {
        // Splitting on '\n' with TrimEntries also drops the '\r' of the Environment.NewLine that
        // LoadSettings joined with, and blank lines are removed. So "a\r\n\r\nb" becomes ["a",
        // "b"].
        var typed = ExclusionsBox.Text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
        // Leaving the box unchanged applies nothing, so a taken shortcut isn't announced again.
        if (typed.SequenceEqual(_app.Settings.Exclusions)) return;
        _app.Settings.Exclusions = typed;
        _app.Settings.Save();
        _app.ApplySettings();
    }

    private void SignIn_Click(object sender, RoutedEventArgs e) => StartAtSignIn.Set(SignInSwitch.IsChecked == true);

    private void ClearHistory_Click(object sender, RoutedEventArgs e) => _app.Stats.ClearHistory();

    /// <summary>The Pronunciation page: your own fixes, and whether those other readers share are used.</summary>
    private void RefreshPronunciation()
    {
        var s = _app.Settings;
        UseSharedSwitch.IsChecked = s.UseSharedPronunciations;
        FixList.Children.Clear();
        if (s.Pronunciations.Count == 0)
            FixList.Children.Add(new TextBlock { Text = "No fixes yet.", Style = (Style)FindResource("Secondary"), Margin = new Thickness(0, 8, 0, 8) });
        for (int i = 0; i < s.Pronunciations.Count; i++)
        {
            var rule = s.Pronunciations[i];
            if (i > 0) FixList.Children.Add(new Border { Style = (Style)FindResource("RowRule") });
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
            row.Children.Add(Docked(IconButton("\uE74D", "Remove " + rule.Word, () =>
            {
                // Removal goes by the rule's Id, so only the fix this row shows is removed.
                _app.Settings.Pronunciations.RemoveAll(r => r.Id == rule.Id);
                _app.Settings.Save();
                _app.ApplySettings();
            }), Dock.Right));
            row.Children.Add(new TextBlock { Text = rule.Word + "  →  " + rule.SayAs, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            FixList.Children.Add(row);
        }
    }

    /// <summary>Says the word as the fix would have it, before it is added.</summary>
    private void TryFix_Click(object sender, RoutedEventArgs e) => _app.Say(FixSayAs.Text);

    private void AddFix_Click(object sender, RoutedEventArgs e)
    {
        // Both fields are trimmed, and if either is then empty nothing is added and the fields
        // keep their text.
        var rule = new PronunciationRule(FixWord.Text.Trim(), FixSayAs.Text.Trim());
        if (rule.Word.Length == 0 || rule.SayAs.Length == 0) return;
        var s = _app.Settings;
        // A new fix for a word replaces the old one; two would both apply, and the older one first.
        s.Pronunciations.RemoveAll(r => string.Equals(r.Word.Trim(), rule.Word, StringComparison.OrdinalIgnoreCase));
        s.Pronunciations.Add(rule);
        s.Save();
        _app.ApplySettings();
        if (s.SharePronunciations)
        {
            // The fix is sent only when sharing pronunciations is on.
            Feedback.Suggest(s.InstallId, rule);
            // Fetched again now rather than tomorrow, as RefreshSharedPronunciationsAsync expects after a fix is sent.
            _ = _app.RefreshSharedPronunciationsAsync(force: true);
        }
        // Cleared only after a fix has been added.
        FixWord.Clear();
        FixSayAs.Clear();
    }
}
