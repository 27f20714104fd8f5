/*
 * Runs the tray app's process lifecycle: a single-instance guard, startup wiring, the tray icon
 * and menu, update scheduling, activation-link handling and the dashboard window. OnStartup claims
 * a named mutex. A later copy either passes its link to the running copy or signals a named event,
 * then exits. The first copy waits on that event on a background thread and shows its window on
 * each signal. It then subscribes to AppController events, starts the controller, creates the
 * tray, schedules update checks and registers and listens for links. The tray tooltip and badge
 * are redrawn on each Changed, and the menu is rebuilt each time it opens. The window and player
 * are created only when first needed.
 */
using System.Windows;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using Nordaren.Core;

namespace Nordaren;

public partial class App
{
    /// <summary>
    /// Used only by LoadTrayIcon, to size the tray icon to the system's small-icon size.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>
    /// Names in the Local\ namespace are per logon session, so copies running in different user
    /// sessions don't see each other.
    /// </summary>
    const string InstanceName = "Local\\Nordaren.Instance";
    const string ShowEventName = "Local\\Nordaren.Show";
    /// <summary>
    /// Created owned by the first copy and kept for the life of the process; OnExit disposes it.
    /// </summary>
    Mutex? _instance;
    EventWaitHandle? _showEvent;

    AppController? _app;
    TaskbarIcon? _tray;
    DashboardWindow? _window;
    /// <summary>
    /// The badge number currently drawn on the tray icon, or null for the plain icon; UpdateTray
    /// compares against it so the icon is only rebuilt on a change.
    /// </summary>
    int? _trayBadge;
    /// <summary>
    /// Created on first need and afterwards only hidden, never replaced, so later calls reuse the
    /// same window.
    /// </summary>
    PlayerWindow? _player;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Runs before the mutex check, so it sees the arguments of every launch, including a
        // second copy that exits right after.
        Updates.HandleInstallerEvents(e.Args);
        base.OnStartup(e);
        // A nordaren:// address that started this process the first time (no Nordaren was running yet).
        var startupLink = ActivationLink.In(e.Args);
        // initiallyOwned is true; firstInstance comes back false when another process already
        // created the mutex.
        _instance = new Mutex(true, InstanceName, out var firstInstance);
        if (!firstInstance)
        {
            // A link click that found it running already. A second copy would only be noise.
            if (startupLink is null || !ActivationLink.SendToRunning(startupLink))
            {
                // Reached when there is no link or the running copy couldn't take it. OpenExisting
                // throws if the event doesn't exist, and that case is ignored, so this copy still
                // exits quietly.
                try
                {
                    EventWaitHandle.OpenExisting(ShowEventName).Set();
                }
                catch
                {
                }
            }

            // This copy exits before creating a controller or tray, so OnExit finds those fields
            // null.
            Shutdown();
            return;
        }

        // Created only after the mutex is held, so a later copy's OpenExisting finds it. AutoReset
        // means each Set wakes the waiting thread exactly once.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        // A background thread, so it doesn't keep the process alive at exit. It blocks in WaitOne
        // and hands each signal to the dispatcher, because ShowWindow touches WPF objects.
        new Thread(() =>
            {
                while (_showEvent.WaitOne())
                {
                    Dispatcher.BeginInvoke(() => ShowWindow());
                }
            })
        { IsBackground = true, Name = "Nordaren show" }.Start();

        // UI-thread exceptions are logged and marked handled, so one failing handler doesn't end
        // the app.
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error("ui", args.Exception);
            args.Handled = true;
        };
        // Exceptions from other threads can only be logged here; marking them handled isn't
        // possible, so the process still ends.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception error)
            {
                Log.Error("fatal", error);
            }
        };

        Theme.Apply(Resources);
        var settings = AppSettings.Load();
        _app = new AppController(settings);
        _app.Usage.ApplyDefaultForNewInstall();
        _app.Usage.Step("opened");
        // Every handler is attached before Start, so events raised while Start runs already have a
        // listener.
        _app.Notice += message => NoticeWindow.Show(message);
        _app.TrialNotice += message => NoticeWindow.Show(message, TrialLinks());
        _app.FreeMinutesStartedByThemselves += () =>
            ShowWindow(DashboardWindow.Page.Home);
        // ShowWindow runs first so that _window exists by the time ShowReadingKey is called.
        _app.ChangeKeyWanted += () =>
        {
            ShowWindow(DashboardWindow.Page.Settings);
            _window?.ShowReadingKey();
        };
        _app.ReviewWanted += () => NoticeWindow.Show(
            "Enjoying Nordaren? A sentence about it helps other people find it.", "Write a review…",
            () => ReviewWindow.Open(_app, _window));
        // Any controller change refreshes both tray and player; reading progress refreshes only
        // the player.
        _app.Changed += UpdateTray;
        _app.Changed += UpdatePlayer;
        _app.Session.Progressed += UpdatePlayer;

        try
        {
            // A failed start is logged and reported, and startup carries on: the tray, update
            // checks and links are still set up below.
            _app.Start();
        }
        catch (Exception ex)
        {
            Log.Error("start", ex);
            MessageBox.Show(
                "Nordaren couldn't watch the reading key on this PC, so only Alt+Shift+R will work.",
                "Nordaren", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        CreateTray();
        // Right after the tray exists: the setup window can stay open for minutes and an update restart
        // closes it, which would otherwise stop the checking entirely.
        StartUpdateChecks();
        Log.Info($"started {DashboardWindow.Version} on Windows {Environment.OSVersion.Version}, {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}");
        try
        {
            // ProcessPath can be null, and then registration is skipped; a registration failure is
            // only logged.
            if (Environment.ProcessPath is { } executablePath)
            {
                // Nordaren.exe is also the address's handler.
                ActivationLink.Register(executablePath);
            }
        }
        catch (Exception ex)
        {
            Log.Error("activation links", ex);
        }

        // Links opened while Nordaren is running arrive on a listener thread and go to the same handler.
        ActivationLink.Listen(link => Dispatcher.BeginInvoke(() => ActivateFromLinkAsync(link)));
        // A link launch counts as past the welcome and saves that. It skips both the setup window
        // and the plain window display, because ActivateFromLinkAsync opens Settings itself. The
        // task is not awaited.
        if (startupLink is not null)
        {
            settings.WelcomeShown = true;
            settings.Save();
            _ = ActivateFromLinkAsync(startupLink);
            return;
        }

        var runningInTheBackground = e.Args.Contains("--background");
        // The flag is saved before the setup window opens, so quitting midway through setup
        // doesn't show it again on the next start.
        if (!settings.WelcomeShown)
        {
            settings.WelcomeShown = true;
            settings.Save();
            SetupWindow.Open(_app);
        }
        else if (!runningInTheBackground)
        {
            // Started by the user opens the window; a start with `--background` stays in the tray.
            ShowWindow();
        }
    }

    void CreateTray()
    {
        _tray = new TaskbarIcon
        {
            Icon = LoadTrayIcon(),
            ToolTipText = "Nordaren",
            NoLeftClickDelay = true,
            ContextMenu = new System.Windows.Controls.ContextMenu()
        };
        // The menu is rebuilt each time it opens, and opening it counts as the user coming back.
        _tray.ContextMenu.Opened += (_, _) =>
        {
            _app?.CameBack();
            BuildMenu(_tray.ContextMenu);
        };
        _tray.TrayLeftMouseUp += (_, _) => ShowWindow();
        _tray.ForceCreate(false);
        // Sets the tooltip and badge for the starting state instead of waiting for the first
        // Changed.
        UpdateTray();
    }

    static System.Drawing.Icon LoadTrayIcon()
    {
        // The icon's size in pixels follows Windows's small-icon metric, so the file's closest size is used.
        var smallIconSize = GetSystemMetrics(49);
        using var stream = Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/Nordaren.ico")).Stream;
        // A metric of 0 or less falls back to 16 by 16 pixels.
        return new System.Drawing.Icon(stream, smallIconSize > 0 ? smallIconSize : 16,
            smallIconSize > 0 ? smallIconSize : 16);
    }

    void UpdateTray()
    {
        // Changed is subscribed before CreateTray runs, so an early change finds no tray and
        // returns.
        if (_tray is null || _app is not { } app)
        {
            return;
        }

        var key = app.Settings.HoldKeyLabel;
        // Busy states describe themselves. Idle describes how to start reading: the hold key if
        // enabled, otherwise the read shortcut, otherwise just the name.
        var tip = app.Session.State switch
        {
            ReadingState.Preparing => "Nordaren: finding the text…",
            ReadingState.Speaking => "Nordaren: reading",
            ReadingState.Paused => "Nordaren: paused",
            _ => app.Settings.HoldKeyEnabled
                ? $"Nordaren: hold {key} to read"
                : app.ReadShortcutLabel is { } shortcut ? $"Nordaren: {shortcut} to read" : "Nordaren"
        };
        _tray.ToolTipText = tip;
        // Premium time is worth keeping where you can see it without opening anything: the number next to
        // the icon once it gets low, and 0 once there is none.
        var license = app.License;
        int? minutesBadge = null;
        // A badge appears only when the license shows code time, premium is switched on and a
        // premium allowance exists.
        if (license.ShowsCodeTime && app.Settings.PremiumEnabled && license.Premium is { } time)
        {
            // Low means under 300 extra characters or under 30 minutes. For example, 45 minutes
            // with 100 extra characters is low, while 45 minutes with 500 is not.
            var lowEnough = time.ExtraChars < 300 || time.MinutesLeft < 30;
            if (lowEnough)
            {
                // A used-up allowance shows 0. Otherwise the minutes left are shown, but a
                // fraction under a minute shows 1, so 0 only ever means none. For example,
                // MinutesLeft 0 with UsedChars 900 of LimitChars 1000 gives Max(0, 1) = 1.
                minutesBadge = license.PremiumUsedUp
                    ? 0
                    : Math.Max(time.MinutesLeft, time.MinutesLeft == 0 && time.UsedChars < time.LimitChars ? 1 : 0);
                // The extra tooltip line says "Premium voice" when there are at least 300 extra
                // characters, and "Free premium voice" otherwise.
                _tray.ToolTipText += license.PremiumUsedUp
                    ? license.EverBoughtHours ? "\nPremium voice time used up" : "\nFree premium minutes used up"
                    : $"\n{(time.ExtraChars >= 300 ? "Premium voice" : "Free premium voice")}: {Core.PremiumTime.Text(time.MinutesLeft)} left";
            }
        }

        // The icon is only redrawn when the badge changes; the tooltip carries the same text.
        if (minutesBadge != _trayBadge)
        {
            _trayBadge = minutesBadge;
            // The old icon is disposed only after the new one is assigned, so the tray never holds
            // a disposed icon.
            var replaced = _tray.Icon;
            // Invariant culture keeps the badge digits the same whatever the user's locale.
            _tray.Icon = minutesBadge is { } minutes
                ? TrayIcons.WithBadge(LoadTrayIcon(), minutes.ToString(System.Globalization.CultureInfo.InvariantCulture))
                : LoadTrayIcon();
            replaced?.Dispose();
        }
    }

    /// <summary>
    /// Runs on every progress tick as well as every change, so ShowNearTopRight is called
    /// repeatedly while reading. The player shows only when the setting is on and a session is
    /// active.
    /// </summary>
    void UpdatePlayer()
    {
        if (_app is null)
        {
            return;
        }

        if (_app.Settings.ShowPlayer && _app.Session.IsActive)
        {
            _player ??= new PlayerWindow(_app);
            _player.ShowNearTopRight();
        }
        else
        {
            _player?.Hide();
        }
    }

    void BuildMenu(System.Windows.Controls.ContextMenu menu)
    {
        if (_app is null)
        {
            return;
        }

        // Every open starts from an empty menu, so items reflect the state at that moment.
        menu.Items.Clear();
        var state = _app.Session.State;
        var license = _app.License;
        // A disabled first item that mirrors the tooltip's status text.
        menu.Items.Add(new System.Windows.Controls.MenuItem
        {
            Header = state switch
            {
                ReadingState.Speaking => "Reading",
                ReadingState.Paused => "Paused",
                ReadingState.Preparing => "Finding the text…",
                _ => _app.Settings.HoldKeyEnabled
                    ? $"Hold {_app.Settings.HoldKeyLabel} to read"
                    : _app.ReadShortcutLabel is { } shortcut ? $"{shortcut} to read" : "Nordaren"
            },
            IsEnabled = false
        });
        if (state == ReadingState.Idle)
        {
            menu.Items.Add(Item("Change the key…", _app.ChangeKey));
        }

        // A payment warning needs both a due payment and an active subscription.
        if (license.PaymentDue && license.IsSubscribed)
        {
            menu.Items.Add(Item("⚠ Payment failed: update your card…",
                () => ManageSubscription()));
        }
        var premiumStatus = _app.PremiumStatus;
        if (premiumStatus is not null)
        {
            // The header is the status text up to its first ". ", with the full text in the
            // tooltip. For example, "Low on time. Buy more." becomes "⚠ Low on time…"; text
            // without ". " is used whole.
            var premiumItem = Item("⚠ " + (license.PremiumUsedUp
                    ? "Premium voice time used up"
                    : premiumStatus.Split(". ")[0]) + "…",
                () => ShowWindow(DashboardWindow.Page.Voices));
            premiumItem.ToolTip = premiumStatus;
            menu.Items.Add(premiumItem);
        }

        if (state is ReadingState.Speaking or ReadingState.Paused)
        {
            menu.Items.Add(Item(state == ReadingState.Paused ? "Resume" : "Pause",
                () => _app.PauseOrResume()));
            menu.Items.Add(Item("Stop", () => _app.Stop()));
        }

        var marks = new System.Windows.Controls.MenuItem
        {
            Header = "Light up words",
            IsCheckable = true,
            IsChecked = _app.Settings.LightUpWords,
            ToolTip = "Lights up the word being spoken and shades its sentence, on the page."
        };
        marks.Click += (_, _) => _app.SetLightUpWords(marks.IsChecked);
        menu.Items.Add(marks);
        // One item for everything waiting in the queue, while the queue isn't already playing.
        var waiting = _app.Queue.Unlistened.Count;
        // Offered only when items are waiting and no queue playback is already running.
        if (waiting > 0 && _app.QueuePlaying is null)
        {
            menu.Items.Add(Item(waiting == 1 ? "Play your queue (1)" : $"Play your queue ({waiting})",
                () => _app.PlayQueue()));
        }

        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(Item("Open Nordaren", () => ShowWindow()));
        menu.Items.Add(Item("Queue…", () => ShowWindow(DashboardWindow.Page.Queue)));
        menu.Items.Add(Item("Voices…", () => ShowWindow(DashboardWindow.Page.Voices)));
        menu.Items.Add(Item("Settings…", () => ShowWindow(DashboardWindow.Page.Settings)));
        menu.Items.Add(Item("Send feedback…",
            () => FeedbackWindow.Open(_app, _window)));
        var review = Item("Write a review…", () => ReviewWindow.Open(_app, _window));
        review.ToolTip = "A sentence about Nordaren for nordaren.com, if you'd like it shown.";
        menu.Items.Add(review);
        menu.Items.Add(new System.Windows.Controls.Separator());
        // Premium items come next, then a restart item only when an update has been downloaded and
        // is waiting.
        AddPremiumItems(menu);
        var waitingForRestart = Updates.Waiting;
        if (waitingForRestart is not null)
        {
            menu.Items.Add(Item("Restart to update to " + waitingForRestart, () => Updates.RestartToUpdate(false)));
        }
        menu.Items.Add(Item("Setup guide…", () => SetupWindow.Open(_app)));
        menu.Items.Add(Item("How to use…", ShowHowToUse));
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(Item("Quit Nordaren", Quit));
    }

    /// <summary>
    /// Runs on the UI thread in both cases: the startup link and links passed to the listener.
    /// </summary>
    async Task ActivateFromLinkAsync(string link)
    {
        if (_app is null)
        {
            return;
        }

        // A link without a key ends here with a notice, and nothing is changed.
        var key = ActivationLink.KeyIn(link);
        if (key is null)
        {
            NoticeWindow.Show(
                "That link doesn't hold a license key. Copy the key from the page or email, and paste it in Settings › Subscription.");
            return;
        }

        LicenseManager license = _app.License;
        // Whitespace is stripped before comparing and activating, so a key broken across lines
        // still matches the saved one.
        var trimmed = new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // The replacement question is asked only when a different key is already saved. With no
        // key saved, or the same key, activation goes straight ahead.
        if (license.Key is { } existing && existing != trimmed)
        {
            // If the new key can't be verified, there is no prompt and activation proceeds;
            // ActivateKeyAsync's returned message then explains the problem.
            var verified = LicenseKey.Verify(trimmed).Item1;
            if (verified is not null && MessageBox.Show(
                    $"This PC already has a key for {license.Email}. Replace it with the key for {verified.Email}?",
                    "Nordaren", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                Log.Info("activation link: kept the saved license");
                return;
            }
        }

        // The Settings page shows the key while it is being activated.
        ShowWindow(DashboardWindow.Page.Settings);
        // Returns null on success; any other value is a message that is shown as it is.
        var fix = await _app.ActivateKeyAsync(trimmed);
        Log.Info("activation link: " + (fix is null ? "activated" : "not activated"));
        NoticeWindow.Show(fix ?? license.PlanName + " is on. Premium voices are ready: hold the key to hear them.");
    }

    // A waiting update installs on its own once Nordaren is idle and out of sight; the tray's restart
    // item installs it at once.
    void StartUpdateChecks()
    {
        // Only installed copies schedule anything; otherwise no timer is started.
        if (!Updates.Installed)
        {
            return;
        }

        // The first check runs a minute after start, then once a day.
        var firstCheck = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        firstCheck.Tick += (_, _) =>
        {
            firstCheck.Stop();
            CheckForUpdates();
        };
        firstCheck.Start();
        // The daily timer starts at the same moment as the one-minute timer, so its first tick
        // comes 24 hours after start.
        _updateTimer.Tick += (_, _) => CheckForUpdates();
        _updateTimer.Start();
        if (_app is not null)
        {
            // Any change in reading counts as activity for the idle install.
            _app.Session.StateChanged += () => _lastBusy = DateTime.Now;
        }

        // Every 30 seconds the tick asks MayInstallNow, passing: whether an update is waiting,
        // whether reading is active, whether a blocking window is visible, and the last busy time.
        // The timer is stopped before the restart, so the install is triggered once.
        _idleInstall.Tick += (_, _) =>
        {
            // Only these four window types block an idle install; a visible player or notice does
            // not.
            var showing = Windows.OfType<Window>().Any(w =>
                w.IsVisible && (w is DashboardWindow or SetupWindow or FeedbackWindow or ReviewWindow));
            if (Updates.MayInstallNow(Updates.Waiting is not null, _app?.Session.IsActive ?? false, showing,
                    _lastBusy, DateTime.Now))
            {
                _idleInstall.Stop();
                Updates.RestartToUpdate(true);
            }
        };
        _idleInstall.Start();
    }

    readonly System.Windows.Threading.DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromHours(24) };
    readonly System.Windows.Threading.DispatcherTimer _idleInstall = new() { Interval = TimeSpan.FromSeconds(30) };
    DateTime _lastBusy = DateTime.Now;

    // Looks for an update unless one is already waiting, and says when one is ready.
    internal static async void CheckForUpdates()
    {
        // No new check while a downloaded update is still waiting to install.
        if (Updates.Waiting is not null)
        {
            return;
        }

        // A null version means nothing new, and no notice is shown.
        var version = await Updates.CheckAsync();
        if (version is not null)
        {
            NoticeWindow.Show(
                $"Nordaren {version} is ready. It installs by itself when Nordaren isn't in use, or now: tray menu › Restart to update.");
        }
    }

    /// <summary>
    /// The text is built from the current settings, so lines for keys that aren't set up are left
    /// out.
    /// </summary>
    void ShowHowToUse()
    {
        if (_app is not { } app)
        {
            return;
        }

        var settings = app.Settings;
        var shortcut = app.ReadShortcutLabel;
        var lines = new List<string>();
        if (settings.HoldKeyEnabled)
        {
            lines.Add(
                $"• Reading key {settings.HoldKeyLabel}: hold it to read, let go to stop. " +
                "Tap it twice to keep reading; tap again to stop.");
        }

        lines.Add(shortcut is not null
            ? $"• Point the mouse at (or just left of) any text and press {shortcut}. " +
              "Reading starts there and continues forward; press it again to stop. Nothing scrolls."
            : "• Point the mouse at (or just left of) any text. " +
              "Reading starts there and continues forward. Nothing scrolls.");
        lines.Add("• Highlight text first to hear only the highlight.");
        // Find gives null when the saved hotkey matches no preset, and such keys get no mention.
        var pauseName = HotkeyCombo.Find(HotkeyCombo.PausePresets, settings.PauseHotkey)?.Label;
        var stopName = HotkeyCombo.Find(HotkeyCombo.StopPresets, settings.StopHotkey)?.Label;
        if (pauseName is not null || stopName is not null)
        {
            // Joins only the sentences that exist. For example, with a pause key P and no stop key
            // it reads "• P pauses and resumes. Esc stops too."
            lines.Add(
                $"• {string.Join(" ", new[] { pauseName is not null ? $"{pauseName} pauses and resumes." : null, stopName is not null ? $"{stopName} stops." : null }.Where(x => x is not null))} Esc stops too.");
        }
        else
        {
            lines.Add("• Esc stops.");
        }

        lines.Add("• In Google Docs and Edge’s PDFs the visible text is read from the screen, " +
                  "and reading stops at “End of visible text”.");
        var saveName = HotkeyCombo.Find(HotkeyCombo.SavePresets, settings.SaveHotkey)?.Label;
        if (saveName is not null)
        {
            lines.Add($"• Highlight text and press {saveName} to save it to your queue for later.");
        }

        // An empty entry becomes a blank line between the usage tips and the privacy note.
        lines.Add("");
        lines.Add(
            "Windows’ voices run on this PC: nothing you read is sent anywhere. Text goes out only while a premium voice is on (to make the audio; nothing is stored).");
        MessageBox.Show(string.Join("\n", lines), "How to use Nordaren");
    }

    // Premium voice time left and the ways to get more, for the plan the user is on.
    void AddPremiumItems(System.Windows.Controls.ContextMenu menu)
    {
        // Called only from BuildMenu after its null check on _app, hence the null-forgiving
        // operator.
        var license = _app!.License;
        var before = menu.Items.Count;
        // Subscribed counts only when it has an allowance. Statuses other than Subscribed, Free
        // and Lapsed add nothing.
        switch (license.Status)
        {
            case PlanStatus.Subscribed when license.Premium is { } included:
                menu.Items.Add(Item(license.PremiumUsedUp
                        ? "Premium voice time used up"
                        : "Premium voice: " + Core.PremiumTime.Text(included.MinutesLeft) + " left",
                    () => ShowWindow(DashboardWindow.Page.Voices)));
                AddBuyHours(menu, "Buy extra premium hours", "Never expire. Used after your monthly hours.");
                break;
            case PlanStatus.Free or PlanStatus.Lapsed:
                // Remaining code time takes precedence over the trial offer; the trial is offered
                // only when no time is shown.
                if (license.ShowsCodeTime && license.Premium is { } codeTime)
                {
                    menu.Items.Add(Item(
                        license.PremiumUsedUp
                            ? license.EverBoughtHours ? "Premium voice time used up" : "Free premium minutes used up: get Plus…"
                            : codeTime.ExtraChars >= 300 ? "Premium voice: " + Core.PremiumTime.Text(codeTime.MinutesLeft) + " left"
                                : "Free premium voice: " + Core.PremiumTime.Text(codeTime.MinutesLeft) + " left",
                        () => ShowWindow(DashboardWindow.Page.Voices)));
                }
                else if (license.CanStartTrial)
                {
                    menu.Items.Add(Item("Try premium voices free (30 minutes)…",
                        () => ShowWindow(DashboardWindow.Page.Voices)));
                }

                if (license.CanBuyHours)
                {
                    AddBuyHours(menu, "Buy premium hours", "Never expire. No subscription needed.");
                }

                // Always the last premium item for free or lapsed users: renewal when Plus has
                // ended, a general offer otherwise.
                menu.Items.Add(license.IsLapsed
                    ? Item("Plus has ended: renew for premium voices…",
                        () => ShowWindow(DashboardWindow.Page.Home))
                    : Item("Get premium voices…", () => ShowWindow(DashboardWindow.Page.Home)));
                break;
        }

        // The separator is added only when this method added items, judged by the count taken
        // before.
        if (menu.Items.Count > before)
        {
            menu.Items.Add(new System.Windows.Controls.Separator());
        }
    }

    void AddBuyHours(System.Windows.Controls.ContextMenu menu, string title, string note)
    {
        var license = _app!.License;
        var buy = new System.Windows.Controls.MenuItem { Header = title };
        // One submenu entry per pack. On the subscriber path CanBuyHours is not checked first, so
        // its packs can appear greyed out.
        foreach (var (hours, price, _) in Plans.ExtraPacks)
        {
            // Singular for exactly one hour: 1 gives "1 hour", and 5 gives "5 hours".
            var pack = Item($"{hours} hour{(hours == 1 ? "" : "s")} · {price}",
                () => _ = _app.OpenPackAsync(hours));
            pack.IsEnabled = license.CanBuyHours;
            buy.Items.Add(pack);
        }

        buy.Items.Add(new System.Windows.Controls.Separator());
        buy.Items.Add(new System.Windows.Controls.MenuItem { Header = note, IsEnabled = false });
        menu.Items.Add(buy);
    }

    // The two things a trial is for, right under the notice that says it ran out: getting more time, or a plan.
    IReadOnlyList<(string Label, Action Action)> TrialLinks() =>
    [
        ("Get Plus · $9.99 a month", () => OpenLink("https://buy.stripe.com/EXAMPLE_PAYMENT_LINK")),
        ($"Add {Plans.ExtraPacks[0].Hours} hour · {Plans.ExtraPacks[0].Price}", () =>
        {
            // _app is checked when the action is clicked, not when the list is built.
            if (_app is not null)
            {
                _ = _app.OpenPackAsync(Plans.ExtraPacks[0].Hours);
            }
        })
    ];

    async void ManageSubscription()
    {
        // Nothing opens when the controller is missing or no manage address comes back.
        if (_app is not null && await _app.License.ManageUrlAsync() is { } url)
        {
            OpenLink(url);
        }
    }

    static void OpenLink(string? url)
    {
        if (url is not null)
        {
            Net.OpenInBrowser(url);
        }
    }

    static System.Windows.Controls.MenuItem Item(string header, Action action)
    {
        var item = new System.Windows.Controls.MenuItem { Header = header };
        // The click handler only runs the action; the menu closes on its own.
        item.Click += (_, _) => action();
        return item;
    }

    void ShowWindow(DashboardWindow.Page? page = null)
    {
        if (_app is null)
        {
            return;
        }

        // The window is created on first use. Closed clears the field, so the next call builds a
        // fresh window instead of touching a closed one.
        if (_window is null)
        {
            _window = new DashboardWindow(_app);
            _window.Closed += (_, _) => _window = null;
            _window.Show();
        }

        if (page is { } p)
        {
            _window.ShowPage(p);
        }

        // Restores a minimized window before Activate, so it comes forward at its normal size.
        if (_window.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }

        _window.Activate();
    }

    void Quit()
    {
        _window?.Close();
        // Shutdown then runs OnExit, which disposes _tray and _app once more.
        _tray?.Dispose();
        _app?.Dispose();
        Log.Info("quit");
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Runs for every exit, including a second copy's, where _tray and _app are still null; the
        // mutex is released last.
        _tray?.Dispose();
        _app?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }
}
