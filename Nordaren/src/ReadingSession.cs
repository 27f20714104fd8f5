using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Nordaren.Core;

namespace Nordaren;

/// One reading session. States:
/// Idle → Preparing (synthesizing the first sentences) → Speaking ⇄ Paused → Idle.
///
/// Speech is made up to three sentences ahead of playback; each sentence that
/// starts playing lets the next one be made. Pausing stops the player but not
/// the making.
internal sealed class ReadingSession
{
    /// <summary>
    /// Reuses the spare engine only when its voice and pace match; a mismatched spare is disposed
    /// so no two engines stay open.
    /// </summary>
    private WindowsSpeech TakeSpeech(string voiceId, PacePreset pace)
    {
        // Exchange empties the slot atomically, so two readings starting together can never both
        // get the same spare.
        var s = Interlocked.Exchange(ref _spareSpeech, null);

        if (s is not null && s.Matches(voiceId, pace))
        {
            return s;
        }

        s?.Dispose();

        return new WindowsSpeech(voiceId, pace);
    }

    /// <summary>
    /// Leaves this engine warm for the next reading or warm-up.
    /// </summary>
    private void KeepSpeech(WindowsSpeech speech)
    {
        // An engine already kept there is disposed, so it stops holding resources.
        Interlocked.Exchange(ref _spareSpeech, speech)?.Dispose();
    }

    /// <summary>
    /// Makes a short clip and opens the shared output once, so the first real reading starts with a
    /// warm engine and device.
    /// </summary>
    public async Task WarmUpAsync(string voiceId, PacePreset pace)
    {
        var speech = TakeSpeech(voiceId, pace);

        try
        {
            // The converted clip is dropped; only the work done to make and convert it matters.
            PremiumSpeech.Convert(await speech.SynthesizeAsync("Ready.", CancellationToken.None, false), AudioOutput.Standard);
            AudioOutput.Shared.Open(AudioOutput.Standard);
        }
        finally
        {
            KeepSpeech(speech);
        }
    }
    /// <summary>
    /// At most this many sentences are made but not yet started; each ClipStarted frees one slot.
    /// </summary>
    private const int MadeAhead = 3;

    private readonly Dispatcher _ui;
    private CancellationTokenSource? _cts;
    private ClipPlayer? _player;
    private WindowsSpeech? _spareSpeech; // left warm by the last reading or warm-up

    public ReadingState State { get; private set; }

    /// Counts every start. A read-aloud request's analysis goes back to the UI
    /// thread; it checks this before it starts anything, so a second press
    /// can't be undone by the first one's answer arriving late.
    public int Generation { get; private set; }

    /// The generation BeginPreparing gave the reading. Skip counts a new generation for its loop,
    /// but what is appended to the reading still carries this one.
    public int ReadingGeneration { get; private set; }

    public bool IsActive => State != ReadingState.Idle;

    public int CurrentChunk { get; private set; }
    public int ChunkCount { get; private set; }

    public event Action? StateChanged;
    public event Action<ReadingEnd>? Ended;
    public event Action<int, double>? Listened;
    public event Action? Progressed;

    // The engine is asked for the words currently being said only while
    // someone wants the marks.
    private readonly DispatcherTimer _marksClock;

    private bool _wantsMarks;

    public bool WantsMarks
    {
        get => _wantsMarks;
        set
        {
            _wantsMarks = value;

            // The clock only runs while sound is playing or paused; in Preparing or Idle, Set
            // starts it later.
            if (value && State is ReadingState.Speaking or ReadingState.Paused)
            {
                _marksClock.Start();
            }
            else if (!value)
            {
                _marksClock.Stop();
                // Turning marks off ends the announced sentence so listeners don't keep a sentence
                // marked.
                EndAnnounced();
            }
        }
    }

    public event Action<int, SpeechChunk>? SentenceStarted;
    public event Action<int>? SentenceEnded;
    public event Action<int, Range16>? WordHeard;

    public MarkSource? Marks { get; private set; }

    public SpeechChunk? Chunk(int index)
    {
        var chunks = _chunks;

        return chunks is not null && index >= 0 && index < chunks.Count
            ? chunks[index]
            : null;
    }

    /// The first sentence and the number of sentences that come from the given block.
    public (int First, int Count)? ChunkRange(int index)
    {
        var chunks = _chunks;

        if (chunks is null)
        {
            return null;
        }

        // Assumes a block's sentences are contiguous: counting stops at the first sentence after
        // the run.
        var first = -1;
        var count = 0;

        for (var i = 0; i < chunks.Count; i++)
        {
            if (chunks[i].Block != index)
            {
                if (first >= 0)
                {
                    break;
                }
            }
            else
            {
                if (first < 0)
                {
                    first = i;
                }

                count++;
            }
        }

        return first < 0 ? null : (first, count);
    }

    private void MarksTick()
    {
        var chunks = _chunks;

        // Asks the player for the sentence now heard, the seconds heard into it and its word
        // times; chunk is also checked against the list, which Skip or Finish may have swapped.
        if (_player?.Hearing() is (var chunk, var heard, var words)
            && chunks is not null
            && chunk < chunks.Count)
        {
            // Sound is being heard, so any silence timer starts over.
            _silentSince = null;

            if (_announced != chunk)
            {
                EndAnnounced();
                _announced = chunk;
                _lastWord = null;
                SentenceStarted?.Invoke(chunk, chunks[chunk]);
            }

            if (words is not null && words.Count > 0)
            {
                // The span beginning latest in the sentence, if its start
                // time has been reached.
                WordTime? spanning = null;

                foreach (var word in words)
                {
                    // Word times are taken as ascending, so the scan stops at the first word not
                    // yet reached.
                    if (word.Seconds > heard + WordLead)
                    {
                        break;
                    }

                    spanning = word;
                }

                // Each word is reported once, even though the clock ticks about 30 times a second.
                if (spanning is { } w && w.Spoken != _lastWord)
                {
                    _lastWord = w.Spoken;

                    WordHeard?.Invoke(chunk, w.Spoken);
                }
            }

            return;
        }

        // While paused the silence is wanted, so the sentence stays announced.
        if (_announced is null || State == ReadingState.Paused)
        {
            return;
        }

        // The sentence being spoken is left only after 400 ms of silence, so that the short
        // pauses between clips give no false reports.
        _silentSince ??= DateTime.UtcNow;

        if (DateTime.UtcNow - _silentSince > TimeSpan.FromSeconds(0.4))
        {
            EndAnnounced();
        }
    }

    /// <summary>
    /// Safe to call repeatedly: with nothing announced it only clears the silence timer.
    /// </summary>
    private void EndAnnounced()
    {
        _silentSince = null;

        if (_announced is not { } chunk)
        {
            return;
        }

        _announced = null;
        _lastWord = null;
        SentenceEnded?.Invoke(chunk);
    }

    // A word is marked this many seconds before its start is heard.
    private const double WordLead = 0.03;

    private double[] _durations = [];
    private int _clockChunk = -1;
    private readonly Stopwatch _chunkClock = new();

    /// The sentences currently being read. Marks are reported for a chunk's
    /// index into this list; null while no reading runs.
    private IReadOnlyList<SpeechChunk>? _chunks;

    public ReadingSession(Dispatcher ui)
    {
        _ui = ui;

        // 33 ms gives about 30 mark updates a second.
        _marksClock = new DispatcherTimer(DispatcherPriority.Normal, ui)
        {
            Interval = TimeSpan.FromMilliseconds(33),
        };

        _marksClock.Tick += (_, _) => MarksTick();
    }

    /// <summary>
    /// Runs on the UI thread when the player starts a sentence; the previous sentence counts as
    /// fully heard.
    /// </summary>
    private void ChunkStarted(int index)
    {
        CountHeard(true);
        CurrentChunk = index; _clockChunk = index; _chunkClock.Restart();

        // A sentence that starts while paused is not timed until Resume.
        if (State == ReadingState.Paused)
        {
            _chunkClock.Stop();
        }

        Progressed?.Invoke();
    }

    /// <summary>
    /// Reports the words and seconds of the sentence being timed, at most once per sentence since
    /// _clockChunk is reset.
    /// </summary>
    private void CountHeard(bool complete)
    {
        var chunks = _chunks;

        if (_clockChunk < 0 || chunks is null || _clockChunk >= chunks.Count)
        {
            return;
        }

        var index = _clockChunk; _clockChunk = -1;
        var seconds = _chunkClock.Elapsed.TotalSeconds;
        _chunkClock.Reset();

        var span = index < _durations.Length ? _durations[index] : 0;
        var words = ListeningStats.CountWords(chunks[index].Spoken);

        if (span > 0)
        {
            if (complete)
            {
                // A finished sentence counts its measured audio length rather than wall time, so
                // pauses don't inflate it.
                seconds = span;
            }
            else
            {
                // A sentence cut short counts words in proportion to time heard: 12 words, 1.5 s
                // of a 3 s clip gives 6 words.
                words = (int)Math.Round(words * Math.Min(1, seconds / span));
            }
        }

        if (words > 0 || seconds > 0)
        {
            Listened?.Invoke(words, seconds);
        }
    }

    /// Moves this many sentences; going forward past the last one does nothing.
    public void Skip(int delta)
    {
        var chunks = _chunks;

        // Only a reading that has sound can skip; during Preparing there is no current sentence to
        // move from.
        if (chunks is null || (State != ReadingState.Speaking && State != ReadingState.Paused))
        {
            return;
        }

        // Going back from the first sentence restarts it; going forward past the last is stopped
        // below.
        var to = Math.Clamp(CurrentChunk + delta, 0, chunks.Count - 1);

        if (delta > 0 && to == CurrentChunk)
        {
            return;
        }

        // Halt clears nothing of these, but they are read first so the restart uses the same voice
        // and pace.
        var voice = _voiceId;
        var pace = _pace;

        Halt();

        // A new generation makes the old loop and its late callbacks ignore themselves.
        Generation++;
        Set(ReadingState.Preparing);
        // Halt leaves _chunks alone, but it is set again so the restarted loop and the marks read
        // the same list.
        _chunks = chunks;
        _cts = new CancellationTokenSource();
        CurrentChunk = to;
        Progressed?.Invoke();
        RunAsync(chunks, to, voice, pace, Generation, _cts.Token);
    }

    /// The premium voice is in use. Set by Start and checked before each
    /// sentence; a failure falls back to Windows' voice for the rest.
    public bool UsingPremium { get; private set; }

    /// The premium voice gave up mid-reading and the session has fallen back
    /// to Windows' voice; the message explains, and the flag says whether the
    /// allowance is used up.
    public event Action<string, bool>? PremiumFailed;

    /// How late the key press reached us, in ms; added to SinceKey.
    private double _keyLate;
    private readonly Stopwatch _sinceKey = new();
    /// <summary>
    /// Volatile because ClipStarted sets it off the UI thread while Starting reads it on the UI
    /// thread.
    /// </summary>
    private volatile int _firstSoundAt = -1; // SinceKey when sound began

    /// Marks the session Preparing before the analysis has finished; the
    /// returned generation is what <see cref="Start"/> must be given.
    public int BeginPreparing(double keyLateMs = 0)
    {
        // Any reading still going is torn down before the new generation is counted.
        Halt();
        Generation++;
        ReadingGeneration = Generation;
        _sinceKey.Restart();
        _keyLate = keyLateMs;
        _firstSoundAt = -1;

        Set(ReadingState.Preparing);

        return Generation;
    }

    private int SinceKey => (int)(_keyLate + _sinceKey.ElapsedMilliseconds);

    /// <summary>
    /// True until the first sound has played for 500 ms, so an early second press can be told
    /// apart.
    /// </summary>
    public bool Starting =>
        IsActive
        && (_firstSoundAt < 0
            || SinceKey - _firstSoundAt < 500);

    /// More of the same page, found later. The count grows as the playback runs.
    public void Append(IReadOnlyList<SpeechChunk> more, int generation)
    {
        // Only a list Start copied can grow; a late append for an older reading is dropped.
        if (generation != ReadingGeneration || !IsActive || !_moreComing || _chunks is not List<SpeechChunk> chunks || more.Count == 0)
        {
            return;
        }

        chunks.AddRange(more);

        var sized = _durations;
        // Durations stay one per sentence so Fill and CountHeard can index new sentences.
        Array.Resize(ref sized, chunks.Count);
        _durations = sized;
        ChunkCount = chunks.Count;
        // Wakes the loop if it ran out of sentences and is waiting for more.
        _arrived?.Release();
        Progressed?.Invoke();
    }

    public void FinishAppending(int generation)
    {
        if (generation != ReadingGeneration || !_moreComing)
        {
            return;
        }

        _moreComing = false;
        // The loop then sees _moreComing false and ends the reading after the last sentence.
        _arrived?.Release(); // wake a worker that was waiting for the rest
    }

    private DateTime? _silentSince;
    private int? _announced;      // the sentence last announced as started
    private Range16? _lastWord;   // the word last reported by <see cref="WordHeard"/>

    public void Start(IReadOnlyList<SpeechChunk> chunks, string voiceId, PacePreset pace, int generation, PremiumRoute? premium = null, bool moreComing = false, MarkSource? marks = null)
    {
        // A stale generation or a reading that was cancelled after BeginPreparing starts nothing.
        if (generation != Generation || State != ReadingState.Preparing)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        // Copies the list so Append can grow it without touching the caller's list.
        var playing = new List<SpeechChunk>(chunks);
        chunks = playing;
        _chunks = playing;
        Marks = marks;
        _moreComing = moreComing;
        _arrived = moreComing ? new(0) : null;
        _voiceId = voiceId;
        _pace = pace;
        _premium = premium;
        UsingPremium = premium is not null;
        _durations = new double[chunks.Count];

        ChunkCount = chunks.Count;
        CurrentChunk = 0;
        Progressed?.Invoke();

        RunAsync(chunks, 0, voiceId, pace, generation, _cts.Token);
    }

    private async Task RunAsync(IReadOnlyList<SpeechChunk> chunks, int from, string voiceId, PacePreset pace, int generation, CancellationToken ct)
    {
        // Limits how far synthesis runs ahead of playback; disposed when the loop ends.
        var ahead = new SemaphoreSlim(MadeAhead);

        try
        {
            ClipPlayer? player = null;
            var speech = TakeSpeech(voiceId, pace); // a pair a previous reading left warm, if it matches
            var filled = -1;
            var queued = 0;
            var playing = false;
            DispatcherTimer? waitForMore = null;

            void Go()
            {
                waitForMore?.Stop();

                // Go starts playback once; timers and callbacks from a torn-down player or older
                // generation do nothing.
                if (playing || player is null || _player != player || ct.IsCancellationRequested || generation != Generation)
                {
                    return;
                }

                playing = true;

                // A pause pressed during Preparing leaves the player loaded but silent.
                if (_holdAtStart)
                {
                    Set(ReadingState.Paused);

                    return;
                }

                player.Play();
                Set(ReadingState.Speaking);
            }

            void Fill(PcmClip clip, int index, bool more = false)
            {
                // Every clip is converted to the shared output format, whichever voice made it.
                clip = PremiumSpeech.Convert(clip, AudioOutput.Standard);

                // The sentence is measured by every clip spoken for it.
                if (index < _durations.Length)
                {
                    // A sentence's first clip resets its length; the following streamed clips add
                    // to it.
                    if (index != filled)
                    {
                        _durations[index] = 0;
                    }

                    // Seconds = bytes / bytes per second; Max guards against a format reporting
                    // zero.
                    _durations[index] += (double)clip.Data.Length / Math.Max(1, clip.Format.AverageBytesPerSecond);
                }

                filled = index;

                if (player is not null)
                {
                    player.Add(index, clip.Data, clip.Words);
                    queued += clip.Data.Length;

                    // Streamed audio waits until 4896 bytes are queued so playback doesn't stall
                    // right after starting.
                    if (!playing && (!more || queued >= AudioOutput.FullBuffersBytes))
                    {
                        Go();
                    }

                    return;
                }

                // The first clip fixes the player's format for the whole reading.
                player = new ClipPlayer(clip.Format, null);

                _player = player;

                player.ClipStarted += started =>
                {
                    try
                    {
                        // Each sentence that starts frees one place to make another ahead.
                        ahead.Release();
                    }
                    catch (ObjectDisposedException) // the reading loop has already ended
                    {
                    }

                    if (started is 0 && _firstSoundAt < 0)
                    {
                        _firstSoundAt = SinceKey;
                    }

                    if (started is 0)
                    {
                        Log.Info(
                            $"speech: first sound {SinceKey} ms after the key"
                            + (UsingPremium ? $" (premium, server {PremiumSpeech.LastServerTiming})" : ""));
                    }

                    // Sentence changes are handled on the UI thread, and only if this player is
                    // still current.
                    _ui.BeginInvoke(() =>
                    {
                        if (_player == player)
                        {
                            ChunkStarted(started);
                        }
                    });
                };

                player.Finished += error => _ui.BeginInvoke(() => OnPlayerFinished(player, error));

                player.Add(index, clip.Data, clip.Words);
                queued = clip.Data.Length;

                // A short first streamed piece gets 60 ms for more to arrive before playback
                // starts anyway.
                if (more && queued < AudioOutput.FullBuffersBytes)
                {
                    waitForMore = new DispatcherTimer(DispatcherPriority.Send, _ui)
                    {
                        Interval = TimeSpan.FromMilliseconds(60),
                    };

                    waitForMore.Tick += (_, _) => Go();
                    waitForMore.Start();

                    return;
                }

                Go();
            }

            try
            {
                for (var i = from; ; i++)
                {
                    // Past the known sentences while more is coming, the loop waits for Append or
                    // FinishAppending.
                    while (i >= chunks.Count && _moreComing && generation == Generation)
                    {
                        if (_arrived is not { } arrived)
                        {
                            break;
                        }

                        await arrived.WaitAsync(ct);
                    }

                    if (i >= chunks.Count || ct.IsCancellationRequested || generation != Generation)
                    {
                        break;
                    }

                    // Blocks while MadeAhead sentences are made but not started.
                    await ahead.WaitAsync(ct);

                    var index = i;
                    var streamed = 0;

                    if (UsingPremium && _premium is { } premium)
                    {
                        try
                        {
                            await PremiumSpeech.StreamAsync(
                                premium,
                                pace,
                                chunks[i].Spoken,
                                (pcm, words) =>
                                {
                                    if (ct.IsCancellationRequested || generation != Generation)
                                    {
                                        return;
                                    }

                                    streamed += pcm.Length;
                                    Fill(new(PremiumSpeech.Format, pcm, words), index, more: true);
                                },
                                ct,
                                WantsMarks,
                                i == 0);

                            if (ct.IsCancellationRequested || generation != Generation)
                            {
                                return;
                            }

                            // Starts playback even if the stream ended below the 4896-byte
                            // threshold.
                            Go();

                            // A premium sentence that gave no audio never starts a clip, so its
                            // slot is freed here.
                            if (streamed == 0)
                            {
                                ahead.Release();
                            }

                            continue;
                        }
                        catch (Exception ex) when (!ct.IsCancellationRequested)
                        {
                            // From here on Windows' voice reads. A sentence the premium
                            // voice had started is left where it broke off; one it never
                            // started is read by Windows.
                            UsingPremium = false;
                            Log.Info("premium: Windows' voice instead ("
                                + (ex switch { PremiumException => "refused", _ => ex.GetType().Name }) + ")");

                            if (generation == Generation)
                            {
                                PremiumFailed?.Invoke(
                                    ex is PremiumException refused ? refused.Message : "Couldn't reach the premium voice.",
                                    (ex as PremiumException)?.UsedUp == true);
                            }

                            // A sentence with streamed audio is not read again by Windows' voice.
                            if (streamed > 0)
                            {
                                continue;
                            }
                        }
                    }

                    var made = Stopwatch.StartNew();
                    var clip = await speech.SynthesizeAsync(chunks[i].Spoken, ct, WantsMarks);

                    if (i == from)
                    {
                        Log.Info($"speech: first sentence ({LengthBucket(chunks[i].Spoken.Length)}) made in {made.ElapsedMilliseconds} ms, {SinceKey} ms after the key");
                    }

                    if (ct.IsCancellationRequested || generation != Generation)
                    {
                        return;
                    }

                    // An empty clip never starts, so its slot is freed by hand.
                    if (clip.Data.Length == 0)
                    {
                        ahead.Release(); // nothing to play for this sentence
                    }
                    else
                    {
                        Fill(clip, i);
                    }
                }

                // Nothing was ever played: no player will report the end, so
                // the reading finishes here, unless a stop or a newer start ended this loop.
                if (player is null)
                {
                    if (Generation == generation && !ct.IsCancellationRequested)
                    {
                        Finish(ReadingEnd.Finished);
                    }
                }
                else
                {
                    // Lets the player play out what's queued; its Finished event then ends the
                    // reading.
                    player.Complete();
                }
            }
            catch (OperationCanceledException)
            {
                // A stop; everything has been reported.
            }
            catch (Exception ex)
            {
                Log.Error("speech", ex);

                // A failure after a newer start or a stop is only logged, never reported as this
                // reading's end.
                if (Generation == generation && !ct.IsCancellationRequested)
                {
                    Finish(ReadingEnd.Failed);
                }
            }
            finally
            {
                KeepSpeech(speech);
            }
        }
        finally
        {
            ahead.Dispose();
        }
    }

    // Sentence length for the log, without the text itself.
    internal static string LengthBucket(int n) =>
        n switch { < 80 => "<80 chars", < 160 => "80-160 chars", _ => "160-320 chars" };

    private bool _moreComing; // a reading being appended to; the playback waits between appends
    private SemaphoreSlim? _arrived;

    /// <paramref name="player"/> identifies the specific player instance whose
    /// dispatch triggered this callback. Compared against <see cref="_player"/>
    /// to detect orphans: when a session tears down player A and immediately
    /// starts player B, A's dispatched callback may run on the UI thread
    /// after B is installed. Comparing player references (rather than just
    /// generation) is what prevents A's torn-down callback from firing
    /// <see cref="Finish"/> on B's healthy stream.
    private void OnPlayerFinished(ClipPlayer player, Exception? error)
    {
        // A player replaced by Skip or a new start must not end the reading that replaced it.
        if (_player != player)
        {
            return;
        }

        if (error is not null)
        {
            Log.Error("audio", error);
        }

        Finish(error is null ? ReadingEnd.Finished : ReadingEnd.Failed);
    }

    /// What Start was given, kept so Skip can start again from another sentence.
    private string? _voiceId;
    private PacePreset _pace;
    private PremiumRoute? _premium;

    private bool _holdAtStart;

    public bool Started => _cts is not null;

    public void Pause()
    {
        // Pause does nothing during Preparing before Start, or when already paused.
        if (State == ReadingState.Speaking && _player is { } player)
        {
            // Buffers ahead keep being made; the player just holds them.
            player.Pause();
            _chunkClock.Stop();
            Set(ReadingState.Paused);
        }
        else if (State == ReadingState.Preparing && Started)
        {
            // Started but not yet heard: the reading starts paused.
            _holdAtStart = true;
        }
    }

    /// A reading still being prepared starts paused.
    public void HoldAtStart()
    {
        if (State == ReadingState.Preparing)
        {
            _holdAtStart = true;
        }
    }

    public void Resume()
    {
        // Clears a pending hold even when there's nothing playing to resume.
        _holdAtStart = false;

        if (State == ReadingState.Paused && _player is { } player)
        {
            player.Play();

            // The clock restarts only if a sentence is being timed.
            if (_clockChunk >= 0) { _chunkClock.Start(); }
            Set(ReadingState.Speaking);
        }
    }

    public void Stop()
    {
        if (IsActive)
        {
            Finish(ReadingEnd.Stopped);
        }
    }

    public void Cancel()
    {
        if (IsActive)
        {
            Finish(ReadingEnd.Cancelled);
        }
    }

    private void Finish(ReadingEnd how)
    {
        // Halt counts the partial sentence before _chunks is cleared, which CountHeard needs.
        Halt();

        _chunks = null;
        _moreComing = false;
        Set(ReadingState.Idle);

        Ended?.Invoke(how);
    }

    /// Stops making buffers and tears the player down, but leaves the state
    /// alone so the caller decides what the reading becomes.
    private void Halt()
    {
        // Partial listening is counted and the sentence mark ended before the player goes.
        CountHeard(false);
        EndAnnounced();
        _holdAtStart = false;
        // Cancelling stops the loop; the dropped player's late callbacks fail the _player check.
        _cts?.Cancel();
        _cts = null;

        var player = _player;
        _player = null;

        if (player is not null)
        {
            player.Stop();
            player.Dispose();
        }
    }

    /// Changes the state, runs the marks clock while marks are wanted, and
    /// raises <see cref="StateChanged"/>; setting the same state again does nothing.
    private void Set(ReadingState s)
    {
        if (State == s)
        {
            return;
        }

        State = s;

        // Pattern binds as (Speaking or Paused), so the clock runs only in those states with marks
        // wanted.
        if (WantsMarks && s is ReadingState.Speaking or ReadingState.Paused)
        {
            _marksClock.Start();
        }
        else
        {
            _marksClock.Stop();

            if (s == ReadingState.Idle)
            {
                EndAnnounced();
            }
        }

        StateChanged?.Invoke();
    }
}
