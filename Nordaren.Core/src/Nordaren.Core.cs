using System.Text.RegularExpressions;

namespace Nordaren.Core;

/// <summary>
/// The press-and-hold gesture: how keyboard presses become "start reading" and
/// "stop reading". No timers or audio here — it's pure decisions, so it can be
/// tested synchronously with fake timestamps. The app owns the clock: it feeds
/// presses in, runs a short timer while the key is held, and turns each
/// returned Action into engine calls.
///
/// Every routing decision the app takes is one of the explicit
/// <see cref="GestureActionKind"/> below.
///
/// KEY_DOWN can repeat while the key is held, so repeats are ignored until
/// MissedKeyUpAfter has passed; starting begins at HoldThreshold while the key
/// is still down; a second tap within DoubleTapWindow starts speaking at once
/// and latches (stays reading after the key is released).
/// </summary>
public enum GestureActionKind
{
    /// <summary>
    /// The key went down. <see cref="GestureAction.Gated"/> is true for a normal
    /// press; false for a double-tap or instant-start continuation.
    /// </summary>
    Begin,
    /// <summary>The hold timer fired: start speaking now.</summary>
    OpenGate,
    /// <summary>Stop reading.</summary>
    Stop,
    /// <summary>Short tap in instant-start mode: wait for a possible second tap.</summary>
    HoldForSecondTap,
    /// <summary>Second tap in instant-start mode: latch reading on. No app action needed.</summary>
    ContinueLatched,
}

/// <summary>
/// One gesture result. Carries a <see cref="GestureActionKind"/> the app must
/// act on, plus an orthogonal flag:
/// <see cref="Gated"/> is whether a <see cref="GestureActionKind.Begin"/>
/// should actually start dictation capture (false for double-tap and
/// instant-start continuations; ignored for every other kind).
/// </summary>
/// <param name="Kind">The action the app must take.</param>
/// <param name="Gated">Only meaningful for <see cref="GestureActionKind.Begin"/> — see type remarks.</param>
public readonly record struct GestureAction(GestureActionKind Kind, bool Gated = false)
{
    public static GestureAction Begin(bool gated) => new(GestureActionKind.Begin, gated);

    public static readonly GestureAction OpenGate = new(GestureActionKind.OpenGate);
    public static readonly GestureAction Stop = new(GestureActionKind.Stop);
    public static readonly GestureAction HoldForSecondTap = new(GestureActionKind.HoldForSecondTap);
    public static readonly GestureAction ContinueLatched = new(GestureActionKind.ContinueLatched);

    public override string ToString() => Kind is GestureActionKind.Begin
        ? $"{nameof(GestureActionKind.Begin)}(gated: {Gated})"
        : Kind.ToString();
}

public sealed class HoldTapGesture
{
    /// <summary>
    /// Instant start: every press begins reading at once, without the gate. A press
    /// released within InstantTapMax waits for a possible second tap; a second tap
    /// within DoubleTapWindow latches reading on so it survives releasing the key.
    /// </summary>
    public bool InstantStart { get; set; }
    public double HoldThreshold { get; set; }
    public double DoubleTapWindow { get; set; }

    /// <summary>
    /// Longest press that still counts as a tap in instant-start mode. A press that
    /// arrives while the key is still down, MissedKeyUpAfter seconds or more after the
    /// last press event, is treated as a fresh press after a missed key-up.
    /// </summary>
    public double InstantTapMax { get; set; } = 0.3;
    public double MissedKeyUpAfter { get; set; } = 2.5;

    public bool IsDown { get; private set; }
    /// <summary>
    /// Reading stays on despite key-up after a second tap. The next press while
    /// reading stops it.
    /// </summary>
    public bool Latched { get; private set; }

    private bool _awaitingSecondTap;
    private double _lastDownEventAt;
    private double _downAt;
    private double? _lastTapUpAt;
    private bool _secondTap;
    private bool _swallowUp;

    public HoldTapGesture(double holdThreshold = 0.25, double doubleTapWindow = 0.35, bool instantStart = false)
    {
        HoldThreshold = holdThreshold;
        DoubleTapWindow = doubleTapWindow;
        InstantStart = instantStart;
    }

    /// <summary>
    /// A press event at time <paramref name="now"/> (monotonic seconds). KEY_DOWN
    /// can repeat while the key is held, so a press that arrives while the key
    /// is already down (gap since the last <i>event</i> under MissedKeyUpAfter) is
    /// treated as a repeat and ignored. <paramref name="readingActive"/> says whether
    /// reading is active RIGHT NOW, which changes what "press again" means: to stop
    /// reading, or to start it.
    /// </summary>
    public GestureAction[] KeyDown(double now, bool readingActive)
    {
        try
        {
            if (IsDown)
            {
                // A press while already down within MissedKeyUpAfter of the previous event is a
                // key repeat, e.g. 0.03 s apart with the default 2.5.
                if (now - _lastDownEventAt < MissedKeyUpAfter) return None; // repeat while held
                // Past MissedKeyUpAfter the release must have been lost, so all tap and latch
                // state is cleared before treating this as a new press.
                IsDown = false; // missed release: this is a fresh press
                _secondTap = false;
                _swallowUp = false;
                _awaitingSecondTap = false;
                _lastTapUpAt = null;
                // IsDown is set again here because the caller still holds the key; the swallowed
                // key-up below then stops nothing twice.
                if (readingActive)
                {
                    // Reading while the release was missed: this press stops it
                    // and its own key-up is swallowed.
                    IsDown = true;
                    _downAt = now;
                    Latched = false;
                    _swallowUp = true;
                    return new[] { GestureAction.Stop }; // 2nd consecutive down = stop reading
                }
            }
            IsDown = true;
            _downAt = now;
            // Reading ends on any press once latched; this press's key-up is swallowed.
            if (Latched && readingActive)
            {
                Latched = false;
                _swallowUp = true;
                _lastTapUpAt = null;
                return new[] { GestureAction.Stop };
            }
            Latched = false;
            // Instant start: every press reads at once. A second tap within
            // DoubleTapWindow of a short tap latches reading on instead.
            if (InstantStart)
            {
                // ContinueLatched needs both flags: _awaitingSecondTap is cleared by
                // SecondTapWindowExpired and ReadingEnded, so a late tap after reading ended
                // begins anew.
                if (_awaitingSecondTap && _lastTapUpAt is { } prevInstant &&
                    now - prevInstant <= DoubleTapWindow)
                {
                    _awaitingSecondTap = false;
                    _secondTap = true;
                    _lastTapUpAt = null;
                    return new[] { GestureAction.ContinueLatched };
                }
                _awaitingSecondTap = false;
                _secondTap = false;
                return new[] { GestureAction.Begin(false) };
            }
            // Gated mode: a press within DoubleTapWindow of a short tap starts at once without the
            // gate and, through _secondTap, latches on its key-up.
            if (_lastTapUpAt is { } prev && now - prev <= DoubleTapWindow)
            {
                _secondTap = true;
                _lastTapUpAt = null;
                return new[] { GestureAction.Begin(false) };
            }
            _secondTap = false;
            // A normal press only begins gated; speech starts when HoldTimerFired returns OpenGate
            // at HoldThreshold.
            return new[] { GestureAction.Begin(true) };
        }
        finally
        {
            // Set in finally so every press event, ignored repeats included, moves the clock; a
            // held key that keeps repeating never looks like a missed key-up.
            _lastDownEventAt = now;
        }
    }

    /// <summary>The app's hold timer fired: open the gate if this press is still a reading candidate.</summary>
    public GestureAction[] HoldTimerFired(double now)
    {
        // The 0.005 slack lets a timer that fires a few milliseconds early still count; e.g. with
        // HoldThreshold 0.25 a fire at 0.246 s after the press opens the gate.
        if (!IsDown || _secondTap || _swallowUp || now - _downAt < HoldThreshold - 0.005)
            return None;
        return new[] { GestureAction.OpenGate };
    }

    /// <summary>A key-up event at time <paramref name="now"/>.</summary>
    public GestureAction[] KeyUp(double now)
    {
        if (!IsDown) return None;
        IsDown = false;
        // A press that stopped reading must not produce a second Stop or record a tap on release.
        if (_swallowUp) { _swallowUp = false; return None; }
        // Releasing the second tap latches reading instead of stopping it.
        if (_secondTap)
        {
            _secondTap = false;
            Latched = true;
            return None; // Keep reading; the next press stops it.
        }
        // Tap length is compared with InstantTapMax in instant mode and HoldThreshold otherwise;
        // e.g. gated, a 0.1 s press with the default 0.25 is a tap.
        if (now - _downAt < (InstantStart ? InstantTapMax : HoldThreshold))
        {
            // Only short taps record _lastTapUpAt, so only they can open a double-tap window.
            _lastTapUpAt = now;
            if (InstantStart)
            {
                _awaitingSecondTap = true;
                return new[] { GestureAction.HoldForSecondTap };
            }
            // A gated short tap still returns Stop, since Begin already ran even though the gate
            // never opened.
            return new[] { GestureAction.Stop };
        }
        return new[] { GestureAction.Stop };
    }

    public GestureAction[] SecondTapWindowExpired(double now)
    {
        // Same 0.005 slack as the hold timer, so a timer scheduled for exactly DoubleTapWindow
        // after the tap-up still ends reading.
        if (!_awaitingSecondTap || IsDown || _lastTapUpAt is not { } lastUp || now - lastUp < DoubleTapWindow - 0.005)
            return None;
        _awaitingSecondTap = false;
        return new[] { GestureAction.Stop };
    }

    /// <summary>
    /// Called by the app when speech finishes on its own, so a stale latch or pending second-tap
    /// wait cannot act on the next press.
    /// </summary>
    public void ReadingEnded()
    {
        Latched = false;
        _awaitingSecondTap = false;
    }

    /// <summary>
    /// Shared empty result; callers must not write into it.
    /// </summary>
    private static readonly GestureAction[] None = Array.Empty<GestureAction>();
}

/// <summary>
/// Nordaren's own listening stats: total words spoken across the whole
/// install lifetime, plus a per-day breakdown (local dates; day keys sort
/// lexically as yyyy-MM-dd) — the source for "words on any day" and the
/// current streak.
/// </summary>
public sealed class ListeningStats
{
    public int TotalWords { get; set; }
    public double TotalSeconds { get; set; }
    /// <summary>Words per local day (yyyy-MM-dd), pruned to the last 400 days.</summary>
    public Dictionary<string, int> DailyWords { get; set; } = new();

    /// <summary>Lifetime totals with every OTHER Nordaren PC's summary folded in.</summary>
    public ListeningStats With(SharedListening? others)
    {
        // Returns this same instance, not a copy, when there is nothing to merge.
        if (others == null) return this;
        // Copies DailyWords so merging never changes this instance's own counts.
        var days = new Dictionary<string, int>(DailyWords);
        foreach (var (day, w) in others.Days)
            days[day] = days.GetValueOrDefault(day) + w;
        return new ListeningStats
        {
            TotalWords = TotalWords + others.Words,
            TotalSeconds = TotalSeconds + others.Seconds,
            DailyWords = days,
        };
    }

    public void Record(int words, double seconds, DateTime at)
    {
        // A record with nothing positive is dropped entirely; otherwise negatives count as zero.
        if (words <= 0 && seconds <= 0) return;
        TotalWords += Math.Max(0, words);
        TotalSeconds += Math.Max(0, seconds);
        var key = DayKey(at);
        DailyWords[key] = DailyWords.GetValueOrDefault(key) + Math.Max(0, words);
        // Pruning runs only past 400 keys and keeps days no older than 400 days before at; ordinal
        // comparison works because yyyy-MM-dd sorts by date.
        if (DailyWords.Count > 400)
        {
            var cutoff = DayKey(at.AddDays(-400));
            DailyWords = DailyWords.Where(d => string.CompareOrdinal(d.Key, cutoff) >= 0)
                                   .ToDictionary(d => d.Key, d => d.Value);
        }
    }

    public int WordsOn(DateTime date) => DailyWords.GetValueOrDefault(DayKey(date));

    /// <summary>Consecutive days with words, counting back from today (today may still be in progress).</summary>
    public int CurrentStreak(DateTime today)
    {
        var day = today.Date;
        // An empty today does not break the streak, since the day may not be over; counting then
        // starts from yesterday.
        if (WordsOn(day) == 0) day = day.AddDays(-1);
        var streak = 0;
        while (WordsOn(day) > 0) { streak++; day = day.AddDays(-1); }
        return streak;
    }

    /// <summary>The last <paramref name="count"/> calendar days, oldest first, zeros included.</summary>
    public List<(DateTime Day, int Words)> RecentDays(int count, DateTime today)
    {
        var start = today.Date;
        // Range(0, count).Reverse() gives back-offsets count-1 down to 0, so the list runs oldest
        // to today; count 0 gives an empty list.
        return Enumerable.Range(0, count).Reverse()
            .Select(back => start.AddDays(-back)).Select(d => (d, WordsOn(d))).ToList();
    }

    /// <summary>Lifetime words-per-minute, or null until there's a real sample.</summary>
    public int? AverageWpm => TotalSeconds > 20 ? (int)Math.Round(TotalWords / (TotalSeconds / 60)) : null;

    /// <summary>
    /// Invariant culture keeps keys Gregorian yyyy-MM-dd whatever the user's locale.
    /// </summary>
    internal static string DayKey(DateTime date) => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A null separator splits on whitespace; tokens with no letter or digit, such as a lone dash,
    /// are not counted.
    /// </summary>
    public static int CountWords(string s) => s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                                               .Count(t => t.Any(char.IsLetterOrDigit));
}

/// <summary>
/// One read-aloud in the rolling history.
/// </summary>
/// <param name="Date">Local time it finished.</param>
/// <param name="AppName">Friendly app name of the source window, e.g. "VS Code"; null when unknown.</param>
/// <param name="Words">Rough word count of the spoken text.</param>
/// <param name="Seconds">How long it took to speak.</param>
/// <param name="WasSelection">True = selected text, false otherwise.</param>
public sealed record ListenEntry(DateTime Date, string AppName, int Words, double Seconds, bool WasSelection, string AppId = null);

/// <summary>One row of the grouped history view.</summary>
/// <param name="AppName">Friendly app name.</param>
/// <param name="AppId">The raw tag of the first entry in the group.</param>
/// <param name="Earliest">The oldest entry folded into this group.</param>
public sealed record HistoryGroup(string AppName, string AppId, bool WasSelection,
                           int Count, int Words, DateTime Date, DateTime Earliest)
{
    /// <summary>
    /// Adjacent entries from the same app and of the same kind, on the same day
    /// and within <paramref name="gap"/> (default 15 minutes) of the group's
    /// earliest entry, merge into one row.
    /// </summary>
    public static List<HistoryGroup> Group(IEnumerable<ListenEntry> entries, TimeSpan? gap = null)
    {
        // Entries are expected newest first: each later entry is older and becomes the group's new
        // Earliest.
        var maxGap = gap ?? TimeSpan.FromMinutes(15);
        var rows = new List<HistoryGroup>();
        foreach (var e in entries)
        {
            if (rows.Count > 0)
            {
                var last = rows[^1];
                if (last.AppName == e.AppName && last.WasSelection == e.WasSelection
                    && last.Earliest.Date == e.Date.Date
                    && last.Earliest - e.Date < maxGap)
                {
                    rows[^1] = last with
                    {
                        Count = last.Count + 1,
                        Words = last.Words + e.Words,
                        Earliest = e.Date
                    };
                    continue;
                }
            }
            // A new group keeps the first entry's AppId, and Date stays the newest entry's time.
            rows.Add(new HistoryGroup(e.AppName, e.AppId,
                                      e.WasSelection, 1, e.Words, e.Date, e.Date));
        }
        return rows;
    }
}

/// <summary>
/// The summary of every OTHER Nordaren PC on the same Google account:
/// one line in the shared log, merged by summing. Lossless for everything
/// stats actually needs — totals, wpm (seconds kept), per-day words
/// (the streak) — in a few KB however long you listen.
/// </summary>
public sealed record SharedListening(int Words, double Seconds,
    Dictionary<string, int> Days, int Computers);
