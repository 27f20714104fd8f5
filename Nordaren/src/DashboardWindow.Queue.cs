using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Nordaren.Core;

namespace Nordaren;

public partial class DashboardWindow : Window
{
    /// The four apps listened to most this week, by words, with a bar each. Bars are relative to the
    /// biggest, so the shape of the list is what the eye reads; the numbers are secondary.
    void RefreshTopApps()
    {
        // Local time on both sides, matching the local DateTime.Now used for "saved … ago" on the
        // queue rows.
        var weekAgo = DateTime.Now.AddDays(-7);
        var week = _app.Stats.Recent
            .Where(e => e.Date > weekAgo)
            .GroupBy(e => e.AppName)
            .Select(g => (name: g.Key, id: g.First().AppId, words: g.Sum(e => e.Words)))
            .OrderByDescending(x => x.words)
            .Take(4)
            .ToList();

        // With no listening in the last seven days the whole card hides rather than showing an
        // empty frame.
        TopAppsPanel.Visibility = week.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        TopApps.Children.Clear();
        // The list is sorted by words, so the first entry is the biggest. When the list is empty
        // FirstOrDefault gives a default tuple with zero words, and the floor of 1 keeps the star
        // widths from all being zero.
        var most = Math.Max(week.FirstOrDefault().words, 1);
        foreach (var (name, id, words) in week)
        {
            var bar = new Grid { Height = 4, Margin = new Thickness(0, 4, 0, 10) };
            bar.ColumnDefinitions.Add(new() { Width = new GridLength(words, GridUnitType.Star) });
            // The second star column is the gap up to the biggest count, so the coral column takes
            // words/most of the width. With 1,200 as most, an app at 300 gets 300* against 900*, a
            // quarter of the row; the top app gets a zero-width gap and a full bar.
            bar.ColumnDefinitions.Add(new() { Width = new GridLength(Math.Max(0, most - words), GridUnitType.Star) });
            bar.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(2),
                Background = (Brush)FindResource("Coral"),
                Opacity = 0.85,
                MinWidth = 4
            });

            var line = new DockPanel();
            line.Children.Add(Docked(AppIcon(id, 16), Dock.Left));
            line.Children.Add(Docked(new TextBlock
            {
                Text = words.ToString("N0", CultureInfo.CurrentCulture), FontSize = 13.5,
                Foreground = (Brush)FindResource("TextSecondary")
            }, Dock.Right));
            line.Children.Add(new TextBlock
            {
                Text = name, FontSize = 13.5, Margin = new Thickness(8, 0, 8, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            TopApps.Children.Add(new StackPanel { Children = { line, bar } });
        }
    }

    /// What is next in the queue, so the page says what PlayAll will actually do: the first two
    /// unlistened ones, a play button and a link to the whole queue.
    void RefreshUpNext()
    {
        UpNext.Children.Clear();
        var next = _app.Queue.Unlistened;
        if (next.Count == 0)
        {
            // When there is nothing queued there is nothing to click, so tell the reader how to
            // fill it rather than leaving the card blank.
            var empty = new TextBlock { Style = (Style)FindResource("Secondary") };
            // Only a shortcut found among the save presets can be drawn as a keycap; anything else
            // falls back to pointing at Settings.
            var combo = HotkeyCombo.Find(HotkeyCombo.SavePresets, _app.Settings.SaveHotkey);
            if (combo is not null)
            {
                empty.Inlines.Add(new Run("Highlight text in any app, then press"));
                empty.Inlines.Add(Keycap(combo.Label));
                empty.Inlines.Add(new Run("to save it here for later."));
            }
            else empty.Text = "Set a shortcut to save highlights in Settings, then they wait here for later.";
            UpNext.Children.Add(empty);
            return;
        }

        // Two rows is a preview only; the count on the play button still covers every unlistened
        // item.
        foreach (var item in next.Take(2))
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            row.Children.Add(Docked(AppIcon(item.AppId, 16), Dock.Left));
            row.Children.Add(new TextBlock
            {
                // Let it run for two lines the way the queue page does.
                Text = item.Preview, FontSize = 13.5, TextWrapping = TextWrapping.Wrap,
                MaxHeight = 40, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(8, 0, 0, 0)
            });
            UpNext.Children.Add(row);
        }

        var playAll = new Button
        {
            Style = (Style)FindResource("Prominent"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Path { Data = (Geometry)FindResource("IconPlay"), Fill = System.Windows.Media.Brushes.White,
                        Stretch = Stretch.Uniform, Width = 9, Height = 9, Margin = new Thickness(0, 0, 7, 0),
                        VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = _app.QueuePlaying is not null ? "Playing…"
                        : next.Count == 1 ? "Play it" : $"Play all {next.Count}" }
                }
            },
            IsEnabled = _app.QueuePlaying is null,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        playAll.Click += (_, _) => _app.PlayQueue();

        var footer = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 13.5 };
        var open = new Hyperlink(new Run("Open queue")) { Style = (Style)FindResource("LinkText") };
        open.Click += (_, _) => ShowPage(Page.Queue);
        footer.Inlines.Add(open);

        // LastChildFill is off so the footer docks right instead of stretching across the gap
        // after the button.
        UpNext.Children.Add(new DockPanel
        {
            Margin = new Thickness(0, 4, 0, 0),
            LastChildFill = false,
            Children = { Docked(playAll, Dock.Left), Docked(footer, Dock.Right) }
        });
    }

    void LightUp_Click(object sender, RoutedEventArgs e)
    {
        // _loading guards every handler here, so setting the boxes from saved settings does not
        // write straight back.
        if (!_loading && sender is CheckBox c) _app.SetLightUpWords(c.IsChecked == true);
    }

    /// Words or sentence, whichever is checked.
    void LightUpChoice_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Both radio buttons share this handler; any sender other than WordAndSentence means words
        // only.
        var sentence = sender == WordAndSentence;
        // Only when it actually changes.
        if (sentence != _app.Settings.ShadeSentence) _app.SetShadeSentence(sentence);
    }

    void QuickSwitch_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Both switches are read together, so one handler serves either box and the saved settings
        // always match what is shown.
        _app.Settings.CleanUpSymbols = QuickSymbols.IsChecked == true;
        _app.Settings.ShowPlayer = QuickPlayer.IsChecked == true;
        _app.Settings.Save();
        // Saved first, then applied, so what is applied is also what will load next time.
        _app.ApplySettings();
    }

    /// A key as it reads on a keyboard, for putting inside a sentence without it shouting; the large
    /// form is for a hint that is mostly the key itself.
    InlineUIContainer Keycap(string key, bool onInk = false, bool large = false)
    {
        var cap = new Border
        {
            Style = (Style)FindResource(large ? "KeycapLarge" : "KeycapSmall"),
            Child = new TextBlock { Text = key, Style = (Style)FindResource(large ? "KeycapTextLarge" : "KeycapText") }
        };
        if (onInk)
        {
            // Translucent white fill and edge, so the keycap reads against a dark background
            // without its own colour.
            cap.Background = new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF));
            cap.BorderBrush = new SolidColorBrush(Color.FromArgb(0x2E, 0xFF, 0xFF, 0xFF));
            ((TextBlock)cap.Child).Foreground = (Brush)FindResource("OnInkD");
        }
        // Screen readers would otherwise read only the bare key name in the middle of the
        // sentence.
        AutomationProperties.SetName(cap, "key " + key);
        // Centred on the baseline so the bordered key sits level with the words around it.
        return new InlineUIContainer(cap) { BaselineAlignment = BaselineAlignment.Center };
    }

    /// Fills the reading queue page: a count on the nav button, and one row per saved
    /// highlight. Rows that have been read say so rather than disappearing, so the queue is also a
    /// simple history of what you have listened to this way.
    void RefreshQueue()
    {
        var queue = _app.Queue;

        var count = queue.Unlistened.Count;
        QueueBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        QueueCount.Text = count.ToString(CultureInfo.CurrentCulture);
        System.Windows.Automation.AutomationProperties.SetName(NavQueue,
            count > 0 ? $"Queue, {count} waiting" : "Queue");
        // Counts only unlistened items; a queue holding nothing but read ones shows rows yet
        // leaves Play all disabled.
        PlayAll.IsEnabled = count > 0;
        QueueStop.Visibility = _app.QueuePlaying is null ? Visibility.Collapsed : Visibility.Visible;
        ClearListened.Visibility = queue.Items.Any(i => i.Listened) ? Visibility.Visible : Visibility.Collapsed;

        // Empty state depends on all items, read or not, unlike the badge, which counts unlistened
        // ones.
        QueueEmpty.Visibility = queue.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        QueueScroll.Visibility = queue.Items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // The hint is rebuilt on every refresh, so a changed save shortcut shows here without
        // reopening the page.
        QueueEmptyHint.Inlines.Clear();
        var combo = HotkeyCombo.Find(HotkeyCombo.SavePresets, _app.Settings.SaveHotkey);
        if (combo is not null)
        {
            QueueEmptyHint.Inlines.Add(new Run("Highlight text in any app and press"));
            QueueEmptyHint.Inlines.Add(Keycap(combo.Label));
            QueueEmptyHint.Inlines.Add(new Run("to save it."));
        }
        else QueueEmptyHint.Inlines.Add(new Run("Set a shortcut to save highlights in Settings › Shortcuts."));

        QueueList.Children.Clear();
        foreach (var item in queue.Items)
        {
            QueueList.Children.Add(QueueRow(item));
            // Every row, the last included, gets a rule after it.
            QueueList.Children.Add(new Border { Style = (Style)FindResource("RowRule") });
        }

        // The dashboard card reads the same queue, so it is refreshed with it.
        RefreshUpNext();
    }

    /// One row of the queue: the app's icon, the text, where and when it was saved, and on the
    /// right a play button (or a playing mark) followed by a remove button.
    System.Windows.UIElement QueueRow(QueueItem item)
    {
        // Compared by id, so the mark follows the item even when the row is built from a fresh
        // item.
        var playing = _app.QueuePlaying == item.Id;
        var meta = new TextBlock
        {
            FontSize = 12, Foreground = (Brush)FindResource("TextSecondary"),
            Margin = new Thickness(0, 4, 0, 0)
        };
        if (item.Listened)
            // Read ones get a tick.
            meta.Inlines.Add(new Run("\uE73E ") { FontFamily = (FontFamily)FindResource("IconFont"), FontWeight = FontWeights.Bold });
        meta.Inlines.Add(new Run($"{item.AppName}, {item.Words:N0} words, saved {Ago(item.Date)}"));

        // What sits directly left of the remove button: a mark for the one playing now, a play
        // button for every other row.
        System.Windows.UIElement end = playing
            ? new TextBlock { Text = "\uE995", FontFamily = (FontFamily)FindResource("IconFont"), FontSize = 18,
                Width = 32, TextAlignment = TextAlignment.Center, Foreground = (Brush)FindResource("Coral"),
                VerticalAlignment = VerticalAlignment.Center }
            : new Button
            {
                Cursor = Cursors.Hand, ToolTip = "Play from here", Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Template = CircleTemplate()
            };
        // Only the button branch gets a name and click; the playing mark is plain text.
        if (!playing)
        {
            AutomationProperties.SetName((Button)end, "Play from here");
            ((Button)end).Click += (_, _) => _app.PlayQueue(item.Id);
        }

        var body = new DockPanel { Margin = new Thickness(12, 14, 12, 14) };
        body.Children.Add(Docked(AppIcon(item.AppId, 26), Dock.Left));
        // Docked right before the play control, so remove ends up at the far edge and play sits
        // just left of it.
        body.Children.Add(Docked(IconButton("\uE74D", "Remove from queue", () => _app.Queue.Remove(item.Id)), Dock.Right));
        body.Children.Add(Docked(end, Dock.Right));
        var column = new StackPanel { Margin = new Thickness(14, 0, 12, 0) };
        var text = new TextBlock { Text = item.Preview, FontSize = 14, TextWrapping = TextWrapping.Wrap,
            MaxHeight = 64, TextTrimming = TextTrimming.CharacterEllipsis };
        // A resource reference, so the brush follows the theme.
        text.SetResourceReference(TextBlock.ForegroundProperty, item.Listened ? "TextSecondary" : "TextPrimary");
        column.Children.Add(text);
        column.Children.Add(meta);
        // Added last so it fills what remains between the icon and the buttons on the right.
        body.Children.Add(column);

        var card = new Border { CornerRadius = new CornerRadius(8), Child = body };
        // Only the playing row gets a background; the others stay transparent.
        if (playing) card.SetResourceReference(Border.BackgroundProperty, "CoralWash");
        return card;
    }

    /// A round play button: a disc in the CoralText colour with a white play mark on it.
    ControlTemplate CircleTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var grid = new FrameworkElementFactory(typeof(Grid));
        // Fixed 32 by 32 so the disc is round whatever the button is given, and as wide as the
        // playing mark it swaps with.
        grid.SetValue(WidthProperty, 32.0);
        grid.SetValue(HeightProperty, 32.0);
        var circle = new FrameworkElementFactory(typeof(Ellipse));
        circle.SetResourceReference(Shape.FillProperty, "CoralText");
        var glyph = new FrameworkElementFactory(typeof(Path));
        glyph.SetValue(Path.DataProperty, FindResource("IconPlay"));
        glyph.SetValue(Shape.FillProperty, System.Windows.Media.Brushes.White);
        glyph.SetValue(Shape.StretchProperty, Stretch.Uniform);
        glyph.SetValue(WidthProperty, 11.0);
        glyph.SetValue(HeightProperty, 11.0);
        // Nudged right because a play triangle looks off-centre when its box is centred.
        glyph.SetValue(MarginProperty, new Thickness(2, 0, 0, 0));
        glyph.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        glyph.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        grid.AppendChild(circle);
        grid.AppendChild(glyph);
        template.VisualTree = grid;
        return template;
    }

    /// <summary>
    /// Each step is the whole unit below the next. At 90 seconds it reads "1 minute ago"; at 150
    /// minutes, "2 hours ago"; from 24 to 48 hours, "yesterday"; past that, the month and day, with
    /// no year.
    /// </summary>
    static string Ago(DateTime d)
    {
        var span = DateTime.Now - d;
        if (span.TotalMinutes < 1) return "just now";
        if (span.TotalMinutes < 2) return "1 minute ago";
        if (span.TotalHours < 1) return $"{(int)span.TotalMinutes} minutes ago";
        if (span.TotalHours < 2) return "1 hour ago";
        if (span.TotalDays < 1) return $"{(int)span.TotalHours} hours ago";
        if (span.TotalDays < 2) return "yesterday";
        return d.ToString("MMMM d", CultureInfo.CurrentCulture);
    }

    void PlayAll_Click(object sender, RoutedEventArgs e) => _app.PlayQueue();
    void ClearListened_Click(object sender, RoutedEventArgs e) => _app.Queue.ClearListened();
}
