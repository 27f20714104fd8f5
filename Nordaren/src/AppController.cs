using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.Wave;
using Nordaren.Core;

namespace Nordaren;

internal sealed class AppController : IDisposable
{
    public AppSettings Settings { get; }
    public ReadingSession Session { get; }
    internal ReadingMarker Marker { get; }
    public StatsStore Stats { get; }

    /// <summary>Something to tell the person, in words. Never empty.</summary>
    public event Action<string>? Notice;

    /// <summary>The one notice worth a window: the free minutes are running out or used up.</summary>
    public event Action<string>? TrialNotice;

    /// <summary>The free minutes started without anyone asking (a reinstall, or an update reaching someone).</summary>
    public event Action? FreeMinutesStartedByThemselves;

    public event Action? ChangeKeyWanted;

    public void ChangeKey() => ChangeKeyWanted?.Invoke();
    public event Action? Changed;

    public string? ReadingApp => _entry?.App;
    public string? ReadingAppId => _entry?.AppId;
    public bool ReadingHighlight => _entry?.Selection ?? false;

    public string? PreviewingVoice { get; private set; }

    // read one listen into stats; called from every way a listen ends
    private void FinishEntry()
    {
        // The entry is taken and cleared before anything else runs, so a second call, or a
        // re-entrant end, never counts the same listen twice.
        var entry = _entry;
        _entry = null;
        PreviewingVoice = null;
        if (entry is null) { return; }
        Stats.Add(new ListenEntry(entry.Date, entry.App, entry.Words, entry.Seconds, entry.Selection, entry.AppId));
        // A listen with no spoken words still goes into the stats, but is not reported as usage
        // and does not count towards the review prompt.
        if (entry.Words > 0)
        {
            Usage.Reading(entry.AppId, entry.Selection, entry.Seconds, entry.Words, entry.Sentences, entry.Premium ? "premium" : "windows");
            CountReadingForReview();
        }
    }

    public event Action? ReviewWanted;

    // the review question comes once, a second after the reading that earns it
    private void CountReadingForReview()
    {
        // The count and the asked flag are saved together, so the question is asked at most once
        // across restarts.
        Settings.ReadingsDone++;
        var ask = ReviewPrompt.ShouldAsk(Settings.ReadingsDone, Settings.ReviewAsked);
        if (ask) { Settings.ReviewAsked = true; }
        Settings.Save();
        if (!ask) { return; }
        Log.Info("review: asked after the tenth reading");
        // The one-second timer puts the question after the reading has finished, instead of
        // interrupting the Ended handling that triggered it.
        var later = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        later.Tick += (_, _) =>
        {
            later.Stop();
            ReviewWanted?.Invoke();
        };
        later.Start();
    }

    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
    private readonly UiaWorker _focusWorker = new("Nordaren focus");
    private readonly UiaWorker _textWorker = new("Nordaren text");
    private readonly WebAccessibilityWake _webWake = new();
    private readonly HoldKeyHook _hook;
    private readonly HotKey _hotKey = new();
    private readonly HotKey _saveKey = new();
    private readonly HotKey _pauseKey = new();
    private readonly HotKey _stopKey = new();
    internal int OwnPid { get; init; } = Environment.ProcessId;
    private readonly HoldTapGesture _gesture = new() { InstantTapMax = 0.5 };
    private bool _gateOpen = true;
    private bool _fromScreen;
    private MediaPlayer? _preview;
    private Task? _afterPurchase;

    internal AppController(AppSettings settings, StatsStore? stats = null, QueueStore? queue = null, UsageReporter? usage = null)
    {
        Settings = settings;
        Usage = usage ?? new UsageReporter(settings, stats is null ? UsageReporter.DefaultPath : null, null);
        Stats = stats ?? StatsStore.Load();
        Queue = queue ?? QueueStore.Load();
        License = new LicenseManager(settings);
        License.Changed += () => Changed?.Invoke();
        Session = new ReadingSession(_ui);
        Marker = new ReadingMarker(Session, () => Settings.LightUpWords, _ui, () => Settings.ShadeSentence);
        // Listened fires once for each sentence spoken. On the premium route it also charges the
        // local estimate, except during a voice preview, where PreviewingVoice is set.
        Session.Listened += (words, seconds) =>
        {
            // premium route: the text's length is the cost
            // the local estimate is a ration, not a fact; the server keeps the record
            if (Session.UsingPremium && PreviewingVoice is null)
            {
                License.NotePremiumUse(words * 6);
                WarnIfPremiumNearlyUsed();
            }
            // A listen with no entry is still charged above, but nothing is added to the stats.
            if (_entry is null) { return; }
            _entry.Words += words;
            _entry.Sentences++;
            if (Session.UsingPremium) { _entry.Premium = true; }
            _entry.Seconds += seconds;
        };
        // all duplicate-sentence arbitration is in the session; this only reports
        Session.PremiumFailed += (message, usedUp) =>
        {
            // "used up" memory is written before the voice is swapped: the next sentence reads premium, and must find the answer already there
            if (usedUp) { License.NoteUsedUp(); }
            var trial = License.OnTrial;
            // Three messages: an ordinary failure with the voice name adjusted; used up on a paid
            // plan, naming the renewal date; used up on a trial, naming the cheapest pack.
            var text = !usedUp
                ? message.Replace("Apple voice", "Windows voice", StringComparison.Ordinal)
                : !trial
                    ? "This month's premium voice time is used up. Windows' voice reads until it renews" + RenewsText + ", or buy extra hours on the Voices page."
                    : $"{(License.EverBoughtHours ? "Your premium voice time is" : "Your free premium minutes are")} used up. Windows' voice reads from now on. "
                      + $"Add an hour from {Plans.ExtraPacks[0].Price} on the Voices page, or Plus gives you 5 hours every month.";
            PremiumStatus = text;
            // Only a used-up trial gets the window-worthy TrialNotice. Every other failure is an
            // ordinary notice.
            if (usedUp && trial) { TrialNotice?.Invoke(PremiumStatus); }
            else { Notice?.Invoke(PremiumStatus); }
            Changed?.Invoke();
        };
        _hook = new HoldKeyHook(_focusWorker);
        _hook.Key += (down, t) => _ui.BeginInvoke(() => OnHoldKey(down, t));
        _hook.Escape += () => _ui.BeginInvoke(Stop);
        _hotKey.Pressed += OnShortcut;
        _saveKey.Pressed += () => _ = SaveHighlightAsync();
        _pauseKey.Pressed += PauseOrResume;
        _stopKey.Pressed += Stop;
        Session.StateChanged += () =>
        {
            _hook.ReadingActive = Session.IsActive;
            Changed?.Invoke();
        };
        // Ended runs for every way a reading ends, so this is the single place that closes the
        // entry, resets gesture state and moves the queue on.
        Session.Ended += how =>
        {
            FinishEntry();
            _ = ShareListeningAsync();
            _gesture.ReadingEnded();
            _pausedForTap = false;
            _gatedStart = null;
            if (QueuePlaying is { } played)
            {
                QueuePlaying = null;
                // A queued item counts as listened, and the next one starts, only when it ended
                // with Finished. A stop or a failure leaves it unlistened.
                if (how == ReadingEnd.Finished)
                {
                    Queue.MarkListened(played);
                    if (Queue.Next(played) is { } next)
                    {
                        // The next item starts through BeginInvoke so that it begins after this
                        // Ended handler has returned. The early return also skips the end-of-text
                        // notices between queued items.
                        _ui.BeginInvoke(() => PlayQueue(next.Id));
                        return;
                    }
                }
            }
            if (how == ReadingEnd.Failed) { Notice?.Invoke("The voice stopped unexpectedly. Try again, or pick another voice in Settings."); }
            if (how == ReadingEnd.Finished && _fromScreen) { Notice?.Invoke("End of visible text. Scroll down and point again to keep going."); }
            _fromScreen = false;
        };
    }

    private Action? _gatedStart;
    private bool _pausedForTap;

    public void Start()
    {
        // Settings first, so a hook that fails to start still leaves the read shortcut registered,
        // as the warning at start says.
        ApplySettings();
        _hook.Start();
        ResetVolumeOnce();
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.SessionSwitch += OnSessionSwitch;
        WarmUp();
        _webWake.Start();
        _ = RefreshSharedPronunciationsAsync();
        _ = StartFreeMinutesForNewInstallAsync();
        _ = CheckLicenseAndShareAsync();
        _licenseTimer.Tick += (_, _) => _ = CheckLicenseAndShareAsync();
        _licenseTimer.Start();
    }

    public LicenseManager License { get; }

    private readonly System.Windows.Threading.DispatcherTimer _licenseTimer = new() { Interval = TimeSpan.FromMinutes(30) };

    /// <summary>Shown on the Voices page and in Settings: what premium did, and how to make it listen. Cleared when it's fixed.</summary>
    public string? PremiumStatus { get; private set; }

    public bool PremiumReady => Settings.PremiumEnabled && Settings.PremiumVoiceId is not null
        && License.Route is not null && !License.PremiumUsedUp;

    internal async Task StartFreeMinutesForNewInstallAsync(bool? justInstalled = null)
    {
        var installed = justInstalled ?? Updates.JustInstalled;
        if (FreeMinutesStart.Decide(License.CanStartTrial,
                                    justInstalled: installed,
                                    startedBefore: Settings.FreeMinutesAutoStarted) != FreeMinutesStart.Step.Start)
        {
            return;
        }
        // mark it before asking: a failed request must not become a retry stampede at every launch
        Settings.FreeMinutesAutoStarted = true;
        Settings.Save();
        var bad = await StartTrialAsync();
        // a first run is the normal case, so only someone who already had an install is told
        var how = Settings.IsNewInstall ? "new install" : installed ? "reinstall" : "update from before them";
        Log.Info("free minutes for a " + how + ": " + (bad is null ? "on" : "not available"));
        // A fresh install starts the minutes quietly. A reinstall or an update that started them
        // gets the event, so it can be explained.
        if (bad is null && !Settings.IsNewInstall)
        {
            FreeMinutesStartedByThemselves?.Invoke();
        }
    }

    private string RenewsText => License.Renews is { } d ? " on " + d.ToString("MMM d") : "";

    private PremiumRoute? PremiumFor(string appId)
    {
        if (!PremiumReady) { return null; }
        // an app with its own voice keeps it; no surprise model calls
        if (Settings.AppVoices.Any(r => string.Equals(r.AppId, appId, StringComparison.OrdinalIgnoreCase))) { return null; }
        return new PremiumRoute(License.Route!, Settings.PremiumVoiceId!, left =>
        {
            // The remaining-free callback comes from the speech path. It is moved to the UI thread
            // at background priority before the license and the settings are touched.
            _ui.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                License.NoteFreeLeft(left);
                FreeMinutesCountdown();
            });
        }, License.RouteAlso);
    }

    // one countdown for every trial: notice tiers, cheapest pack named
    private void FreeMinutesCountdown()
    {
        // No countdown is shown outside a trial, once premium is used up, or when at least 300
        // extra characters were bought on top of the trial.
        if (!License.OnTrial || License.Premium is not { } p || License.PremiumUsedUp || p.ExtraChars >= 300) return;
        var minutesLeft = p.MinutesLeft;
        var pack = Plans.ExtraPacks[0].Price;
        // Tiers are checked from smallest to largest, and only the first one reached is used. With
        // 3 minutes left, tier 1 is skipped (3 ≥ 2), and tier 5 fires if it has not been noticed
        // yet. Tier 10 is then never reached on that call.
        foreach (var tier in (int[])[1, 5, 10])
        {
            if (minutesLeft >= tier + 1) continue;
            // A tier already noticed stops the loop, so a larger tier is never shown after a
            // smaller one.
            if (Settings.FreeMinutesNoticed.Contains(tier)) return;
            Settings.FreeMinutesNoticed.Add(tier);
            Settings.Save();
            var voice = Settings.PremiumVoiceName?.Split(" - ")[0] ?? "the premium voice";
            var text = tier == 1
                ? $"Less than a minute of free {voice} left. Then Windows' voice reads. Add an hour from {pack}, or Plus gives you 5 hours every month."
                : $"{minutesLeft} free minutes of {voice} left. Add an hour from {pack}, or Plus gives you 5 hours every month, for $9.99 a month.";
            PremiumStatus = text;
            TrialNotice?.Invoke(text);
            Log.Info($"free minutes: {tier}-minute notice");
            return;
        }
    }

    // which period a notice refers to: a paid one can be spent twice in a month
    private string NoticePeriod => License.Renews is { } d ? d.ToString("yyyy-MM-dd") : (License.HoursEpoch == 0 ? "current" : $"current-{License.HoursEpoch}");

    // one notice when an hour or less is left in the period
    private void WarnIfPremiumNearlyUsed()
    {
        if (License.Premium is not { LimitChars: > 0 } p) { return; }
        // a trial counts down in its own tiers
        if (License.OnTrial) { FreeMinutesCountdown(); return; }
        if (p.MinutesLeft > 60) { return; }
        var period = NoticePeriod;
        // One warning per period: the saved key blocks repeats until the period or the epoch
        // changes.
        if (Settings.PremiumWarnedFor == period) { return; }
        Settings.PremiumWarnedFor = period;
        Settings.Save();
        // Math.Max keeps the text from saying "0 minutes" when less than one whole minute is left.
        PremiumStatus = $"About {Math.Max(p.MinutesLeft, 1)} minutes of premium voice left this month. After that Windows' voice reads until it renews{RenewsText}.";
        Notice?.Invoke(PremiumStatus);
    }

    public void PreviewSample(string url, string id)
    {
        StopPreviewSample();
        Session.Stop();
        _preview = new MediaPlayer();
        _preview.MediaEnded += (_, _) => StopPreviewSample();
        _preview.MediaFailed += (_, _) => { StopPreviewSample(); Notice?.Invoke("Couldn't play the sample. Check your connection."); };
        _preview.Open(new Uri(url));
        _preview.Play();
        PreviewingSample = id;
        Changed?.Invoke();
    }

    public void StopPreviewSample()
    {
        _preview?.Stop();
        _preview?.Close();
        _preview = null;
        if (PreviewingSample is null) { return; }
        PreviewingSample = null;
        Changed?.Invoke();
    }

    public string? PreviewingSample { get; private set; }

    // runs at every start, and on demand after a fix is sent
    // once a day is enough for ordinary life
    public async Task RefreshSharedPronunciationsAsync(bool force = false)
    {
        // A check is skipped if one succeeded less than a day ago, unless forced. A failed fetch
        // leaves the timestamp alone, so the next start tries again.
        if (!force && Settings.SharedPronunciationsAt is { } at && DateTime.UtcNow - at < TimeSpan.FromDays(1)) { return; }
        var shared = await Feedback.SharedAsync();
        if (shared is null) { return; } // couldn't check: keep what we have, try again next time
        Settings.SharedPronunciations = shared;
        Settings.SharedPronunciationsAt = DateTime.UtcNow;
        Settings.Save();
        ApplySettings();
    }

    private void ResetVolumeOnce()
    {
        // The reset runs once per install. The flag is set even when the reset throws, so a
        // failure is not retried at every start.
        if (Settings.VolumeReset) { return; }
        // sets this app's audio session back to full volume, once
        try
        {
            using var dev = new WaveOutEvent();
            // Opening a silent 16 kHz mono device is enough to reach this app's audio session and
            // set its volume to full. Nothing is played.
            dev.Init(new SilenceProvider(new WaveFormat(16000, 16, 1)));
            dev.Volume = 1f;
            Log.Info("audio volume reset to full (once)");
        }
        catch (Exception e) { Log.Error("volume reset", e); }
        Settings.VolumeReset = true;
        Settings.Save();
    }

    public void WarmUp()
    {
        // The voice and pace are read on the UI thread before Task.Run, so the background warm-up
        // does not read settings from another thread.
        var voice = Settings.VoiceId;
        var pace = Settings.PaceValue;
        Task.Run(async () =>
        {
            var watch = Stopwatch.StartNew();
            try
            {
                await Session.WarmUpAsync(voice, pace);
                // first use otherwise pays the recogniser's start-up
                if (ScreenOcr.Engine is not null)
                {
                    // The warm-up image is a plain white 64 by 32 BGRA-sized buffer. It exercises
                    // the OCR engine without needing any real screen content.
                    var blank = new PixelBuffer(64, 32, Enumerable.Repeat<byte>(255, 64 * 32 * 4).ToArray(),
                        new ScreenRect(0, 0, 64, 32));
                    await ScreenOcr.ReadPartAsync(blank, blank.Area);
                }
                // same reason for UIA: the first focus query otherwise pays its initialisation while someone is already listening
                await _textWorker.Run(a => a.GetRootElement());
                await _focusWorker.Run(a => a.GetRootElement());
                Log.Info($"warm-up {watch.ElapsedMilliseconds} ms");
            }
            catch (Exception e) { Log.Error("warm-up", e); }
        });
    }

    public void SetLightUpWords(bool on)
    {
        Settings.LightUpWords = on; Settings.Save();
        Log.Info("light up words: " + (on ? "on" : "off"));
        ApplySettings();
    }

    public void SetShadeSentence(bool on)
    {
        Settings.ShadeSentence = on; Settings.Save();
        Log.Info("light up: " + (on ? "the word and its sentence" : "just the word"));
        Changed?.Invoke();
    }

    public void ApplySettings()
    {
        Uia.WantsSources = Settings.LightUpWords;
        Session.WantsMarks = Settings.LightUpWords;
        Marker.Switched(Settings.LightUpWords);
        _gesture.InstantStart = Settings.InstantStart;
        // While a new reading key is being chosen, the hook stays off, so the keys pressed to pick
        // it are not read as holds.
        _hook.Enabled = Settings.HoldKeyEnabled && !_choosingKey;
        // A missing custom key code becomes 0.
        _hook.CustomVk = (uint)(Settings.HoldKeyCode ?? 0);
        _hook.Mods = (int)Settings.HoldKeyModsInUse;
        _hook.Choice = Settings.HoldKeyValue;
        SpeechCleanup.Enabled = Settings.CleanUpSymbols;
        Pronunciations.Rules = Pronunciations.Combined(Settings.Pronunciations,
            Settings.SharedPronunciations, Settings.UseSharedPronunciations);
        // a clean slate, so a wrong exclusion can always be unpicked by taking it out of the list
        Uia.UserExclusions = Settings.Exclusions.Select(e => e.Trim().ToLowerInvariant()).Where(e => e.Length > 0).ToHashSet();
        // HotkeyProblem is cleared first and then set by any registration that fails, so only the
        // last taken shortcut is reported.
        HotkeyProblem = null;
        RegisterHotkey(_hotKey, Settings.ShortcutEnabled
            ? HotkeyCombo.Find(HotkeyCombo.ReadPresets, Settings.ReadHotkey) ?? HotkeyCombo.ReadPresets[0] : null);
        RegisterHotkey(_saveKey, HotkeyCombo.Find(HotkeyCombo.SavePresets, Settings.SaveHotkey));
        RegisterHotkey(_pauseKey, HotkeyCombo.Find(HotkeyCombo.PausePresets, Settings.PauseHotkey));
        RegisterHotkey(_stopKey, HotkeyCombo.Find(HotkeyCombo.StopPresets, Settings.StopHotkey));
        if (HotkeyProblem is not null) { Notice?.Invoke(HotkeyProblem); }
        Changed?.Invoke();
    }
    private void RegisterHotkey(HotKey key, HotkeyCombo? combo)
    {
        // a taken shortcut fails quietly: the app keeps working and says which one is taken
        if (!key.Register(combo) && combo is not null) { HotkeyProblem = combo.Label + " is already used by another app. Pick another one."; }
    }

    private bool _choosingKey;

    public void ChoosingReadingKey(bool listening)
    {
        _choosingKey = listening;
        // _choosingKey is kept so that an ApplySettings call during the choice does not switch the
        // hook back on.
        _hook.Enabled = Settings.HoldKeyEnabled && !listening;
    }

    public string? ChooseReadingKey(int vk, int scanCode, KeyMods mods)
    {
        // The key is recognised by its scan code, so it is recorded as BelowEsc whatever virtual
        // key the layout reports for it.
        var belowEsc = scanCode == ReadingKeys.BelowEscScanCode;
        var refused = ReadingKeys.Refusal(vk, mods, belowEsc) ?? ReadingKeys.WindowsRefusal(mods);
        if (refused is not null) { return refused; }
        var own = OwnShortcut(vk, mods);
        if (own is not null) { return own.Value.Label + " is Nordaren’s shortcut to " + own.Value.Purpose + ". Choose another combination."; }
        // Ctrl+Alt without Win acts as AltGr on some layouts. If that combination types a
        // character, it is refused as a hold key.
        if ((mods & (KeyMods.Ctrl | KeyMods.Alt)) == (KeyMods.Ctrl | KeyMods.Alt)
            && (mods & KeyMods.Win) == KeyMods.None && Native.TypesWithCtrlAlt(vk, (mods & KeyMods.Shift) != 0))
        { return "On this keyboard that combination types a character (AltGr). Choose another one."; }
        // Choices that have their own HoldKeyChoice value are stored as that value. Any other key
        // is stored as Custom with its virtual key code.
        if (belowEsc) { Settings.HoldKeyValue = HoldKeyChoice.BelowEsc; }
        else if (vk == ReadingKeys.F6) { Settings.HoldKeyValue = HoldKeyChoice.F6; }
        else
        {
            Settings.HoldKeyCode = vk;
            Settings.HoldKeyValue = HoldKeyChoice.Custom;
        }
        Settings.HoldKeyMods = (int)mods;
        Settings.HoldKeyEnabled = true;
        Settings.Save();
        Log.Info("reading key: " + Settings.HoldKeyLabel);
        ApplySettings();
        return null;
    }

    // one shortcut, one job: a hold key equal to a read, save, pause or stop shortcut would act twice
    private (string Label, string Purpose)? OwnShortcut(int vk, KeyMods mods)
    {
        // The modifiers are packed into the same bit layout that HotkeyCombo.Modifiers uses (Alt
        // 1, Ctrl 2, Shift 4, Win 8), so the comparison below is exact. For example, Ctrl+Shift
        // gives 6.
        var modifiers = (mods.HasFlag(KeyMods.Alt) ? 1u : 0u) | (mods.HasFlag(KeyMods.Ctrl) ? 2u : 0u)
            | (mods.HasFlag(KeyMods.Shift) ? 4u : 0u) | (mods.HasFlag(KeyMods.Win) ? 8u : 0u);
        var candidates = new (HotkeyCombo? Combo, string Purpose)[]
        {
            (Settings.ShortcutEnabled ? HotkeyCombo.Find(HotkeyCombo.ReadPresets, Settings.ReadHotkey) ?? HotkeyCombo.ReadPresets[0] : null, "read"),
            (HotkeyCombo.Find(HotkeyCombo.SavePresets, Settings.SaveHotkey), "save a highlight to the queue"),
            (HotkeyCombo.Find(HotkeyCombo.PausePresets, Settings.PauseHotkey), "pause"),
            (HotkeyCombo.Find(HotkeyCombo.StopPresets, Settings.StopHotkey), "stop"),
        };
        foreach (var candidate in candidates)
        {
            var combo = candidate.Combo; var purpose = candidate.Purpose;
            if (combo is not null && combo.Vk == (uint)vk && combo.Modifiers == modifiers) { return (combo.Label, purpose); }
        }
        return null;
    }

    public string? HotkeyProblem { get; private set; }

    public string? ReadShortcutLabel => Settings.ShortcutEnabled
        ? (HotkeyCombo.Find(HotkeyCombo.ReadPresets, Settings.ReadHotkey) ?? HotkeyCombo.ReadPresets[0]).Label
        : null;

    // ---- queue: save a highlight, hear it later, remember after reboot ----
    public QueueStore Queue { get; }

    /// <summary>The queued item being read, if the current listen came from the queue.</summary>
    public Guid? QueuePlaying { get; private set; }

    /// <summary>Read whatever is highlighted anywhere right now and keep it in the queue. UIA property reads talk
    /// to the foreground app, so this runs off the UI thread exactly like reading aloud does.</summary>
    public async Task SaveHighlightAsync()
    {
        // The pointer and the foreground process are read at press time, before any await, so the
        // lookup uses where the pointer was when the key was pressed.
        _ = Native.GetCursorPos(out var pointer);
        var foreground = Native.ForegroundPid();
        TextFound found;
        try { found = await _textWorker.Run(a => Uia.Find(a, pointer, foreground, OwnPid)); }
        catch (Exception e) { Log.Error("save highlight", e); Notice?.Invoke("Couldn't get the highlight from that app."); return; }
        // Docs pages are read from the screen without marks. The local flag is not needed for
        // saving.
        if (found.Docs is { } docs) { (found, _) = await GoogleDocs.ReadFromScreenAsync(found, docs, pointer, false); }
        // the same rescue as reading aloud: a PDF with nothing highlighted through UIA is asked on the screen
        if (found.Pdf is { } pdf && found.Selection.Outcome == SelectionOutcome.UseCursor
            && await EdgePdf.HighlightAsync(pdf, () => _textWorker.Run(a => EdgePdf.VisibleText(a, pdf))) is { } seen)
        { found = found with { Selection = SelectionDecision.Read(seen) }; }
        // Only a highlight that was actually read and is not empty is saved. A refused field gets
        // its own message.
        if (found.Selection.Outcome != SelectionOutcome.ReadSelection || found.Selection.Text is not { Length: > 0 } text)
        {
            Notice?.Invoke(found.Selection.Outcome == SelectionOutcome.RefusePassword
                ? "Passwords are never saved." : "Highlight some text first, then press the save shortcut again.");
            return;
        }
        Queue.Add(new QueueItem(Guid.NewGuid(), DateTime.Now, AppNames.Friendly(found.AppName), found.AppName, text, false));
        Log.Info("queue: saved a highlight from " + found.AppName + ", " + SizeBucket(text.Length));
        var waiting = Queue.Unlistened.Count;
        Notice?.Invoke(waiting == 1 ? "Saved to your queue." : $"Saved to your queue ({waiting} waiting).");
    }

    /// <summary>Start the next unlistened item, or one the person chose. Goes through the same path as any listen,
    /// so voices, pronunciations and the free-minutes allowance all apply to it.</summary>
    public void PlayQueue(Guid? from = null)
    {
        var item = from is { } id ? Queue.Items.FirstOrDefault(i => i.Id == id) : Queue.Unlistened.FirstOrDefault();
        if (item is null) { return; }
        // The generation is taken before the previous entry is closed, so the earlier reading is
        // superseded first.
        var generation = Session.BeginPreparing(0);
        FinishEntry();
        _gateOpen = true;
        var chunks = TextSegmenter.Chunks(item.Text, 320);
        // An item with no readable text cancels the preparing session rather than leaving it
        // waiting.
        if (chunks.Count == 0) { Session.Cancel(); return; }
        QueuePlaying = item.Id;
        _entry = new Entry { Date = DateTime.Now, App = item.AppName, AppId = item.AppId, Selection = true };
        Last = new LastReading(DateTime.Now, item.AppName, "queue", "queue", chunks[0].Text);
        var premium = PremiumFor(item.AppId);
        // The voice id carries a "premium:" prefix when the cloud voice reads, so the last reading
        // shows which route was used.
        LastVoiceId = premium is null ? Settings.VoiceFor(item.AppId) ?? "" : "premium:" + premium.VoiceId;
        Session.Start(chunks, Settings.VoiceFor(item.AppId), Settings.PaceValue, generation, premium, false);
    }

    // the last reading and the voice it used
    public LastReading? Last { get; private set; }
    public string? LastVoiceId { get; private set; }

    public IReadOnlyList<Diagnostic> Diagnostics => _diagnostics;
    public void ClearDiagnostics() { _diagnostics.Clear(); Changed?.Invoke(); }
    public sealed record Diagnostic(DateTime Date, string App, string Summary);
    private readonly List<Diagnostic> _diagnostics = [];
    private void Diagnose(string app, string summary)
    {
        if (!Settings.DiagnosticsEnabled) { return; }
        _diagnostics.Insert(0, new Diagnostic(DateTime.Now, app, summary));
        // The list is kept newest first and trimmed to 50.
        if (_diagnostics.Count > 50) { _diagnostics.RemoveRange(50, _diagnostics.Count - 50); }
    }

    public void Say(string text)
    {
        var chunks = TextSegmenter.Chunks(text, 320);
        if (chunks.Count == 0) { return; }
        var generation = Session.BeginPreparing(0);
        FinishEntry();
        QueuePlaying = null;
        // A preview entry sets PreviewingVoice (an empty string means the default voice), so its
        // sentences are not charged to premium.
        PreviewingVoice = Settings.VoiceId ?? "";
        _gateOpen = true;
        Session.Start(chunks, Settings.VoiceId, Settings.PaceValue, generation, null, false);
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
        {
            // the keyboard hook is dropped across standby, and the voice engine is refreshed the same way
            _ui.BeginInvoke(() => { RearmHook(); WarmUp(); });
        }
    }

    // the hook the system dropped across a lock is rearmed on unlock or reconnect
    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        if (e.Reason is SessionSwitchReason.SessionUnlock or SessionSwitchReason.ConsoleConnect or SessionSwitchReason.RemoteConnect)
        {
            _ui.BeginInvoke(RearmHook);
        }
    }

    private void RearmHook()
    {
        try { _hook.Rearm(); } catch (Exception e) { Log.Error("rearm", e); }
    }

    // press time goes with the key-up, so a late tap is still seen as late
    internal void OnHoldKey(bool down, double at)
    {
        // Key-down takes into account whether a reading is already active, so the same press can
        // start, pause or resume depending on the session.
        var actions = down ? _gesture.KeyDown(at, Session.IsActive) : _gesture.KeyUp(at);
        if (actions.Length > 0) { Log.Info($"key {(down ? "down" : "up")} {(int)((Native.NowSeconds - at) * 1000)} ms late → {string.Join(", ", actions)}"); }
        Perform(actions, at);
    }

    private void Perform(GestureAction[] actions, double? at = null)
    {
        // 'at' is when the key went down; null when there was no key event
        foreach (var action in actions)
        {
            switch (action.Kind)
            {
                case GestureActionKind.Begin:
                    Activate(action.Gated, at);
                    // A gated start arms a timer for the hold threshold. When it fires, the
                    // gesture decides whether the hold was long enough to open the gate.
                    if (action.Gated) { After(_gesture.HoldThreshold, () => Perform(_gesture.HoldTimerFired(Native.NowSeconds))); }
                    break;
                case GestureActionKind.OpenGate:
                    OpenGate();
                    break;
                case GestureActionKind.Stop:
                    // Closing the gate stops an open reading. A reading that never opened, or that
                    // was paused for a tap, is cancelled quietly so nothing is announced.
                    if (_gateOpen && !_pausedForTap) { Stop(); }
                    else { CancelQuietly(); }
                    _pausedForTap = false;
                    break;
                case GestureActionKind.HoldForSecondTap:
                    _pausedForTap = true;
                    // A tap during Preparing holds the reading at its start, because there is
                    // nothing playing yet to pause.
                    if (Session.State == ReadingState.Preparing) { Session.HoldAtStart(); }
                    else { Session.Pause(); }
                    // After the double-tap window, the pause is either confirmed or released by
                    // SecondTapWindowExpired.
                    After(_gesture.DoubleTapWindow, () => ExpireSecondTapWindow(retries: 3));
                    break;
                case GestureActionKind.ContinueLatched:
                    Usage.Feature("doubleTap");
                    _pausedForTap = false;
                    // A second tap that resumes also opens a shut gate, so a gated start that was
                    // waiting now speaks.
                    if (!_gateOpen) { OpenGate(); }
                    if (Session.IsActive) { Session.Resume(); }
                    else { Activate(false, at); }
                    break;
            }
        }
    }

    private void ExpireSecondTapWindow(int retries)
    {
        // the window can close while a physically held key is still auto-repeating
        if (_hook.IsDown && retries > 0) { After(0.05, () => ExpireSecondTapWindow(retries - 1)); return; }
        Perform(_gesture.SecondTapWindowExpired(Native.NowSeconds));
    }

    private void After(double seconds, Action action)
    {
        // The timers run at Send priority on the UI dispatcher, so gesture deadlines are not held
        // up behind queued UI work.
        var t = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Send, _ui)
        {
            Interval = TimeSpan.FromSeconds(seconds),
        };
        t.Tick += (_, _) => { t.Stop(); action(); };
        t.Start();
    }

    private void OpenGate()
    {
        _gateOpen = true;
        // The pending start is cleared before it is invoked, so it runs at most once even if the
        // gate opens again.
        var start = _gatedStart;
        _gatedStart = null;
        start?.Invoke();
    }

    private void CancelQuietly()
    {
        _gatedStart = null;
        Session.Cancel();
    }

    private void OnShortcut()
    {
        if (Session.IsActive) { Stop(); return; }
        _ = Activate(false);
    }

    public void ReadNow() => _ = Activate(false);

    public void PauseOrResume()
    {
        if (Session.State == ReadingState.Paused) { Session.Resume(); }
        else { Session.Pause(); }
    }

    public void Stop()
    {
        _gatedStart = null;
        _pausedForTap = false;
        Session.Stop();
    }
    public void Skip(int delta) => Session.Skip(delta);

    /// <summary>
    /// What gets read when the person asks: what's highlighted, or else the text under the pointer, found through
    /// UI Automation and, where that has nothing, on the screen.
    /// </summary>
    // keyAt is the key-down time for a hold or a tap; null for the shortcut and the buttons. The text lookup starts
    // before the premium voice is warmed, so both pay their cold start at once.
    private async Task Activate(bool gated, double? keyAt = null)
    {
        _ = Native.GetCursorPos(out var pointer);
        var foreground = Native.ForegroundPid();
        var clock = Stopwatch.StartNew();
        // sinceKey is the delay since the key went down, in milliseconds and never negative.
        // Shortcut and button starts use 0.
        var sinceKey = keyAt is { } down ? Math.Max(0, (Native.NowSeconds - down) * 1000) : 0;
        // the held key is its own echo: reading what it lights up found nothing and then read the sentence behind it, which is always the wrong one
        Marker.Clear();
        var busy = _textWorker.Busy;
        Task<TextFound>? detection = null;
        Exception? detectionFailed = null;
        var lookupStartedMs = (int)(sinceKey + clock.ElapsedMilliseconds);
        // A busy worker is never queued onto. The request is dropped and the person is told to
        // retry, so presses cannot pile up behind an app that has stopped answering.
        if (!busy)
        {
            try { detection = _textWorker.Run(a => Uia.Find(a, pointer, foreground, OwnPid)); }
            catch (Exception e) { detectionFailed = e; }
        }
        if (PremiumReady) { PremiumSpeech.WarmUp(); }
        // BeginPreparing is called after the lookup has been queued, so the text search and the
        // session's setup overlap instead of running one after the other.
        var generation = Session.BeginPreparing(sinceKey);
        FinishEntry();
        // A queued item this press cuts off stays unheard, and the queue doesn't move on when this
        // reading finishes.
        QueuePlaying = null;
        StopPreviewSample();
        // In a gated start the reading is prepared but held in _gatedStart until the hold is
        // confirmed (OpenGate) or abandoned (Stop).
        _gateOpen = !gated;
        _gatedStart = null;
        // The cancel happens only after BeginPreparing, so the session this press opened is closed
        // rather than left in Preparing.
        if (busy)
        {
            Session.Cancel();
            Notice?.Invoke("That app isn't responding right now. Try again in a moment.");
            return;
        }
        TextFound found = null!;
        if (detectionFailed is null)
        {
            try { found = await detection!; }
            catch (Exception e) { detectionFailed = e; }
        }
        if (detectionFailed is not null)
        {
            Log.Error("find text", detectionFailed);
            // The failure is reported only when this press is still the newest one, so an old
            // lookup's error never cancels a later reading.
            if (generation == Session.Generation) { Session.Cancel(); Notice?.Invoke("Couldn't get the text from that app."); }
            return;
        }
        // Both the generation and the Preparing state are checked after every await, because a
        // newer key press or a Stop can overtake this lookup, and a stale result must not start
        // speaking over it.
        if (generation != Session.Generation || Session.State != ReadingState.Preparing) { return; }
        _fromScreen = false;
        var fromDocs = found.Docs is not null;
        if (found.Docs is { } docs)
        {
            found = await ReadDocsAsync(found, docs, pointer);
            if (generation != Session.Generation || Session.State != ReadingState.Preparing) { return; }
        }
        // a PDF in Edge with nothing highlighted through UIA: the highlight is looked for on the screen
        if (found.Pdf is { } pdf && found.Selection.Outcome == SelectionOutcome.UseCursor)
        {
            var seen = await EdgePdf.HighlightAsync(pdf, () => _textWorker.Run(a => EdgePdf.VisibleText(a, pdf)));
            if (generation != Session.Generation || Session.State != ReadingState.Preparing) { return; }
            if (seen is not null) { found = found with { Selection = SelectionDecision.Read(seen), How = "pdf highlight (screen)" }; }
        }
        // a screen read when the app gave nothing usable; the rest of the frame follows once the first words are on their way
        Task<(string? Text, List<MarkBlock>? Blocks)>? screenRest = null;
        // Docs pages are already read from the screen, so the general screen rescue is skipped for
        // them.
        if (!fromDocs && ScreenReading.MayRescue(found) && ScreenReading.Target(pointer, OwnPid, found.Pdf) is { } target)
        {
            var controlsTask = _textWorker.Run(a => ScreenReading.Controls(a, target));
            var (text, how, rest, below) = await ScreenReading.ReadAsync(target, controlsTask, pointer, Settings.LightUpWords);
            if (rest is not null) { screenRest = ScreenReading.ReadRestAsync(rest); }
            if (generation != Session.Generation || Session.State != ReadingState.Preparing) { return; }
            // "no ocr language" replaces the How text so that the specific message below is
            // chosen. Any other screen failure is added to the app's reason.
            if (text is null) { found = found with { How = how == "no ocr language" ? how : found.How + "; screen: " + how }; }
            else
            {
                found = found with
                {
                    PointerText = text,
                    How = how,
                    AppName = target.AppName,
                    Picture = below is null ? null : new PictureReading(target.Window, below),
                };
            }
            _fromScreen = text is not null;
        }
        var elapsed = clock.ElapsedMilliseconds;
        string? spoken = null;
        string? problem = null;
        switch (found.Selection.Outcome)
        {
            case SelectionOutcome.ReadSelection:
                spoken = found.Selection.Text;
                break;
            case SelectionOutcome.RefusePassword:
                problem = "Passwords are never read aloud.";
                break;
            case SelectionOutcome.RefuseUnreadable:
                problem = "This app doesn't share what's highlighted. Point at the text instead.";
                break;
            case SelectionOutcome.UseCursor:
                spoken = found.PointerText;
                if (spoken is null)
                {
                    problem = found.How switch
                    {
                        "no text interface" => "This app doesn't share its text yet. Highlight it, or try another app.",
                        "excluded app" => "Nordaren never reads password managers.",
                        "own window" => null,
                        "no ocr language" => "Windows has no text recognition installed. Add a language with Optical character recognition in Settings › Time & language › Language & region.",
                        _ => "No text under the pointer. Point at a word and try again.",
                    };
                }
                break;
        }
        // words are marked over a picture only when its text is what's read: a picture of the
        // pointer's text doesn't go with a highlight read instead (a Docs one seen only by UIA)
        var picture = Settings.LightUpWords && spoken is not null && (found.PointerText is null || spoken == found.PointerText)
            && found.Picture is { Blocks.Count: > 0 } shown ? shown : null;
        // where words can be marked is settled before the first slice is cut: on text they mark the line, over a picture the frame
        var markSource = picture is not null ? MarkSource.FromPicture(picture.Blocks)
            : Settings.LightUpWords && spoken is not null && found.Sources is { Count: > 0 }
              && found.How is "pointer" or "highlight" or "pdf" ? new MarkSource(spoken, found.Sources) : null;
        Func<List<SpeechChunk>>? later = null;
        List<SpeechChunk> chunks;
        if (spoken is null) { chunks = []; }
        else if (markSource?.Blocks is { } blocks) { chunks = MarkSource.Chunks(blocks, 0); }
        else if (screenRest is not null) { chunks = markSource is not null ? MarkSource.Chunks(spoken) : TextSegmenter.Chunks(spoken, 320); }
        else
        {
            // more sentences behind the first mean waiting for them; the first come out a few at a time instead
            (chunks, later) = markSource is null ? TextSegmenter.ChunksInTwo(spoken, 3000) : MarkSource.ChunksInTwo(spoken, 3000);
        }
        // ChunksInTwo can put everything in the deferred half. When it does, the deferred half is
        // run now, so the reading does not start empty and then wait.
        if (chunks.Count == 0 && later is not null) { var more = later(); later = null; chunks = more; }
        // the local voice starts sooner on a short first piece
        var premium = PremiumFor(found.AppName);
        // The leading split applies only to the local voice. A premium route keeps the whole first
        // chunk.
        if (chunks.Count > 0 && premium is null)
        {
            var split = new List<SpeechChunk>(TextSegmenter.SplitLeading(chunks[0], 80, 12));
            split.AddRange(chunks.Skip(1));
            chunks = split;
        }
        Log.Info($"find: {found.How} in {found.AppName}, {SizeBucket(spoken?.Length ?? 0)}, {chunks.Count} sentences, {elapsed} ms "
            + $"(lookup started {lookupStartedMs} ms after the key; {found.Phases})");
        var fromSelection = found.Selection.Outcome == SelectionOutcome.ReadSelection;
        var appName = AppNames.Friendly(found.AppName);
        Diagnose(found.AppName, $"{(fromSelection ? "highlight" : "mouse")} · {found.How} · {SizeBucket(spoken?.Length ?? 0)} · {chunks.Count} sentences · {elapsed} ms");
        Last = new LastReading(DateTime.Now, appName,
            fromSelection ? "highlight" : "mouse", chunks.Count == 0 ? "failed: " + found.How : found.How, chunks.Count > 0 ? chunks[0].Text : null);
        if (chunks.Count == 0)
        {
            Session.Cancel();
            if (problem is not null) { Usage.Failed(); }
            if (problem is not null) { Notice?.Invoke(problem); }
            else if (spoken is not null) { Notice?.Invoke("Nothing to read there."); }
            return;
        }
        _entry = new Entry { Date = DateTime.Now, AppId = found.AppName, App = appName, Selection = fromSelection };
        var voice = Settings.VoiceFor(found.AppName);
        void StartSpeaking()
        {
            LastVoiceId = premium is null ? voice ?? "" : "premium:" + premium.VoiceId;
            // handed over on the UI thread: the marker is reachable there and nowhere sooner
            Marker.PictureWindow = picture?.Window ?? 0;
            // The "more to come" flag tells the session not to end after these chunks, because an
            // append from the screen or from the deferred split is still coming.
            Session.Start(chunks, voice, Settings.PaceValue, generation, premium, screenRest is not null || later is not null, markSource);
            // The appends carry the generation, so a batch that finishes after a newer reading has
            // begun is not added to that reading.
            if (screenRest is not null) { _ = AppendScreenRestAsync(screenRest, generation, markSource); }
            if (later is not null) { _ = AppendLaterAsync(later, generation); }
        }
        // With the gate still shut, the prepared start waits here. OpenGate runs it later, and
        // Stop or CancelQuietly throws it away.
        if (_gateOpen) { StartSpeaking(); }
        else { _gatedStart = StartSpeaking; }
    }

    private async Task AppendLaterAsync(Func<List<SpeechChunk>> later, int generation)
    {
        List<SpeechChunk> more;
        try { more = await Task.Run(later); }
        catch (Exception e) { Log.Error("split the rest", e); more = []; }
        // whether it lands is the session's business; the session also hears there's nothing more, so a short reading ends on it
        Session.Append(more, generation);
        Session.FinishAppending(generation);
    }

    // What the pointer missed, read from the rest of the frame once the first words are on their way. Blocks and chunks, so a picture's own whole words are marked like the text is.
    private async Task AppendScreenRestAsync(Task<(string? Text, List<MarkBlock>? Blocks)> rest, int generation, MarkSource? marks)
    {
        (string? text, List<MarkBlock>? blocks) below = (null, null);
        try { below = await rest; }
        catch (Exception e) { Log.Error("screen rest", e); }
        List<SpeechChunk> more;
        // The new blocks are appended to the marker's own block list only when this is still the
        // current reading. Chunks are numbered from all.Count, so their indexes continue after the
        // blocks already being marked.
        if (below.blocks is { Count: > 0 } blocks && marks?.Blocks is { } all && generation == Session.ReadingGeneration)
        {
            more = MarkSource.Chunks(blocks, all.Count);
            all.AddRange(blocks);
        }
        else { more = below.text is null ? [] : TextSegmenter.Chunks(below.text, 320); }
        Log.Info($"screen: added {more.Count} sentences below the band");
        Session.Append(more, generation);
        Session.FinishAppending(generation);
    }

    // A Google Docs page is read from the screen; notes whether the text came from there.
    private async Task<TextFound> ReadDocsAsync(TextFound found, DocsPage docs, Native.POINT pointer)
    {
        var (result, local) = await GoogleDocs.ReadFromScreenAsync(found, docs, pointer, Settings.LightUpWords);
        _fromScreen = local;
        return result;
    }

    public void PlaySample(string? voiceId, PacePreset pace)
    {
        var generation = Session.BeginPreparing(0);
        FinishEntry();
        QueuePlaying = null;
        PreviewingVoice = voiceId ?? "";
        _gateOpen = true;
        var friendly = WindowsVoices.Find(voiceId)?.DisplayName.Replace("Microsoft ", "").Split(" - ")[0];
        var sample = friendly is not null
            ? $"Hi, I'm {friendly}. This is how I sound at the {PacePresets.Label(pace).ToLowerInvariant()} speed."
            : $"This is how the voice sounds at the {PacePresets.Label(pace).ToLowerInvariant()} speed.";
        Session.Start(TextSegmenter.Chunks(sample, 320), voiceId, pace, generation, null, false);
    }

    public void Dispose()
    {
        // The static SystemEvents handlers are removed first, because they would otherwise keep
        // this controller alive and keep calling into it.
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        _licenseTimer.Stop();
        Session.Cancel();
        _hook.Dispose();
        _hotKey.Dispose();
        _saveKey.Dispose();
        _pauseKey.Dispose();
        _stopKey.Dispose();
        _focusWorker.Dispose();
        _textWorker.Dispose();
        _webWake.Dispose();
        Marker.Dispose();
    }

    public UsageReporter Usage { get; }
    /// <summary>
    /// A subscribed plan counts as "max" only when its name contains "Max" (matched
    /// case-sensitively). Every other subscription is reported as "plus".
    /// </summary>
    private string UsagePlan => License.Status switch
    {
        PlanStatus.Subscribed => License.PlanName?.Contains("Max", StringComparison.Ordinal) == true ? "max" : "plus",
        PlanStatus.Lapsed => "lapsed",
        _ => License.OnTrial ? "trial" : "free",
    };

    private async Task CheckLicenseAndShareAsync()
    {
        await License.CheckAsync(false);
        await ShareListeningAsync(true);
        await Usage.SendIfDueAsync(UsagePlan);
    }

    public async Task ShareListeningAsync(bool force = false)
    {
        // one share at a time: a second waits for the first to finish
        while (_sharing is { IsCompleted: false } running) { await running; }
        var key = License.IsSubscribed ? License.Key : null;
        if (key is null || !Settings.ShareListening)
        {
            // nobody wants it any more: forget what was already held rather than keep showing a number that's no longer asked for
            if (Stats.Others is not null && !License.IsSubscribed) { Stats.SetOthers(null); }
            return;
        }
        // Unforced shares are limited to one every two minutes.
        if (!force && DateTime.UtcNow - _sharedAt < TimeSpan.FromMinutes(2)) { return; }
        var sending = SendListeningAsync(key);
        _sharing = sending;
        await sending;
    }

    // a failed share just waits for the next chance rather than surfacing
    private async Task SendListeningAsync(string key)
    {
        try
        {
            var stats = Stats.Stats;
            using var request = Net.Request(HttpMethod.Post, "/api/listening", key);
            request.Content = JsonContent.Create(new { seat = Settings.ListeningId, words = stats.TotalWords, seconds = Math.Round(stats.TotalSeconds), days = stats.DailyWords });
            using var reply = await Net.Http.SendAsync(request);
            if (!reply.IsSuccessStatusCode) { Log.Info($"shared listening: HTTP {(int)reply.StatusCode}"); return; }
            using var body = System.Text.Json.JsonDocument.Parse(await reply.Content.ReadAsStringAsync());
            var others = body.RootElement.GetProperty("others");
            var days = new Dictionary<string, int>();
            foreach (var day in others.GetProperty("days").EnumerateObject())
            {
                if (day.Value.TryGetInt32(out var n)) { days[day.Name] = n; }
            }
            var shared = new SharedListening(others.GetProperty("words").GetInt32(), others.GetProperty("seconds").GetDouble(), days, others.GetProperty("computers").GetInt32());
            // a seat that switched off after this went out must not be handed the neighbours' time again
            if (Settings.ShareListening) { Stats.SetOthers(shared.Computers == 0 ? null : shared); }
            _sharedAt = DateTime.UtcNow;
            Log.Info($"shared listening: {shared.Computers} other computers");
        }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException) { }
    }

    private DateTime _sharedAt = DateTime.MinValue;
    private Task? _sharing;

    public async Task SetShareListeningAsync(bool on)
    {
        Settings.ShareListening = on;
        Settings.Save();
        Changed?.Invoke();
        if (on) { await ShareListeningAsync(force: true); }
        else // show the own days at once, and take this seat out of the shared numbers
        {
            Stats.SetOthers(null);
            // Withdrawal is sent with any license key, not only a subscription's, and network
            // errors are ignored because the local switch has already taken effect.
            if (License.Key is { } key) { try { using var req = Net.Request(HttpMethod.Post, "/api/listening", key); req.Content = JsonContent.Create(new { seat = Settings.ListeningId, withdraw = true }); using var r = await Net.Http.SendAsync(req); } catch (Exception e) when (e is System.Net.Http.HttpRequestException or TaskCanceledException) { } }
        }
    }

    public async Task OpenPackAsync(int hours)
    {
        string? baseUrl = null;
        foreach (var pack in Plans.ExtraPacks)
        {
            // The last pack with a matching number of hours wins. An unknown number of hours opens
            // nothing.
            if (pack.Hours == hours) { baseUrl = pack.Url; }
        }
        if (baseUrl is null) { return; }
        License.PurchaseStartedAt = DateTime.UtcNow;
        // A buy link tagged with the seat is preferred. Without a seat, the trial is started first
        // so that a link can be tagged, and the plain link with the email note is the last resort.
        if (License.BuyUrl(baseUrl) is { } tagged) { Net.OpenInBrowser(tagged); return; }
        // buying before the free minutes began starts them first, so the buy link names the fresh seat.
        // If that can't be had, the plain link opens and the hours code comes by email.
        if (License.CanStartTrial) { await StartTrialAsync(); }
        if (License.BuyUrl(baseUrl) is { } named) { Net.OpenInBrowser(named); return; }
        License.BuyNote = "After you pay, your hours code arrives by email. Paste it in Settings › Subscription.";
        Changed?.Invoke();
        Net.OpenInBrowser(baseUrl);
    }

    public void CameBack()
    {
        // The purchase check runs only within 30 minutes of opening a buy link, and at most one
        // runs at a time.
        if (!(License.PurchaseStartedAt is { } at && DateTime.UtcNow - at < TimeSpan.FromMinutes(30))) { return; }
        if (_afterPurchase is { IsCompleted: false }) { return; }
        _afterPurchase = CheckAfterPurchaseAsync();
    }

    private async Task CheckAfterPurchaseAsync()
    {
        await License.CheckAsync(true);
        // the meter is out of date until the bought hours reach it: the grant confirms asynchronously
        if (!License.PremiumUsedUp) { PremiumStatus = null; }
        await Task.Delay(TimeSpan.FromSeconds(15)); // the seat's update confirmed asynchronously; this just re-reads
        await License.CheckAsync(true);
        if (!License.PremiumUsedUp) { PremiumStatus = null; }
        Changed?.Invoke();
    }

    public async Task<string?> ActivateKeyAsync(string key)
    {
        var error = await License.ActivateAsync(key);
        // After a successful key, the default voice is chosen before premium is switched on, so
        // the switch does not fall back to the fixed voice.
        if (error is null) { await ChooseDefaultVoiceAsync("key"); SetPremiumEnabled(true); _ = ShareListeningAsync(force: true); }
        return error;
    }

    public async Task<string?> StartTrialAsync()
    {
        var error = await License.StartTrialAsync();
        if (error is not null) { return error; }
        await ChooseDefaultVoiceAsync("free minutes");
        SetPremiumEnabled(true);
        return null;
    }

    private async Task ChooseDefaultVoiceAsync(string why)
    {
        // An existing premium voice choice is never overwritten.
        if (Settings.PremiumVoiceId is not null) { return; }
        var voices = await License.VoicesAsync();
        if (voices.Count == 0) { Log.Info($"{why}: voice list unavailable; starting on the default premium voice"); }
        (Settings.PremiumVoiceId, Settings.PremiumVoiceName) = DefaultPremiumVoice.Choose(voices.Select(v => (v.Id, v.Name)));
    }

    public void UsePremiumVoice(PremiumVoice voice)
    {
        Settings.PremiumVoiceId = voice.Id; Settings.PremiumVoiceName = voice.Name; Settings.PremiumEnabled = true;
        Settings.Save();
        PremiumStatus = null;
        Changed?.Invoke();
    }

    // on with a voice already chosen keeps it
    public void SetPremiumEnabled(bool on)
    {
        // When premium is switched on with no voice chosen, a fixed default voice is set. A voice
        // already chosen is kept.
        if (on && Settings.PremiumVoiceId is null) { Settings.PremiumVoiceId = "FrS6cKLB1wg4WYgPa9GW"; Settings.PremiumVoiceName = "Wyatt - Seasoned Mentor"; }
        Settings.PremiumEnabled = on;
        Settings.Save();
        PremiumStatus = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Only a size bucket is logged, never the text or its exact length. For example, 150
    /// characters log as "&lt;200 chars".
    /// </summary>
    private static string SizeBucket(int n) => n switch
    {
        0 => "empty",
        < 200 => "<200 chars",
        < 2000 => "<2k chars",
        < 20000 => "<20k chars",
        _ => "20k+ chars",
    };

    /// <summary>
    /// One listen, counted into the stats and the usage report when it ends.
    /// </summary>
    private sealed class Entry
    {
        public DateTime Date;
        public string App = "";
        public string? AppId;
        public bool Selection;
        public int Words;
        public double Seconds;
        public int Sentences;
        /// <summary>
        /// Premium stays true once any sentence of the listen used the cloud voice, even if later
        /// sentences fell back.
        /// </summary>
        public bool Premium; // any sentence spoken by the model voice, which counts against the period's hours
    }

    private Entry? _entry;
}
