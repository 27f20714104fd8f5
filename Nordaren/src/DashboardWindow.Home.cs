/*
 * Builds the dashboard's home page in code: a greeting by hour, a hint showing the reading key,
 * either a first-reading prompt or a hero block with totals and a bar chart, a filtered history
 * list grouped by day, and the quick setting toggles. RefreshHome is the full rebuild and calls
 * RefreshChart, RefreshHistory and the other refreshers. The range buttons re-run only the chart,
 * and the filter buttons and search box re-run only the history. Every refresh clears its panels
 * and creates new elements, taking brushes, styles and geometries from resources by key. The
 * _loading flag is raised while toggles are set from settings, and Range_Checked ignores events
 * while it is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Nordaren.Core;

namespace Nordaren;

public partial class DashboardWindow : Window
{
    private void RefreshHome()
    {
        int h = DateTime.Now.Hour;
        // Hours 5 to 11 give morning and 12 to 16 give afternoon; every other hour, 17 to 23 and 0
        // to 4, gives evening. For example, 16:59 is hour 16, so it reads afternoon.
        Greeting.Text = h >= 5 && h < 12 ? "Good morning" : h >= 12 && h < 17 ? "Good afternoon" : "Good evening";

        // The hint is cleared before it is filled because RefreshHome runs again on later
        // refreshes, and without the clear the runs would pile up. Rebuilding it also picks up the
        // current ReadingKey.
        HomeHint.Inlines.Clear();
        HomeHint.Inlines.Add(new Run("Point at any text and hold"));
        HomeHint.Inlines.Add(Keycap(ReadingKey));
        HomeHint.Inlines.Add(new Run("to listen. Highlight first to hear only the highlight. "));
        var link = new Hyperlink(new Run("Change the key…")) { Style = (Style)FindResource("LinkText") };
        link.Click += (_, _) => ShowReadingKey();
        HomeHint.Inlines.Add(link);

        var s = _app.Stats.Shown;
        // A word total of zero selects the first-reading prompt; any other total shows the hero.
        // Exactly one of the two is visible.
        bool first = s.TotalWords == 0;
        FirstReading.Visibility = first ? Visibility.Visible : Visibility.Collapsed;
        Hero.Visibility = first ? Visibility.Collapsed : Visibility.Visible;

        if (first)
        {
            FirstHint.Inlines.Clear();
            FirstHint.Inlines.Add(new Run("Hold"));
            FirstHint.Inlines.Add(Keycap(ReadingKey, large: true));
            FirstHint.Inlines.Add(new Run("to listen, let go to stop. Tap it twice to keep reading."));
        }
        else
        {
            // "N0" adds thousands separators with no decimals in the user's culture, so 12345
            // becomes "12,345" under en-US.
            TotalWords.Text = s.TotalWords.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
            HeroFacts.Children.Clear();

            int streak = s.CurrentStreak(DateTime.Now);
            // Streaks of 0 and 1 have their own wording, and any other count n reads "n-day
            // streak". Only a streak above zero is drawn in the accent colour.
            HeroFacts.Children.Add(HeroFact(streak switch { 0 => "No streak yet", 1 => "1-day streak", var n => $"{n}-day streak" },
                "FlameShape", filled: true, accent: streak > 0));
            HeroFacts.Children.Add(HeroFact($"{s.WordsOn(DateTime.Now):N0} today", "SunShape", filled: true, accent: false));
            // The speed fact is added only when AverageWpm holds a value; when it is null, the
            // fact is left out.
            if (s.AverageWpm is int wpm) HeroFacts.Children.Add(HeroFact($"{wpm} words a minute", "SpeedometerShape", filled: false, accent: false));

            // The chart is built only in the hero branch, because with no words it is hidden
            // anyway.
            RefreshChart();
        }

        RefreshHistory();
        RefreshTopApps();
        RefreshUpNext();

        // The previous _loading value is restored rather than set to false, so a RefreshHome
        // nested inside an outer load does not end that load early. Assigning IsChecked below
        // raises Checked events while the flag is up.
        bool was = _loading; _loading = true;
        QuickSymbols.IsChecked = _app.Settings.CleanUpSymbols;
        QuickPlayer.IsChecked = _app.Settings.ShowPlayer;
        QuickLightUp.IsChecked = _app.Settings.LightUpWords;
        // The premium toggle is shown only when premium voices are available and a voice id is
        // set. When it is hidden it is also forced unchecked, whatever PremiumEnabled says.
        bool premium = PremiumAvailable && _app.Settings.PremiumVoiceId is not null;
        QuickPremium.Visibility = premium ? Visibility.Visible : Visibility.Collapsed;
        QuickPremium.IsChecked = premium && _app.Settings.PremiumEnabled;
        QuickPremiumNote.Text = PremiumName;
        _loading = was;
    }

    /// <summary>What a voice is called in a sentence — "Neural Aria" works, "Male" doesn't.</summary>
    private string LastPremiumName(string id) =>
        _premiumVoices.FirstOrDefault(p => p.Id == id)?.Short
        ?? (id == _app.Settings.PremiumVoiceId ? PremiumName : "a premium voice");

    private UIElement HeroFact(string text, string shape, bool filled, bool accent)
    {
        // An accent fact uses Coral for both glyph and text; other facts use OnInk3 for the glyph
        // and OnInkD for the text.
        var glyph = Symbol(shape, accent ? "Coral" : "OnInk3", filled: filled, size: 12);
        glyph.Margin = new Thickness(1, 0, 9, 0);

        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(glyph);
        panel.Children.Add(new TextBlock { Text = text, FontSize = 14, FontWeight = accent ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = (Brush)FindResource(accent ? "Coral" : "OnInkD") });
        return panel;
    }

    /// <summary>A single-colour glyph at its declared size.</summary>
    private FrameworkElement Symbol(string shape, string brush, bool filled, double size)
    {
        // The geometry is looked up by key and placed on a 16 by 16 canvas. The Viewbox scales
        // that canvas to size, so a size of 12 scales it by 0.75, and the 1.3 stroke scales with
        // it.
        var stroked = new System.Windows.Shapes.Path
        {
            Data = (Geometry)FindResource(shape),
            StrokeThickness = 1.3,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        };
        // SetResourceReference binds to the brush key rather than copying the brush, so the glyph
        // follows a change to that resource. A filled shape uses the same brush for its fill,
        // which keeps it single-colour.
        stroked.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, brush);
        if (filled) stroked.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, brush);

        return new Viewbox { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
            Child = new Canvas { Width = 16, Height = 16, Children = { stroked } } };
    }

    /// <summary>
    /// The guard stops the chart from being rebuilt while settings load or before the window has
    /// loaded, when initial checked states can raise this event.
    /// </summary>
    private void Range_Checked(object sender, RoutedEventArgs e) { if (!_loading && IsLoaded) RefreshChart(); }

    private void RefreshChart()
    {
        // Any state other than true on Range30, including null, gives 7 days.
        int days = Range30.IsChecked == true ? 30 : 7;
        var data = _app.Stats.Shown.RecentDays(days, DateTime.Now);
        int total = data.Sum(d => d.Words);
        string caption = $"{total:N0} words in the last {days} days";
        ChartCaption.Text = caption;

        // Square-root scale: one long read shouldn't flatten the week into a sliver.
        int peak = Math.Max(data.Max(d => d.Words), 1);
        // peak is at least 1, so the division below cannot divide by zero when every day is empty.
        // The gap is 7 on each side of a bar for seven days and 2 for thirty.
        double margin = days == 7 ? 7 : 2;

        // Column definitions are cleared as well as children because switching ranges changes the
        // column count between 7 and 30.
        ChartBars.Children.Clear(); ChartBars.ColumnDefinitions.Clear();
        ChartLabels.Children.Clear(); ChartLabels.ColumnDefinitions.Clear();

        for (int i = 0; i < data.Count; i++)
        {
            var (day, words) = data[i];
            // The last element of the data is treated as today, so it gets full opacity and the
            // "Today" label.
            bool isToday = i == data.Count - 1;

            ChartBars.ColumnDefinitions.Add(new ColumnDefinition());
            // A non-zero day gets 8% plus 92% of the square root of its share of the peak. With a
            // peak of 400, a 100-word day gives 0.08 + 0.92 × 0.5 = 0.54, and the peak day gives
            // 1.0.
            double fraction = words == 0 ? 0 : 0.08 + 0.92 * Math.Sqrt(words / (double)peak);

            // The transparent background makes the whole column respond to the mouse, so hovering
            // over the empty space above a short bar still shows its label.
            var cell = new Grid { Margin = new Thickness(margin, 0, margin, 0), Background = Brushes.Transparent };
            // Two star rows split the cell: the top row, 1 − fraction, stays empty, and the bottom
            // row, fraction, holds the bar. Bar height therefore follows fraction at any chart
            // height.
            cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1 - fraction, GridUnitType.Star) });
            cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(fraction, GridUnitType.Star) });

            // A zero day is a dot on the baseline rather than nothing, so the axis still
            // reads as continuous and the gap doesn't look like missing data.
            FrameworkElement mark;
            if (words == 0)
            {
                mark = new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Fill = new SolidColorBrush(Color.FromArgb(0x29, 255, 255, 255)), VerticalAlignment = VerticalAlignment.Bottom };
            }
            else
            {
                // Bars before today are slightly faded. MinHeight keeps a very small share from
                // shrinking below a visible stub.
                mark = new Border
                {
                    CornerRadius = new CornerRadius(days == 7 ? 6 : 2),
                    Background = (Brush)FindResource("Coral"),
                    Opacity = isToday ? 1 : 0.82,
                    MinHeight = 6
                };
            }
            // A dot spans both rows and is bottom-aligned, so it sits on the baseline; a bar sits
            // in the lower row only.
            Grid.SetRow(mark, words == 0 ? 0 : 1); if (words == 0) Grid.SetRowSpan(mark, 2);
            cell.Children.Add(mark);

            // One label serves as the tooltip, the screen-reader name and the hover caption.
            // MouseLeave restores the range total captured in caption.
            string label = $"{day:dddd, MMMM d}: {words:N0} words";
            cell.ToolTip = label;
            System.Windows.Automation.AutomationProperties.SetName(cell, label);
            cell.MouseEnter += (_, _) => ChartCaption.Text = label;
            cell.MouseLeave += (_, _) => ChartCaption.Text = caption;

            Grid.SetColumn(cell, i);
            ChartBars.Children.Add(cell);

            if (days == 7)
            {
                ChartLabels.ColumnDefinitions.Add(new ColumnDefinition());
                var dayLabel = new TextBlock
                {
                    Text = isToday ? "Today" : day.ToString("ddd", System.Globalization.CultureInfo.CurrentCulture),
                    FontSize = 11.5, Foreground = (Brush)FindResource("OnInk3"), HorizontalAlignment = HorizontalAlignment.Center
                };
                Grid.SetColumn(dayLabel, i);
                ChartLabels.Children.Add(dayLabel);
            }
        }

        if (days != 7)        // the end labels flank the thirty bars; the middle ones weren't worth the width
        {
            // The grid's column definitions were cleared and none are added for 30 days, so both
            // labels share one cell: the start date on the left and "Today" aligned right.
            ChartLabels.Children.Add(new TextBlock { Text = data[0].Day.ToString("MMM d", System.Globalization.CultureInfo.CurrentCulture),
                FontSize = 11.5, Foreground = (Brush)FindResource("OnInk3") });
            ChartLabels.Children.Add(new TextBlock { Text = "Today", FontSize = 11.5, Foreground = (Brush)FindResource("OnInk3"), HorizontalAlignment = HorizontalAlignment.Right });
        }
    }

    /// <summary>
    /// Both handlers rebuild only the history, and only once the window has loaded.
    /// </summary>
    private void Filter_Checked(object sender, RoutedEventArgs e) { if (IsLoaded) RefreshHistory(); }
    private void Search_TextChanged(object sender, TextChangedEventArgs e) { if (IsLoaded) RefreshHistory(); }

    // ── What was heard ───────────────────────────────────────────────

    private void RefreshHistory()
    {
        History.Children.Clear();
        var entries = _app.Stats.Recent;

        // The empty state is judged on all entries, before filtering; when filters match nothing,
        // "No readings match." is shown instead.
        if (entries.Count == 0)
        {
            var hint = new TextBlock { Style = (Style)FindResource("Secondary"), Margin = new Thickness(0, 4, 0, 0) };
            hint.Inlines.Add(new Run("Point at a paragraph in any app and hold"));
            hint.Inlines.Add(Keycap(ReadingKey));

            History.Children.Add(new StackPanel
            {
                Margin = new Thickness(0, 10, 0, 10),
                Children =
                {
                    Symbol("TextBubbleShape", "CoralText", filled: false, size: 26),
                    new TextBlock { Text = "Nothing heard yet", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) },
                    hint
                }
            });
            return;
        }

        string search = Search.Text.Trim();
        // mode 0 keeps everything, 1 keeps mouse readings and 2 keeps highlights. (mode == 2) ==
        // WasSelection is true for highlights in mode 2 and for non-highlights in mode 1.
        int mode = FilterMouse.IsChecked == true ? 1 : (FilterHighlight.IsChecked == true ? 2 : 0);
        // Only the first 150 entries of Recent are filtered. Search matches the app name without
        // regard to case, because no text is stored.
        var filtered = entries.Take(150).Where(e =>
            (search.Length == 0 || e.AppName.Contains(search, StringComparison.OrdinalIgnoreCase)) &&
            (mode == 0 || (mode == 2) == e.WasSelection));

        var groups = new List<(string Day, List<HistoryGroup> Rows)>();
        foreach (var g in HistoryGroup.Group(filtered))
        {
            string day = g.Date.Date == DateTime.Today ? "Today"
                       : g.Date.Date == DateTime.Today.AddDays(-1) ? "Yesterday"
                       : g.Date.ToString("dddd, MMMM d", System.Globalization.CultureInfo.CurrentCulture);
            // A group joins the previous heading only when its day label matches the last one
            // added. A day that reappears after a different day gets a second heading.
            if (groups.Count > 0 && groups[^1].Day == day) groups[^1].Rows.Add(g);
            else groups.Add((day, [g]));
        }

        if (groups.Count == 0)
        {
            History.Children.Add(new TextBlock { Text = "No readings match.", Style = (Style)FindResource("Secondary"), Margin = new Thickness(0, 20, 0, 20) });
            return;
        }

        // At most six day headings are drawn, with all of each day's rows.
        foreach (var (day, rows) in groups.Take(6))
        {
            History.Children.Add(new TextBlock { Text = day, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextSecondary"), Margin = new Thickness(0, 6, 0, 4) });

            for (int i = 0; i < rows.Count; i++)
            {
                // A rule goes between rows of the same day but not before the first.
                if (i > 0) History.Children.Add(new Border { Style = (Style)FindResource("RowRule") });
                History.Children.Add(HistoryRow(rows[i]));
            }
        }

        History.Children.Add(new TextBlock { Text = "History keeps the app, time and word count only. Never the text.",
            FontSize = 12, Foreground = (Brush)FindResource("TextSecondary"), Margin = new Thickness(0, 12, 0, 0) });
    }

    private UIElement HistoryRow(HistoryGroup g)
    {
        var panel = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(Docked(AppIcon(g.AppId, size: 20), Dock.Left));
        panel.Children.Add(Docked(new TextBlock { Text = g.Date.ToString("t", System.Globalization.CultureInfo.CurrentCulture), Width = 76, TextAlignment = TextAlignment.Right,
            Foreground = (Brush)FindResource("TextSecondary"), FontSize = 13.5 }, Dock.Right));
        // Exactly 1 gets the singular; any other count is grouped as N0.
        panel.Children.Add(Docked(new TextBlock { Text = g.Words == 1 ? "1 word" : $"{g.Words:N0} words", FontSize = 13.5 }, Dock.Right));

        var cell = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 10, 0) };
        cell.Children.Add(new TextBlock { Text = g.AppName, FontWeight = FontWeights.Medium, FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 220 });
        // The ×count badge appears only for groups that merged more than one reading.
        if (g.Count > 1) cell.Children.Add(new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(5, 0, 5, 1), Margin = new Thickness(6, 0, 0, 0),
            Background = (Brush)FindResource("Rule"), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = $"×{g.Count}", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextSecondary") } });
        cell.Children.Add(new TextBlock { Text = g.WasSelection ? "highlight" : "from mouse", Margin = new Thickness(8, 0, 0, 0), FontSize = 13.5, Foreground = (Brush)FindResource("TextSecondary") });
        panel.Children.Add(cell);

        // The spoken name repeats the visible facts but gives the word count without separators.
        System.Windows.Automation.AutomationProperties.SetName(panel, $"{g.AppName}, {(g.WasSelection ? "highlight" : "from mouse")}, {g.Words} words, {g.Date:t}");
        return panel;
    }

    private UIElement AppIcon(string appId, double size)
    {
        var image = AppNames.Icon(appId);
        if (image is not null)
        {
            return new Image { Source = image, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        }
        // When no icon is found, a faded outlined square of the same size keeps the rows aligned.
        return new Border { Width = size, Height = size, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1.2),
            BorderBrush = (Brush)FindResource("TextSecondary"), Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center };
    }
}
