/*
 * Builds the plan parts of the Dashboard from the current License state: the plan pill, the offer
 * banner at the top of Home, and the premium-time panel. Each Refresh method empties or replaces
 * its host and rebuilds it from scratch, so it can be called again whenever the licence, settings
 * or preview state change. Brushes are attached with SetResourceReference, so they follow later
 * changes to those resources. StartTrial is the one asynchronous path. It sets _startingTrial and
 * _trialProblem and rebuilds the premium views before and after awaiting the app, so the card
 * shows a disabled "Starting…" button in between.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using Nordaren.Core;

namespace Nordaren;

/// <summary>
/// The Dashboard is the home for everything a reader wants to change: settings, voices and premium
/// voice time.
/// </summary>
public partial class DashboardWindow : Window
{
    /// <summary>The plan box: a number that counts down, and the page to open for more.</summary>
    private void RefreshPlanPill()
    {
        // One branch below fills pill, action and tip. The branches are tested in order, so
        // ShowsCodeTime takes precedence over the subscription checks.
        UIElement pill;
        Action? action = null;
        string tip = "";

        if (License.ShowsCodeTime)
        {
            // Used-up time counts as 0 whatever Premium says, and a missing Premium record falls
            // back to the full 30 free minutes.
            int minutes = License.PremiumUsedUp ? 0 : License.Premium?.MinutesLeft ?? 30;
            int extraMinutes = License.PremiumUsedUp ? 0 : License.Premium?.ExtraMinutes ?? 0;
            var panel = new DockPanel();
            // The icon turns Coral at 5 minutes or fewer, the same threshold the gauge fill uses.
            var icon = PillText("\uE916", minutes <= 5 ? "Coral" : "OnInk2");
            icon.FontFamily = (FontFamily)FindResource("IconFont");
            icon.Margin = new Thickness(0, 0, 8, 0);
            panel.Children.Add(Docked(icon, Dock.Left));
            // Zero minutes gives a used-up message, worded by whether hours were ever bought.
            // Bought minutes give the formatted time, and otherwise the plain count of free
            // minutes is shown.
            panel.Children.Add(PillText(minutes == 0
                    ? License.EverBoughtHours ? "Premium time used up" : "Free minutes used up"
                    : extraMinutes > 0
                        ? PremiumTime.Text(minutes) + " premium left"
                        : $"{minutes} free premium min left",
                "OnInkD", FontWeights.SemiBold));
            var act = Docked(PillText(License.EverBoughtHours ? "Add hours" : "Get Plus",
                "Coral", FontWeights.SemiBold), Dock.Right);
            act.Margin = new Thickness(10, 0, 0, 0);
            // Bought minutes show a full bar. Otherwise the bar is the share of 30 free minutes:
            // 12 minutes gives 0.4, and 45 is clamped to 1.
            double fraction = extraMinutes > 0 ? 1 : Math.Clamp(minutes / 30d, 0, 1);
            var gauge = new Grid { Height = 4, VerticalAlignment = VerticalAlignment.Center };
            // The two star columns split the width in proportion fraction : 1 − fraction, so the
            // fill in column 0 grows with the time left.
            gauge.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fraction, GridUnitType.Star) });
            gauge.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - fraction, GridUnitType.Star) });
            gauge.Children.Add(new Border // the track
            {
                CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(Color.FromArgb(31, 255, 255, 255)),
            });
            // The track spans both columns to draw the full-width background. The fill, added
            // after it, sits in column 0 and draws on top.
            Grid.SetColumnSpan(gauge.Children[^1], 2);
            var fill = new Border // the drawn fill, warning as the end nears
            {
                CornerRadius = new CornerRadius(2), MinWidth = minutes > 0 ? 4 : 0,
            };
            fill.SetResourceReference(Border.BackgroundProperty, minutes <= 5 ? "Coral" : "OnInkD");
            gauge.Children.Add(fill);
            // The text row sits above a second row where the action is docked right and the gauge,
            // as the last child, takes the remaining width.
            pill = new StackPanel { Children = { panel, new DockPanel
                {
                    Margin = new Thickness(0, 6, 0, 0),
                    Children = { act, gauge },
                }}};
            action = () => ShowPage(Page.Voices);
            // The tip becomes the button's automation name, so it spells out what a click does.
            tip = extraMinutes > 0
                ? PremiumTime.Text(minutes) + " of premium voice left. Opens Voices."
                : $"{minutes} of 30 free premium minutes left. Opens Voices.";
        }
        else if (License.IsSubscribed && License.Premium is { } time)
        {
            // Subscribed with a Premium record: no gauge, just the time left, and the action label
            // turns to "Add hours" when time is low.
            bool low = License.PremiumIsLow;
            var icon = PillText("\uE995", low ? "Coral" : "OnInk2");
            icon.FontFamily = (FontFamily)FindResource("IconFont");
            icon.Margin = new Thickness(0, 0, 8, 0);
            // Order matters in a DockPanel. The right-docked action and left-docked icon come
            // first, so the undocked text, added last, fills what remains.
            var row = new DockPanel
            {
                Children =
                {
                    Docked(PillText(low ? "Add hours" : "Voices",
                        low ? "Coral" : "OnInk2", FontWeights.SemiBold), Dock.Right),
                    Docked(icon, Dock.Left),
                    PillText(License.PremiumUsedUp ? "Premium time used up" : $"{
                        PremiumTime.Text(time.MinutesLeft)} premium left", "OnInkD", FontWeights.Medium),
                },
            };
            pill = row;
            action = () => ShowPage(Page.Voices);
            // The last TextBlock among the row's children is the time-left text, so the automation
            // name matches what is shown.
            tip = row.Children.OfType<TextBlock>().Last().Text;
        }
        else if (!License.IsSubscribed)
        {
            // no gauge at all for a plan that doesn't meter minutes
            var icon = PillText("\uE995", "OnInk2");
            icon.FontFamily = (FontFamily)FindResource("IconFont");
            icon.Margin = new Thickness(0, 0, 8, 0);
            pill = new DockPanel
            {
                Children =
                {
                    Docked(PillText(License.IsLapsed ? "Renew" : "Premium voices", "Coral", FontWeights.SemiBold), Dock.Right),
                    Docked(icon, Dock.Left),
                    PillText(License.IsLapsed ? "Plus has ended" : "Free plan", "OnInkD", FontWeights.Medium),
                },
            };
            // Free and lapsed readers are sent to Settings instead of Voices.
            action = () => ShowPage(Page.Settings);
            tip = License.IsLapsed ? "Plus has ended. Renew." : "Free plan. Premium voices.";
        }
        else
        {
            // A subscriber with no Premium record gets no pill. The null-forgiving operator only
            // satisfies the compiler, and the check below empties PlanPill.
            pill = null!;
        }

        if (pill is null)
        {
            PlanPill.Content = null;
            return;
        }
        // Every branch's content gets the same rounded raised face, then becomes the content of a
        // hand-cursor button.
        var face = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Child = pill };
        face.SetResourceReference(Border.BackgroundProperty, "InkRaised");
        var button = new Button
        {
            Cursor = Cursors.Hand,
            Template = RowTemplate(Color.FromArgb(10, 255, 255, 255)),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = face,
        };
        // The action is read when clicked, and the null-conditional keeps a click harmless if none
        // was set.
        button.Click += (_, _) => action?.Invoke();
        AutomationProperties.SetName(button, tip);
        PlanPill.Content = button;
    }

    /// <summary>One line of the plan box: small and quiet, the tone carried by its colour.</summary>
    private TextBlock PillText(string text, string brush, FontWeight? weight = null)
    {
        // Ellipsis trimming keeps long labels within the narrow pill instead of letting them
        // overflow.
        var block = new TextBlock
        {
            Text = text, FontSize = 12, FontWeight = weight ?? FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The brush is looked up by resource key, so callers pass names like "Coral" or "OnInkD",
        // not brushes.
        block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return block;
    }

    /// <summary>The banner at the top of Home: the free minutes while they show, otherwise Plus.</summary>
    private void RefreshOfferSlot()
    {
        // Clearing first keeps repeated refreshes from stacking cards. A subscriber without code
        // time ends with an empty slot.
        OfferSlot.Children.Clear();
        if (License.ShowsCodeTime)
        {
            OfferSlot.Children.Add(FreeMinutesCard());
        }
        else if (!License.IsSubscribed)
        {
            OfferSlot.Children.Add(PremiumOfferCard());
        }
    }

    /// <summary>
    /// The premium minutes as a card on Home: what's left, a switch for the premium voice, and where
    /// to get more.
    /// </summary>
    private UIElement FreeMinutesCard()
    {
        var p = License.Premium;
        // These are the same fallbacks as in the plan pill: 0 when used up, 30 when there is no
        // Premium record. included follows the same rule for the ring.
        int minutes = License.PremiumUsedUp ? 0 : p?.MinutesLeft ?? 30;
        int extraMinutes = License.PremiumUsedUp ? 0 : p?.ExtraMinutes ?? 0;
        int included = License.PremiumUsedUp ? 0 : p?.IncludedMinutesLeft ?? 30;
        bool low = minutes <= 5;
        string voice = PremiumName;
        // The cheapest label shown in the text is the price of the first entry in
        // Plans.ExtraPacks, so that list must not be empty.
        string buy = Plans.ExtraPacks[0].Price;

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The caps label drops "FREE" once minutes were bought now or ever.
        text.Children.Add(Caps(extraMinutes > 0 || License.EverBoughtHours
            ? "PREMIUM VOICE"
            : "FREE PREMIUM VOICE", "CoralText"));
        // There are three headlines: used up, listening with the voice now, or the voice waiting
        // to be switched on.
        text.Children.Add(Headline(
            minutes == 0
                ? License.EverBoughtHours
                    ? "Your premium time is used up."
                    : "Your free minutes are used up."
                : _app.Settings.PremiumEnabled
                    ? "You’re listening with " + voice + "."
                    : voice + " is ready when you are.",
            26));
        // The note also depends on the minutes. Used up offers hours from the cheapest pack or
        // Plus. Bought minutes explain the spending order. Otherwise it explains the fallback to
        // the Windows voice.
        var note = Text(minutes == 0
            ? $"Windows’ own voice reads from now on, free forever. Add an hour of {voice} from {buy}, or Plus brings {voice} back with 5 hours every month."
            : extraMinutes > 0
                ? "While it’s on, the text being read is sent to make the voice; nothing is stored. Your free minutes are used first, then the hours you bought. They never expire."
                : $"While it’s on, the text being read is sent to make the voice; nothing is stored. When the free minutes run out, Windows’ own voice takes over. Add hours from {buy}, or Plus gives you 5 hours of premium voices every month.",
            13.5, brush: "TextSecondary");
        note.Margin = new Thickness(0, 10, 0, 0);
        text.Children.Add(note);
        var links = Row(Prominent("Get Plus · $9.99 a month",
            () => Open("https://buy.stripe.com/PLUS_MONTHLY_LINK_ID"), false));
        // The switch only appears while minutes remain, since there is nothing to turn on once
        // they are gone.
        if (minutes > 0)
        {
            var toggle = new CheckBox
            {
                Style = (Style)FindResource("SwitchRow"), Content = "Read with " + voice,
                IsChecked = _app.Settings.PremiumEnabled, VerticalAlignment = VerticalAlignment.Center,
                FontSize = 13.5,
            };
            // Click, not Checked, is handled, so setting IsChecked while building does not call
            // SetPremiumEnabled; only the reader's click does.
            toggle.Click += (_, _) => _app.SetPremiumEnabled(toggle.IsChecked == true);
            links.Children.Add(toggle);
            toggle.Margin = new Thickness(16, 0, 0, 0);
        }
        var compare = LinkText("Compare plans", () => Open(Plans.ComparePlansUrl), 13.5);
        compare.Margin = new Thickness(16, 0, 0, 0);
        links.Children.Add(compare);
        links.Margin = new Thickness(0, 14, 0, 0);
        text.Children.Add(links);

        // More hours of this voice, right here where you use it
        var addLabel = Text("Or add hours. They never expire:", 12, FontWeights.SemiBold, "TextPrimary");
        addLabel.VerticalAlignment = VerticalAlignment.Center;
        addLabel.Margin = new Thickness(0, 4, 10, 0);
        var panel = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(Docked(addLabel, Dock.Left));
        // The extra-hour buttons sit beside the label and fill the rest of the DockPanel row.
        panel.Children.Add(ExtraHourButtons(false, false, true));
        text.Children.Add(panel);

        // The three columns hold the text filling the width, a fixed 28-pixel gap, and the ring
        // sized to its content.
        var card = new Grid();
        card.ColumnDefinitions.Add(new ColumnDefinition());
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        card.Children.Add(text);
        // The ring is built from remaining, included and bought minutes, so it can show both parts
        // of the time.
        var ring = Ring(minutes, included, extraMinutes, low);
        Grid.SetColumn(ring, 2);
        card.Children.Add(ring);
        // The low flag goes to Card as well, so the card's styling can reflect little time left.
        return Card(card, low, 18, 24);
    }

    /// <summary>Shows Plus: a free trial where one can start, a monthly and a yearly plan, and a voice sample.</summary>
    private UIElement PremiumOfferCard()
    {
        bool lapsed = License.IsLapsed;
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Caps(lapsed ? "PLUS HAS ENDED" : "PREMIUM VOICES", "CoralText"));
        text.Children.Add(Headline(lapsed ? "Bring the natural voices back." : "Hear it in a voice that sounds human.",
            26));
        var note = Text(
            lapsed
                ? "Your Windows voices still work, free forever. Renew Plus for 5 hours a month of Wyatt, Alicia, Sawyer and the other premium voices."
                : "Plus adds natural ElevenLabs voices like Wyatt, Alicia and Sawyer: 5 hours a month. Your Windows voices stay free forever.",
            13.5, brush: "TextSecondary");
        note.Margin = new Thickness(0, 10, 0, 0);
        text.Children.Add(note);

        // The trial is offered only to readers who can start one and whose Plus has not lapsed.
        if (License.CanStartTrial && !lapsed)
        {
            // While a start is in progress, the label changes and the button is disabled.
            // StartTrial also checks the flag itself.
            var trial = Prominent(_startingTrial ? "Starting…" : "Try it free · 30 minutes",
                StartTrial, true);
            trial.IsEnabled = !_startingTrial;
            var trialNote = Text("No card, no sign-up. While it's on, the text being read is sent to make the voice; nothing is stored.",
                12, brush: "TextSecondary");
            trialNote.MaxWidth = 330; // wraps
            trialNote.VerticalAlignment = VerticalAlignment.Center;
            var trialRow = Row(trial, trialNote);
            trialRow.Margin = new Thickness(0, 14, 0, 0);
            text.Children.Add(trialRow);
            // The message from the last failed attempt stays under the trial row until the next
            // attempt clears it.
            if (_trialProblem != null)
            {
                text.Children.Add(Text(_trialProblem, 12, brush: "CoralText"));
            }
        }

        // When the trial button is shown, monthly Plus drops to a bordered button so only one
        // action is prominent. Otherwise monthly Plus is the prominent one, worded "Renew" for a
        // lapsed plan.
        var monthly = License.CanStartTrial && !lapsed
            ? Bordered("Get Plus · $9.99 a month", () => Open("https://buy.stripe.com/PLUS_MONTHLY_LINK_ID"))
            : Prominent(lapsed ? "Renew Plus · $9.99 a month" : "Get Plus · $9.99 a month",
                () => Open("https://buy.stripe.com/PLUS_MONTHLY_LINK_ID"), false);
        var links = Row(monthly, Bordered("$79 a year, 4 months free",
            () => Open("https://buy.stripe.com/PLUS_YEARLY_LINK_ID")), LinkText("Compare plans", () => Open(Plans.ComparePlansUrl), 13.5));
        links.Margin = new Thickness(0, 12, 0, 0);
        text.Children.Add(links);

        // A sample of a premium voice, played right from the card.
        bool playing = _app.PreviewingSample == "home-sample";
        var mark = new Ellipse();
        mark.SetResourceReference(Shape.FillProperty, "Coral");
        var name = Text(playing ? "Playing Wyatt…" : "Hear Wyatt", 13.5, FontWeights.SemiBold, "TextPrimary");
        name.HorizontalAlignment = HorizontalAlignment.Center;
        name.Margin = new Thickness(0, 10, 0, 0);
        var length = Text("10-second sample", 12, brush: "TextSecondary");
        length.HorizontalAlignment = HorizontalAlignment.Center;
        var play = new Button
        {
            Cursor = Cursors.Hand, Width = 150, Template = PaperRowTemplate(),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new StackPanel
            {
                Children =
                {
                    new Grid
                    {
                        Width = 72, Height = 72, Children =
                        {
                            mark,
                            new System.Windows.Shapes.Path
                            {
                                Data = (Geometry)FindResource(playing ? "IconStop" : "IconPlay"),
                                Fill = Brushes.White, Stretch = Stretch.Uniform, Width = 24, Height = 24,
                                Margin = new Thickness(playing ? 0 : 4, 0, 0, 0),
                            },
                        },
                    },
                    name,
                    length,
                },
            },
        };
        play.Click += (_, _) =>
        {
            // playing is captured when the card is built, so the button only switches between play
            // and stop after the card is rebuilt.
            if (playing)
            {
                _app.StopPreviewSample();
            }
            else
            {
                _app.PreviewSample(Plans.VoiceSampleUrl, "home-sample");
            }
        };
        // The automation name follows the same state as the icon, so screen readers hear stop or
        // play to match.
        AutomationProperties.SetName(play, playing
            ? "Stop the sample"
            : "Play a 10-second sample of the premium voice Wyatt");

        // This uses the same three-column layout as the free-minutes card, with the sample button
        // in the auto column.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(text);
        Grid.SetColumn(play, 2);
        grid.Children.Add(play);
        return Card(grid, false, 18, 24);
    }

    /// <summary>Starts the free trial. The premium card is rebuilt while it starts and again once
    /// the outcome is known.</summary>
    private async void StartTrial()
    {
        // A second call during a start returns at once, so only one trial request runs at a time.
        if (_startingTrial)
        {
            return;
        }
        _startingTrial = true;
        // The old problem is cleared before the first rebuild, so a stale message does not sit
        // beside "Starting…".
        _trialProblem = null;
        // This rebuild shows the disabled "Starting…" button while the request is awaited.
        RefreshPremium();
        // Whatever StartTrialAsync returns is kept as the problem text, and a null result leaves
        // no message.
        _trialProblem = await _app.StartTrialAsync();
        _startingTrial = false;
        RefreshPremium();
        // Voices are rebuilt too, because a started trial changes what the premium views show.
        RefreshVoices();
    }

    /// <summary>What's left of the month: a meter so a reader sees at a glance how much is used.</summary>
    private void RefreshTimeSlot()
    {
        TimeSlot.Children.Clear();
        // Only subscribers get the time panel; for everyone else the slot stays empty.
        if (!License.IsSubscribed)
        {
            return;
        }
        bool low = License.PremiumIsLow;
        var slot = new StackPanel();
        var header = new DockPanel();
        header.Children.Add(Docked(LinkText("Voices", () => ShowPage(Page.Voices), 13.5), Dock.Right));
        header.Children.Add(Text("Premium voice time", 14.5, FontWeights.SemiBold, "TextPrimary"));
        slot.Children.Add(header);
        // Without a Premium record, the panel shows only the header and the top-up row, with no
        // amount, meter or details.
        if (License.Premium is { } time)
        {
            var left = Text(
                License.PremiumUsedUp ? "Used up" : PremiumTime.Text(time.MinutesLeft) + " left", 24, FontWeights.Bold,
                low ? "CoralText" : "TextPrimary");
            left.FontFamily = (FontFamily)FindResource("DisplayFont");
            left.Margin = new Thickness(0, 8, 0, 6);
            slot.Children.Add(left);
            // The meter takes the fraction remaining: with FractionUsed at 0.25 it is drawn
            // three-quarters full.
            slot.Children.Add(Meter(1 - time.FractionUsed, low ? "CoralText" : "Coral", double.NaN, 4));
            var detail = new List<string>();
            if (time.ExtraMinutes > 0)
            {
                detail.Add("Includes " + PremiumTime.Text(time.ExtraMinutes) + " you bought.");
            }
            if (License.Renews is { } renews)
            {
                // The date uses the current culture's month and day, with no year.
                detail.Add("Premium time renews " + renews.ToString("MMM d", CultureInfo.CurrentCulture) + ".");
                if (License.PremiumUsedUp)
                {
                    detail.Add("Windows’ voice reads until then.");
                }
            }
            // The billing date is added only when there is no premium renewal date, or it differs
            // by more than one day. A renewal on day 3 with billing on day 3 shows one line;
            // billing on day 10 adds a second.
            if (License.BillingRenews is { } billing && (License.Renews is not { } r ||
                Math.Abs((billing - r).TotalDays) > 1))
            {
                detail.Add(License.PlanName + " renews " + billing.ToString("MMM d", CultureInfo.CurrentCulture) + ".");
            }
            if (License.PaymentDue)
            {
                detail.Add("Payment failed: update your card with Manage subscription in Settings.");
            }
            // The detail sentences are joined with spaces. If none apply, an empty text block is
            // still added.
            var info = Text(string.Join(" ", detail), 12, brush: "TextSecondary");
            info.Margin = new Thickness(0, 8, 0, 0);
            slot.Children.Add(info);
        }
        var topUp = Text(License.PremiumIsLow
                ? "Add hours. They never expire:"
                : "Need more? Extra hours never expire:", 12, FontWeights.SemiBold, "TextPrimary");
        topUp.Margin = new Thickness(0, 10, 0, 0);
        slot.Children.Add(topUp);
        // Unlike the free-minutes card, these buttons take the low flag as their first argument.
        slot.Children.Add(ExtraHourButtons(low, false, false));

        // When time is low, the border thickness drops to 0 and the background switches to the
        // coral wash, so the colour carries the warning.
        var panel = new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 16), Child = slot,
            BorderThickness = new Thickness(low ? 0 : 1),
        };
        panel.SetResourceReference(Border.BackgroundProperty, low ? "CoralWash" : "Surface");
        panel.SetResourceReference(Border.BorderBrushProperty, "Rule");
        TimeSlot.Children.Add(panel);
    }
}
