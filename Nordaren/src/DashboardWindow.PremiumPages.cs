/*
 * Builds the premium-voice and subscription sections of the dashboard from the current license,
 * app settings and loaded voice list. Each refresh method clears its section and rebuilds it
 * completely, so it can be called again whenever license, settings, preview or voice state
 * changes. The premium section picks one of three layouts (trial time used up, subscribed or on
 * trial, free plan), then shares the hour-purchase, voice-list and voice-row helpers between them.
 * Voice rows either select a voice directly or run a caller-supplied pick action. The subscription
 * section's email-recovery flow keeps its state in `_showRecover` and `_recoverMessage` and calls
 * `RefreshSubscription` again to show each step.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Nordaren;

public partial class DashboardWindow
{
    /// <summary>
    /// Rebuilds the premium section. The first branch wins when a trial's premium time is used up,
    /// even if the license also reports a subscription. Otherwise subscribers and active trials get
    /// the on/off switch, meters and voice list, and everyone else gets the free-plan pitch with
    /// voices to preview.
    /// </summary>
    private void RefreshPremiumSection()
    {
        // Clearing first makes repeated calls replace the old controls instead of stacking a
        // second copy below them.
        PremiumSection.Children.Clear();
        PremiumSection.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Premium voices",
            Style = (Style)FindResource("GroupTitle"),
        });
        var group = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 8, 0, 8) };
        var settings = _app.Settings;
        // A used-up trial shows purchase options before any voices. The message depends on whether
        // hours were ever bought, so a buyer is not told their free minutes ran out.
        if (License.OnTrial && License.PremiumUsedUp)
        {
            group.Children.Add(Text(License.EverBoughtHours
                ? "Your premium time is used up. Windows’ voice reads from now on."
                : "Your free premium minutes are used up. Windows’ voice reads from now on.", 14));
            AddHours(group, prominent: true);
            var plans = PlusButtons();
            plans.Margin = new Thickness(0, 8, 0, 0);
            group.Children.Add(plans);
            AddVoicesToHear(group, "Hear each voice. Add hours or get Plus to read with any of them.");
        }
        else if (License.IsSubscribed || License.OnTrial)
        {
            // The local variable is declared before it is assigned so the click lambda below can
            // capture it and read its checked state.
            CheckBox toggle;
            toggle = new System.Windows.Controls.CheckBox
            {
                Style = (Style)FindResource("SwitchRow"),
                IsChecked = settings.PremiumEnabled,
                IsEnabled = settings.PremiumVoiceId is not null,
            };
            var row = toggle;
            row.Content = new System.Windows.Controls.StackPanel
            {
                Children =
                {
                    new System.Windows.Controls.TextBlock
                    {
                        Text = "Read with " + (settings.PremiumVoiceName is not null ? PremiumName : "a premium voice"),
                    },
                    Text(License.OnTrial
                        ? License.Premium?.ExtraChars > 0
                            ? "Windows’ voice takes over when your free minutes and hours are used up."
                            : "Windows’ voice takes over when the free minutes are used up."
                        : "Windows’ voice takes over when this month's time is used up.", 12, brush: "TextSecondary"),
                },
            };
            // The handler runs after the CheckBox has flipped its own state, so it passes the new
            // value. A null (indeterminate) state counts as off.
            row.Click += (_, _) => _app.SetPremiumEnabled(toggle.IsChecked == true);
            group.Children.Add(toggle);
            var premium = License.Premium;
            // Usage rows are drawn only when the license carries premium usage data. Without it
            // the section shows only the switch and the purchase and voice rows.
            if (premium is { } p)
            {
                group.Children.Add(new Border
                {
                    Style = (Style)FindResource("RowRule"),
                    Margin = new Thickness(0, 8, 0, 8),
                });
                var remaining = new DockPanel();
                var bar = new StackPanel { Orientation = Orientation.Horizontal };
                // The meter gets the share that is left, not the share used. For example,
                // FractionUsed 0.25 gives 0.75.
                bar.Children.Add(Meter(1 - p.FractionUsed, "Coral", 120, 4));
                var timeLeft = Text(Core.PremiumTime.Text(p.IncludedMinutesLeft));
                timeLeft.Margin = new Thickness(10, 0, 0, 0);
                bar.Children.Add(timeLeft);
                remaining.Children.Add(Docked(bar, Dock.Right));
                remaining.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = License.OnTrial ? "Free premium minutes left" : "Premium time left this month",
                    VerticalAlignment = VerticalAlignment.Center,
                });
                group.Children.Add(remaining);
                // The bought-time row appears only when extra characters exist. A trial labels
                // them as bought hours, and a subscription labels them as extra time.
                if (p.ExtraChars > 0)
                {
                    var extra = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
                    extra.Children.Add(Docked(new System.Windows.Controls.TextBlock
                    {
                        Text = Core.PremiumTime.Text(p.ExtraMinutes),
                    }, Dock.Right));
                    extra.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = License.OnTrial ? "Hours you bought" : "Extra time you bought",
                    });
                    group.Children.Add(extra);
                }
            }
            // During a trial, both the hour purchase (if allowed) and the Plus plan buttons appear
            // under the usage rows.
            if (License.OnTrial)
            {
                AddHours(group, prominent: false);
                var plans = PlusButtons();
                plans.Margin = new Thickness(0, 10, 0, 0);
                group.Children.Add(plans);
            }
            // Subscribers get hour buttons that are passed `PremiumIsLow`. The same flag is passed
            // as `prominent` in `AddHours`.
            if (License.IsSubscribed)
            {
                group.Children.Add(new Border
                {
                    Style = (Style)FindResource("RowRule"),
                    Margin = new Thickness(0, 8, 0, 8),
                });
                var buy = new DockPanel();
                buy.Children.Add(Docked(ExtraHourButtons(License.PremiumIsLow, false, false), Dock.Right));
                buy.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Buy more premium time",
                    VerticalAlignment = VerticalAlignment.Center,
                });
                group.Children.Add(buy);
                // Included hours are LimitChars divided by characters per hour. For example,
                // 300,000 chars at 1,000 chars per minute gives 300,000 / 60,000 = 5. Math.Max
                // keeps the divisor at 1 or more if CharsPerMinute is 0, and 5 is shown when there
                // is no usage data.
                var included = License.Premium is { } time
                    ? time.LimitChars / Math.Max(time.CharsPerMinute * 60, 1)
                    : 5;
                group.Children.Add(Text(
                    $"Extra hours never expire. They're used after your {included} included hours run out.",
                    12, brush: "TextSecondary"));
            }
            // Any status message from the app is shown as a warning above the voice list.
            if (_app.PremiumStatus is { } status)
            {
                var warning = Text("⚠ " + status, 13, brush: "CoralText");
                warning.Margin = new Thickness(0, 8, 0, 0);
                group.Children.Add(warning);
            }
            // With no voices loaded, the placeholder says "Loading the voices…" only when the
            // license has a route. Otherwise it is blank.
            if (_premiumVoices.Count == 0)
                group.Children.Add(Text(License.Route is null ? "" : "Loading the voices…", 12, brush: "TextSecondary"));
            foreach (var v in _premiumVoices)
            {
                group.Children.Add(new Border { Style = (Style)FindResource("RowRule") });
                // A row is marked selected only when it is the stored voice and premium reading is
                // on. With the switch off, no row is marked.
                group.Children.Add(PremiumVoiceRow(v, settings.PremiumVoiceId == v.Id && settings.PremiumEnabled));
            }
        }
        else
        {
            // Free plan, with the voices already there to hear.
            group.Children.Add(Text(
                "Natural ElevenLabs voices, 5 hours a month, included with Plus. No ElevenLabs account needed.",
                14,
                brush: "TextSecondary"));
            // The trial button shows "Starting…" and is disabled while `_startingTrial` is set.
            // This blocks a second start while one is running.
            if (License.CanStartTrial)
            {
                var start = Prominent(
                    _startingTrial ? "Starting…" : "Try premium voices free · 30 minutes",
                    StartTrial);
                start.IsEnabled = !_startingTrial;
                var note = Text("No card, no sign-up.", 12, brush: "TextSecondary");
                note.VerticalAlignment = VerticalAlignment.Center;
                var row = Row(start, note);
                row.Margin = new Thickness(0, 10, 0, 0);
                group.Children.Add(row);
                // A stored trial error is shown under the button until the next rebuild where it
                // is null.
                if (_trialProblem is not null)
                    group.Children.Add(Text(_trialProblem, 12, brush: "CoralText"));
            }
            AddHours(group, prominent: false);
            AddVoicesToHear(group, License.CanStartTrial
                ? "Hear each voice. Pick one to start your free minutes with it."
                : "Hear each voice. Add hours or get Plus to read with any of them.");
        }
        // The built group goes inside a Border styled "Group", and the privacy note is added after
        // it, outside that border.
        PremiumSection.Children.Add(new Border
        {
            Child = group,
            Style = (Style)FindResource("Group"),
        });
        var privacy = Text(
            "While a premium voice is on, the text you listen to is sent to ElevenLabs (through our server) to "
            + "make the audio. Nothing is stored.", 12.5, brush: "TextSecondary");
        privacy.Margin = new Thickness(4, 8, 0, 0);
        PremiumSection.Children.Add(privacy);
    }

    /// <summary>
    /// Adds the "Add premium time" row with hour-purchase buttons, but only when the license allows
    /// buying hours. Otherwise the group is left unchanged. `prominent` is forwarded to the button
    /// builder.
    /// </summary>
    private void AddHours(StackPanel group, bool prominent)
    {
        if (!License.CanBuyHours)
            return;
        group.Children.Add(new Border
        {
            Style = (Style)FindResource("RowRule"),
            Margin = new Thickness(0, 10, 0, 8),
        });
        var buy = new DockPanel();
        buy.Children.Add(Docked(ExtraHourButtons(prominent, false, false), Dock.Right));
        buy.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Add premium time",
            VerticalAlignment = VerticalAlignment.Center,
        });
        group.Children.Add(buy);
        group.Children.Add(Text(
            "Hours never expire, and need no subscription. Your free minutes are used first.",
            12, brush: "TextSecondary"));
    }

    /// <summary>
    /// Lists every loaded voice as an unselected row under an intro note. It adds nothing, not even
    /// the note, when the list is empty.
    /// </summary>
    private void AddVoicesToHear(StackPanel group, string intro)
    {
        if (_premiumVoices.Count == 0)
            return;
        var note = Text(intro, 12.5, brush: "TextSecondary");
        note.Margin = new Thickness(0, 14, 0, 4);
        group.Children.Add(note);
        foreach (var v in _premiumVoices)
        {
            group.Children.Add(new Border { Style = (Style)FindResource("RowRule") });
            // Picking a voice here does not select it directly. If a trial can start and none is
            // starting, the voice is stored and the trial begins. Otherwise the click plays that
            // voice's sample, unless that sample is already the one playing.
            group.Children.Add(PremiumVoiceRow(v, selected: false, onPick: () =>
            {
                if (License.CanStartTrial && !_startingTrial)
                {
                    _app.UsePremiumVoice(v);
                    StartTrial();
                }
                else if (v.PreviewUrl is { } url && _app.PreviewingSample != v.Id)
                    _app.PreviewSample(url, v.Id);
            }));
        }
    }

    /// <summary>
    /// Builds one clickable voice row: a radio mark on the left, a preview control on the right,
    /// and the voice's short name and detail in the middle. A supplied `onPick` replaces the
    /// default click, which makes the voice the premium voice.
    /// </summary>
    private UIElement PremiumVoiceRow(PremiumVoice v, bool selected, Action? onPick = null)
    {
        // While this voice's sample is playing, animated bars replace the play button, so the row
        // cannot start the same preview again.
        var playing = _app.PreviewingSample == v.Id;
        var play = playing
            ? (FrameworkElement)new PlayingBars { Width = 24 }
            : SymbolButton("PlayCircleShape", "Preview " + v.Short, () =>
            {
                if (v.PreviewUrl is { } url)
                    _app.PreviewSample(url, v.Id);
            });
        // Hidden rather than Collapsed keeps the preview slot's space, so rows without a sample
        // line up with rows that have one.
        play.Visibility = v.PreviewUrl is not null || playing ? Visibility.Visible : Visibility.Hidden;
        var button = new System.Windows.Controls.Button
        {
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Template = PaperRowTemplate(),
            Content = new DockPanel
            {
                Margin = new Thickness(0, 9, 0, 9),
                Children =
                {
                    Docked(RadioMark(selected), Dock.Left),
                    Docked(play, Dock.Right),
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new System.Windows.Controls.TextBlock
                            {
                                Text = v.Short,
                                FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
                            },
                            Text(v.Detail, 12, brush: "TextSecondary"),
                        },
                    },
                },
            },
        };
        // A resource reference keeps the text colour in step if the "TextPrimary" resource changes
        // later.
        button.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
        // The accessible name adds ", selected" so screen readers report the same state as the
        // radio mark and bold name.
        AutomationProperties.SetName(button, v.Short + ", premium voice" + (selected ? ", selected" : ""));
        button.Click += (_, _) =>
        {
            if (onPick is not null)
                onPick();
            else
                _app.UsePremiumVoice(v);
        };
        return button;
    }

    /// <summary>
    /// Rebuilds the subscription section. Subscribers see plan, renewal, payment state, key
    /// actions, code entry and a sharing switch. Everyone else sees their plan state, the Plus and
    /// Max offers, key or code entry, and a recover-by-email flow that re-renders itself through
    /// `_showRecover`.
    /// </summary>
    private void RefreshSubscription()
    {
        SubscriptionSection.Children.Clear();
        SubscriptionSection.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Subscription",
            Style = (Style)FindResource("GroupTitle"),
        });

        var group = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 10, 0, 10) };
        if (License.IsSubscribed)
        {
            var header = new DockPanel();
            header.Children.Add(Docked(
                Text(License.SubscriptionRenews is { } renews ? "Renews " + renews.ToString("MMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture) : "Active", 14, brush: "TextSecondary"),
                Dock.Right));
            // PlanName is read with the null-forgiving operator, so a subscribed license is
            // expected to carry a plan name.
            header.Children.Add(new System.Windows.Controls.TextBlock { Text = License.PlanName!, FontWeight = FontWeights.SemiBold });
            group.Children.Add(header);

            if (License.PaymentDue)
                group.Children.Add(Text("Payment failed: update your card with Manage subscription, or premium voices will stop.", 13, brush: "CoralText"));
            var signed = Text("Signed in as " + License.Email, 12, brush: "TextSecondary");
            signed.Margin = new Thickness(0, 4, 0, 8);
            group.Children.Add(signed);
            var actions = new DockPanel();
            actions.Children.Add(Docked(LinkText("Remove key from this PC", RemoveKey), Dock.Right));
            actions.Children.Add(Docked(Bordered("Manage subscription…", async () =>
            {
                // A null URL from the license means the billing page could not be fetched, so the
                // user gets a message instead of a browser window.
                var url = await License.ManageUrlAsync();
                if (url is not null)
                    Open(url);
                else
                    System.Windows.MessageBox.Show(this, "The billing page isn't available right now. Try again in a few minutes.", "Nordaren");
            }), Dock.Left));
            // The button is declared as null first so the click lambda can refer to it and change
            // its caption. The caption stays "Copied" or "Couldn't copy" until the section is
            // rebuilt.
            System.Windows.Controls.Button copy = null!;
            copy = Bordered("Copy key", () =>
            {
                // Nothing is copied, and the caption is left unchanged, when the license has no
                // key.
                if (License.Key is not { } key)
                    return;
                try
                {
                    // Clipboard.SetText throws ExternalException when the clipboard cannot be
                    // opened, for example when another process holds it. The catch turns that into
                    // a caption instead of a crash.
                    System.Windows.Clipboard.SetText(key);
                    copy.Content = "Copied";
                }
                catch (System.Runtime.InteropServices.ExternalException)
                {
                    copy.Content = "Couldn't copy";
                }
            });
            copy.Margin = new Thickness(8, 0, 0, 0);
            copy.ToolTip = "Your key works on all your computers, and your premium time is shared between them.";
            actions.Children.Add(Docked(copy, Dock.Left));
            group.Children.Add(actions);
            CodeRow(group);
            group.Children.Add(KeyBox("Bought hours on the website? Paste the code from the email", "Hours code", "Add"));
            group.Children.Add(new Border
            {
                Style = (Style)FindResource("RowRule"),
                Margin = new Thickness(0, 10, 0, 8),
            });
            // Other computers come from the app's stats and count as 0 when missing. For example,
            // 1 gives "1 other computer", 3 gives "3 other computers", and 0 leaves that sentence
            // out.
            var others = _app.Stats.Others?.Computers ?? 0;
            var share = new System.Windows.Controls.CheckBox
            {
                Style = (Style)FindResource("SwitchRow"),
                IsChecked = _app.Settings.ShareListening,
                Content = new StackPanel
                {
                    Children =
                    {
                        new System.Windows.Controls.TextBlock
                        {
                            Text = "Share words listened between your computers",
                        },
                        Text(
                            $"{(others > 0 ? "Home adds " + (others == 1 ? "1 other computer" : $"{others} other computers") + " with this key. " : "")}"
                            + "Your words and minutes per day go to nordaren.example with your key, never what you read or "
                            + "which apps. Off: this computer's numbers are deleted there.", 12, brush: "TextSecondary"),
                    },
                },
            };
            AutomationProperties.SetName(share, "Share words listened between your computers");
            // The awaited call runs after the CheckBox has already flipped, so it is given the new
            // value.
            share.Click += async (_, _) => await _app.SetShareListeningAsync(share.IsChecked == true);
            group.Children.Add(share);
        }
        else
        {
            // A lapsed subscription replaces the free-plan row with a notice naming the ended
            // plan. The plan offers below are shown either way.
            if (License.IsLapsed)
            {
                group.Children.Add(Text("Your " + License.PlanName + " subscription has ended. Windows voices still work; renew for premium voices.", 14, brush: "CoralText"));
            }
            else
            {
                var free = new DockPanel();
                free.Children.Add(Docked(Text("Windows voices, unlimited", 14, brush: "TextSecondary"), Dock.Right));
                free.Children.Add(new System.Windows.Controls.TextBlock { Text = "Free plan" });
                group.Children.Add(free);
            }
            group.Children.Add(new Border
            {
                Style = (Style)FindResource("RowRule"),
                Margin = new Thickness(0, 10, 0, 10),
            });
            group.Children.Add(PlanRow("Plus", Plans.PremiumHours,
                ("$9.99 a month", "https://buy.stripe.com/PLUS_MONTHLY_LINK_PLACEHOLDER"),
                ("$79 a year", "https://buy.stripe.com/PLUS_YEARLY_LINK_PLACEHOLDER"),
                4, null));
            group.Children.Add(new Border
            {
                Style = (Style)FindResource("RowRule"),
                Margin = new Thickness(0, 10, 0, 10),
            });
            group.Children.Add(PlanRow("Max", Plans.MaxHours,
                ("$24.99 a month", "https://buy.stripe.com/MAX_MONTHLY_LINK_PLACEHOLDER"),
                ("$249 a year", "https://buy.stripe.com/MAX_YEARLY_LINK_PLACEHOLDER"),
                2, "3× the premium time for 2.5× the price. Best for daily listeners."));
            group.Children.Add(new Border
            {
                Style = (Style)FindResource("RowRule"),
                Margin = new Thickness(0, 10, 0, 10),
            });

            CodeRow(group);
            group.Children.Add(KeyBox("Paste your key (starts with LIC1) or hours code (TRIAL1)", "License key or hours code", "Activate"));
            if (_showRecover)
            {
                var recover = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
                var email = new System.Windows.Controls.TextBox { Style = (Style)FindResource("Field"), Tag = "The email you paid with" };
                AutomationProperties.SetName(email, "Email");
                // The button is created with an empty action, and its real work is attached
                // through Click. That handler can then reference `send` and disable it before the
                // request is awaited.
                var send = Bordered("Email Me My Key", () => { });
                send.Margin = new Thickness(8, 0, 0, 0);
                send.Click += async (_, _) =>
                {
                    // Disabling before the await blocks repeat sends. There is no explicit
                    // re-enable: the rebuild after the await replaces the button with a new one.
                    send.IsEnabled = false;
                    // The returned message is kept in a field so the rebuilt section can show it
                    // under the email box.
                    _recoverMessage = await License.RecoverAsync(email.Text);
                    RefreshSubscription();
                };
                recover.Children.Add(Docked(send, Dock.Right));
                recover.Children.Add(email);
                group.Children.Add(recover);
                if (_recoverMessage is not null)
                    group.Children.Add(Text(_recoverMessage, 12, brush: "TextSecondary"));
            }
            else
            {
                var lost = LinkText("Lost your key or code? We'll email it to you", () =>
                {
                    // Setting the flag and rebuilding swaps this link for the email box and send
                    // button. The flag stays set until something else clears it.
                    _showRecover = true;
                    RefreshSubscription();
                }, 12.5);
                lost.Margin = new Thickness(0, 8, 0, 0);
                group.Children.Add(lost);
            }
        }
        SubscriptionSection.Children.Add(new Border
        {
            Child = group,
            Style = (Style)FindResource("Group"),
        });
        var fine = Text(
            "Windows voices are free and unlimited for everyone. Plus adds 5 hours a month of premium voices, Max 15; "
            + "anyone can add hours on the Voices page, with no subscription. Your key is checked on this PC; the app "
            + "asks the server only whether the subscription is active and how much premium time is left.",
            12.5, brush: "TextSecondary");
        fine.Margin = new Thickness(4, 8, 0, 0);
        SubscriptionSection.Children.Add(fine);
    }
}
