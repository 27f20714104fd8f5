using NAudio.Wave;

namespace Nordaren;

/// <summary>
/// One wave-out device shared by every playback, reopened only when the format changes,
/// so a single device is open at a time.
/// </summary>
internal sealed class AudioOutput
{
    public static AudioOutput Shared { get; } = new();
    public const int FullBuffersBytes = 4896;
    private readonly object _sync = new();
    private readonly ManualResetEventSlim _threadDone = new(true);
    private volatile WaveOutEvent? _output;
    private WaveFormat? _format;
    private volatile bool _broken;

    private volatile ClipPlayer? _current;

    /// <summary>The format the premium voices speak in.</summary>
    public static WaveFormat Standard => PremiumSpeech.Format;

    /// <summary>Opens the device once, lazily, for this format, and keeps it afterwards.</summary>
    public void Open(WaveFormat format)
    {
        lock (_sync)
        {
            // A device that failed is always reopened, even for the same format.
            if (_output is not null && !_broken && Same(_format!, format)) return;
            // Close clears the current player, so whatever was playing ends silently.
            Close();

            // `WaveOutEvent` raises its events through the caller's `SynchronizationContext`;
            // with none installed while it is created, they are raised inline on the audio
            // thread instead of waiting for a message pump.
            var inherited = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                var output = new WaveOutEvent
                {
                    // 100 ms of latency over three buffers rides out a late callback.
                    DesiredLatency = 100,
                    NumberOfBuffers = 3,
                };
                output.Init(new Source(this, format));
                // The handler checks this exact device so events from a replaced device are
                // ignored.
                output.PlaybackStopped += (_, e) => OnPlaybackStopped(output, e.Exception);
                _output = output;
                _format = format;
                _broken = false;
            }
            finally { SynchronizationContext.SetSynchronizationContext(inherited); }
        }
    }

    private static bool Same(WaveFormat a, WaveFormat b) =>
        a.Encoding == b.Encoding && a.SampleRate == b.SampleRate
        && a.Channels == b.Channels && a.BitsPerSample == b.BitsPerSample;

    /// <summary>The wave-out device's own volume; 1 while no device is open.</summary>
    internal float Volume
    {
        get { lock (_sync) return _output?.Volume ?? 1f; }
        set { lock (_sync) { if (_output != null) _output.Volume = value; } }
    }

    public void Play(ClipPlayer player)
    {
        lock (_sync)
        {
            // Open is called under the lock it takes itself; the lock is reentrant so this does
            // not deadlock.
            Open(player.Format);
            var output = _output!;

            // A paused player resumes where it was.
            if (ReferenceEquals(_current, player) && output.PlaybackState == PlaybackState.Paused)
            {
                output.Play();
                return;
            }
            // Already playing this player.
            if (ReferenceEquals(_current, player) && output.PlaybackState == PlaybackState.Playing) return;
            // Cleared before stopping so the old device's end event reads as a stop on purpose and
            // reaches no player.
            _current = null;
            if (output.PlaybackState != PlaybackState.Stopped) StopOutput(output);

            // Wait a bounded moment for the previous playback's thread to end.
            if (!_threadDone.Wait(1000)) Log.Info("audio: the last playback had not ended after 1 s");
            // Device positions keep counting across players, so each player's bytes are measured
            // from here.
            _playedBase = Position(output); // start counting this player's bytes.
            _current = player;
            _threadDone.Reset();
            try { output.Play(); }
            catch
            {
                // Playback never started, so no end event will set the event; the device is marked
                // for reopening.
                _threadDone.Set();
                _current = null;
                _broken = true;
                throw;
            }
        }
    }

    public void Pause(ClipPlayer player)
    {
        lock (_sync)
            if (ReferenceEquals(_current, player) && _output?.PlaybackState == PlaybackState.Playing)
                _output.Pause();
    }

    public void Stop(ClipPlayer player)
    {
        lock (_sync)
        {
            // A player that has lost the device must not stop another player's playback.
            if (!ReferenceEquals(_current, player)) return; // another player has taken the device

            _current = null; // the source then reads nothing
            var output = _output;
            if (output is not null && output.PlaybackState != PlaybackState.Stopped) StopOutput(output);
        }
    }

    // The device position when the current player started, which its played bytes are counted from.
    private long? _playedBase;

    /// <summary>Bytes of this player's stream the device has played, or null while it is not the one playing.</summary>
    public long? PlayedBytes(ClipPlayer player)
    {
        lock (_sync)
        {
            if (!ReferenceEquals(_current, player) || _output is not { PlaybackState: not PlaybackState.Stopped })
                return null;
            var played = Position(_output);
            // A null or backward position reports nothing rather than a negative count.
            return played is { } at && _playedBase is { } from && at >= from ? at - from : null;
        }
    }

    private static long? Position(WaveOutEvent output)
    {
        try { return output.GetPosition(); }
        catch (Exception ex) when (ex is InvalidOperationException or NAudio.MmException) { return null; }
    }

    private void StopOutput(WaveOutEvent output)
    {
        try { output.Stop(); }
        catch (Exception ex) { Log.Error("audio stop", ex); _broken = true; }
    }

    // Runs on NAudio's own thread and only hands the end over to the current player.
    private void OnPlaybackStopped(WaveOutEvent output, Exception? error)
    {
        // Runs without the lock, so _output and _current may change while this reads them.
        if (!ReferenceEquals(output, _output)) return; // a device that was disposed before its event arrived
        var player = _current;
        if (error is not null) _broken = true;
        // Before the handoff, so the next `Play` can take the device while the player
        // raises this one's events.
        _threadDone.Set();
        if (player is null) return; // stopped on purpose
        player.OnPlaybackEnded(error);
    }

    private void Close()
    {
        var output = _output;
        _output = null;
        _current = null;
        if (output is null) return;
        try { output.Dispose(); }
        catch (Exception ex) { Log.Error("audio close", ex); }
        // Only after the device is disposed, so a waiting `Play` cannot start while the old
        // thread still reads.
        _threadDone.Set();
    }

    /// <summary>Reads the current player's stream; nothing while no player is current.</summary>
    private sealed class Source : IWaveProvider
    {
        private readonly AudioOutput _owner;

        public Source(AudioOutput output, WaveFormat format)
        {
            _owner = output;
            WaveFormat = format;
        }

        public WaveFormat WaveFormat { get; }

        /// <summary>
        /// Returns 0 when no player is current, which WaveOutEvent treats as the end of the stream.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count) => _owner._current?.Read(buffer, offset, count) ?? 0;
    }
}

/// <summary>
/// Feeds clips to the shared device as one stream, so consecutive clips of the same
/// format play without gaps.
/// </summary>
internal sealed class ClipPlayer : IDisposable
{
    public event Action<int>? ClipStarted;
    private readonly AudioOutput _output;

    /// <summary>The clips in play order.</summary>
    private readonly ClipQueue _queue;

    /// <summary>Set by <see cref="Stop"/> before the device stops, so its own end event does not read as a failure.</summary>
    private volatile bool _stopping;

    /// <summary>
    /// The device's end, with its error if any. Stops on purpose are not reported.
    /// Raised on NAudio's thread.
    /// </summary>
    public event Action<Exception?>? Finished;

    public WaveFormat Format => _queue.WaveFormat;

    internal float Volume { get => _output.Volume; set => _output.Volume = value; }

    public ClipPlayer(WaveFormat format, AudioOutput? output = null)
    {
        _output = output ?? AudioOutput.Shared;
        // ClipStarted is raised on the audio thread, outside the queue's lock.
        _queue = new ClipQueue(format) { Started = i => ClipStarted?.Invoke(i) };
        _output.Open(format);
    }

    public void Add(int index, byte[] pcm, IReadOnlyList<WordTime>? words = null) => _queue.Add(index, pcm, words);

    public void Complete() => _queue.Complete();

    public void Play() => _output.Play(this);

    public void Pause() => _output.Pause(this);

    /// <summary>Which sentence the speakers are playing and how far into it, or null while this player is not playing.</summary>
    public (int Index, double Seconds, IReadOnlyList<WordTime>? Words)? Hearing()
    {
        return _output.PlayedBytes(this) is { } bytes ? _queue.At(bytes) : null;
    }

    /// <summary>Stops the shared device if this player is the one on it.</summary>
    public void Stop()
    {
        // Set before the device stops so the end event it raises is not reported as Finished.
        _stopping = true;
        _output.Stop(this);
    }

    public void Dispose() => Stop();

    internal int Read(byte[] buffer, int offset, int count) => _queue.Read(buffer, offset, count);

    internal void OnPlaybackEnded(Exception? error)
    {
        // Once stopped, this player never reports an end again, even if played later.
        if (_stopping) return;
        Finished?.Invoke(error);
    }

    /// <summary>Clips are appended as they arrive and consumed in order; a clip is dropped when the last byte of it has been read.</summary>
    private sealed class ClipQueue : IWaveProvider
    {
        public Action<int>? Started;
        private readonly object _lock = new();
        private readonly Queue<(int Index, byte[] Data, IReadOnlyList<WordTime>? Words)> _clips = new();
        private byte[]? _current;
        private int _pos;
        private int _lastStarted = -1;
        private bool _complete;
        private long _total;

        /// <summary>
        /// From and To are byte offsets in the whole stream; Start is the offset into the sentence,
        /// since one sentence can span several clips.
        /// </summary>
        private readonly List<(int Index, long From, long To, long Start, IReadOnlyList<WordTime>? Words)> _timeline = new();
        private long _sentenceBytes;

        private long? _dryFrom;

        public ClipQueue(WaveFormat format) => WaveFormat = format;

        public WaveFormat WaveFormat { get; }

        public void Add(int index, byte[] data, IReadOnlyList<WordTime>? words)
        {
            lock (_lock) _clips.Enqueue((index, data, words));
        }

        /// <summary>
        /// At 48,000 bytes per second, 24,000 bytes is 500 ms.
        /// </summary>
        private int Ms(long bytes) => (int)(bytes * 1000 / Math.Max(1, WaveFormat.AverageBytesPerSecond));

        public void Complete()
        {
            lock (_lock) _complete = true;
        }

        /// <summary>Which sentence the speakers have started by that byte of the stream, and how far into it.</summary>
        public (int Index, double Seconds, IReadOnlyList<WordTime>? Words)? At(long played)
        {
            lock (_lock)
            {
                for (int i = _timeline.Count - 1; i >= 0; i--)
                {
                    var (index, from, to, start, words) = _timeline[i];
                    // Searching from the newest entry finds the latest clip started at or before
                    // the played byte.
                    if (played < from) continue;

                    // Past the end of the latest clip that has started: nothing is playing.
                    if (played >= to) return null;
                    // Seconds into the sentence: earlier clips of the sentence plus the bytes into
                    // this clip.
                    return (index, (double)(start + played - from) / Math.Max(1, WaveFormat.AverageBytesPerSecond), words);
                }
                return null;
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            int filled = 0;
            while (filled < count)
            {
                int? began = null;
                lock (_lock)
                {
                    if (_current is null || _pos >= _current.Length)
                    {
                        if (_clips.Count > 0)
                        {
                            var next = _clips.Dequeue();
                            _current = next.Data;
                            _pos = 0;
                            // Where this clip starts in the whole stream.
                            var start = _total + filled;
                            if (_dryFrom is { } dry)
                            {
                                // A dry spell is logged only when it broke up a sentence, not
                                // between sentences.
                                if (next.Index == _lastStarted)
                                {
                                    // Logged off the audio thread.
                                    var line = $"audio: ran dry for {Ms(start - dry)} ms, {Ms(_sentenceBytes)} ms into sentence {next.Index}";
                                    ThreadPool.QueueUserWorkItem(_ => Log.Info(line));
                                }
                            }
                            _dryFrom = null;
                            if (next.Index != _lastStarted)
                            {
                                _lastStarted = next.Index;
                                began = next.Index;
                                _sentenceBytes = 0;
                            }
                            _timeline.Add((next.Index, start, start + _current.Length, _sentenceBytes, next.Words));
                            _sentenceBytes += _current.Length;
                            // Only the latest 64 clips are kept for the position lookup.
                            if (_timeline.Count > 64) _timeline.RemoveRange(0, _timeline.Count - 64);
                        }
                        else if (_complete)
                        {
                            // With everything queued read and Complete called, returning fewer
                            // bytes than asked, or 0, ends playback.
                            _total += filled;
                            return filled;
                        }
                        else
                        {
                            // Nothing queued yet: fill the rest with silence rather than
                            // starve the device.
                            Array.Clear(buffer, offset + filled, count - filled);
                            if (_lastStarted >= 0)
                            {
                                // The start of a dry spell, logged when its sentence resumes.
                                _dryFrom ??= _total + filled;
                            }
                            // The silence counts as stream bytes so later clip offsets match the
                            // device position.
                            _total += count;
                            return count;
                        }
                    }

                    int take = Math.Min(count - filled, _current.Length - _pos);
                    Buffer.BlockCopy(_current, _pos, buffer, offset + filled, take);
                    _pos += take;
                    filled += take;
                }
                // Raised outside the lock.
                if (began is { } index)
                    Started?.Invoke(index);
            }
            lock (_lock) _total += filled;
            return filled;
        }
    }
}
