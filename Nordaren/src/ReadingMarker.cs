using System.Diagnostics;
using System.Windows.Threading;
using Interop.UIAutomationClient;
using Nordaren.Core;

namespace Nordaren;

/// Finds where each word of the narrated sentence is on the screen, shades the sentence behind the window, and marks each
/// word as it is read.
///
/// Three things can make a mark stale: the sentence is not on screen, the window moved on its own (something else came to
/// the front, or the app scrolled as it answered), and the part of the window where the sentence is has gone away. The first
/// and the last we know straight away and the mark is put away; the middle one we find out from the image — it is read again
/// when the window moves and again now and then, and a mark is only drawn once the same place has been read twice running.
internal sealed class ReadingMarker : IDisposable
{
    /// Which chunk a sentence belongs to: the number given to the voice server and the part of the window it was read from.
    private sealed record Sentence(int Index, int Generation, SpeechChunk Chunk, MarkSource? Marks, int Block,
                                     int First, int Count, SpokenWordMap Map,
                                     // These are numbers of chunks, not positions in the text: the chunks that end together are asked for together, and a
                                     // sentence whose period ends there is shaded from both of them, since the first is read into the second.
                                     int GroupFirst, int GroupLast, int WordOffset, IReadOnlyList<SourceRun>? Runs = null, IReadOnlyList<WordSpot>? Spots = null
                                 )
    {
        public bool Picture => Runs != null && Spots != null;
    }

    readonly ReadingSession _session;
    readonly Func<bool> _on;
    readonly Func<bool> _shadeSentence;
    readonly Dispatcher _ui;
    readonly DispatcherTimer _timer;
    internal MarkOverlay Overlay { get; } = new();
    readonly UiaWorker _worker = new("Nordaren marks");
    MarkTracker _tracker = NewTracker();
    WordFollower _follower = new();
    int _epoch;
    Sentence? _sentence;
    MarkLayout? _layout;
    /// <summary>
    /// Uncovered part of each layout line as last drawn, null where a line was fully covered;
    /// compared on later ticks to decide whether to draw again.
    /// </summary>
    List<ScreenRect?> _shown = new();
    int? _litWord;
    int _ticks;
    bool _checking;

    // After a sentence ends its shading stays a moment, so that it does not go away and come back before the next sentence
    // takes over.
    readonly DispatcherTimer _linger;
    int _lingerFor = -1;
    int _shaded;
    int _lit;
    int _hiddenByMovement;
    readonly List<double> _layoutMillis = new();
    readonly Dictionary<string, int> _misses = new();

    /// <summary>
    /// One tracker setup shared by the constructor-time field and Clear, so both start from the
    /// same values.
    /// </summary>
    internal static MarkTracker NewTracker() => new(quietChecks: 4, afterInput: TimeSpan.FromSeconds(0.9));

    PictureBoard? _board;
    public nint PictureWindow { get; set; }
    internal PictureBoard? Board => _board;
    internal bool PictureShown => _pictureShown;

    // Consecutive looks that agreed before the shading was drawn: a look that finds the window tells about itself from the
    // whole screen, so a bad one is refused at the next look instead, but one that only reads the part the window should
    // sit on could also have seen somewhere else with the same shape.
    bool _pictureShown;
    internal MarkLayout? Layout => _layout;
    internal int? LitWord => _litWord;
    internal bool HiddenByMovement => _tracker.Hidden;
    internal int? SentenceIndex => _sentence?.Index;
    int _pictureAgree;
    DateTime _pictureAgreedAt = DateTime.MinValue;
    DateTime _pictureLookedAt = DateTime.MinValue;

    // Whether the part where the sentence is has changed since the window was last read, and for how many looks in a row
    // it has stayed the same since.
    bool _pictureChanged;
    int _pictureQuiet;

    // The strip seen at the last quick look, whether a look or a reading of the whole window is under way, where the words
    // of each block were found, and how many readings in a row found nothing to shade.
    (ScreenRect Region, InkPrint Strip)? _pictureStrip;
    bool _pictureLooking;
    bool _pictureChecking;
    readonly Dictionary<int, List<List<WordSpot>>> _pictureLocated = new();
    int _pictureFruitless;

    /// The sentence for which a missed look has already asked for the window to be read again, so that it asks only once.
    int? _pictureTried;

    public ReadingMarker(ReadingSession session, Func<bool> on, Dispatcher ui, Func<bool>? shadeSentence = null)
    {
        _session = session;
        _on = on;
        // Without a setting the sentence is always shaded.
        _shadeSentence = shadeSentence ?? (() => true);
        _ui = ui;
        _timer = new DispatcherTimer(DispatcherPriority.Background, ui);
        _timer.Tick += (_, _) => Check();

        _linger = new DispatcherTimer(DispatcherPriority.Background, ui) { Interval = TimeSpan.FromSeconds(0.3) };
        _linger.Tick += (_, _) => Lingered();

        session.SentenceStarted += SentenceStarted;
        session.SentenceEnded += SentenceEnded;
        session.WordHeard += Word;
        session.StateChanged += StateChanged;
        Overlay.Disturbed += Disturbed;
    }

    /// A sentence in the same group as the last one keeps the marks already found; any other has them looked for afresh.
    void SentenceStarted(int index, SpeechChunk chunk)
    {
        _linger.Stop();
        _follower = new WordFollower();
        _litWord = null;

        // The chunk just asked for, which the listener is on and the last one has already been positioned for: it carries on.
        if (_on() && _sentence is { } previous && index >= previous.GroupFirst && index <= previous.GroupLast
         && _layout != null && MakeSentence(index, chunk) is { } same && same.GroupFirst == previous.GroupFirst && same.GroupLast == previous.GroupLast)
        {
            _sentence = same;
            Draw();
            return;
        }

        // Bumping the epoch makes any layout or look still in flight for an earlier sentence drop
        // its result when it comes back, since each continuation compares the epoch it captured
        // with the current one.
        _epoch++;
        _layout = null;
        if (_on() && MakeSentence(index, chunk) is { } fresh)
        {
            _sentence = fresh;
            StartWatching();
            if (fresh.Picture)
            {
                BeginPicture(fresh);
            }
            else
            {
                Ask(fresh);
            }
        }
        else
        {
            _sentence = null;
            Overlay.HideMarks();
            StopWatching();
        }
    }

    void SentenceEnded(int index)
    {
        if (_sentence?.Index != index)
        {
            return;
        }

        _litWord = null;
        Draw();
        // The shading stays a moment, so that the next sentence can take over without it going away in between.
        _lingerFor = index;
        // Stopping before starting restarts the full 0.3 s from this sentence's end.
        _linger.Stop();
        _linger.Start();
    }

    void Lingered()
    {
        _linger.Stop();
        // The shading is put away only if no other sentence has taken over since this one ended.
        if (_sentence?.Index != _lingerFor)
        {
            return; // Another sentence has started since.
        }

        _epoch++; // A look that was still going could come back after this and put the shading up again over the next sentence.
        _sentence = null;
        _layout = null;
        Overlay.HideMarks();
        StopWatching();
    }

    void Word(int index, Range16 spoken)
    {
        if (_sentence is not { } s || s.Index != index || spoken.Length == 0)
        {
            return;
        }

        // The follower's word is shifted into group numbering; when it finds no word the result
        // stays null and no word is lit.
        var global = _follower.Accept(s.Map.WordAtSpokenLocation(spoken.Location)) + s.WordOffset;
        if (global == _litWord)
        {
            return;
        }

        _litWord = global;
        if (global is { } word && _layout is { } layout && word < layout.Words.Count && layout.Words[word].Count > 0)
        {
            _lit++; // A word with nothing to draw does not count for it.
        }

        Draw();
    }

    public void Clear()
    {
        _linger.Stop();
        _epoch++;
        _sentence = null;
        _layout = null;
        _litWord = null;
        // A fresh tracker forgets any agreement and hiding state of the last reading.
        _tracker = NewTracker();
        Overlay.HideMarks();
        StopWatching();
        if (_board is { } drawnBoard)
        {
            // The search's own, apart, since the time in a picture is mostly in looking at the window again, which the word
            // search never does.
            Log.Info($"marks, from a picture: {drawnBoard.Checks} quick looks (median {Median(drawnBoard.CheckMillis):0} ms), the window read again {drawnBoard.Looks} times " +
                     $"(median {Median(drawnBoard.LookMillis):0} ms)");
        }

        _board = null;
        PictureWindow = 0;
        _pictureShown = false;
        _pictureAgree = 0;
        _pictureChanged = false;
        _pictureQuiet = 0;
        _pictureStrip = null;
        _pictureFruitless = 0;
        _pictureTried = null;
        _pictureLocated.Clear();
        var missed = _misses.Values.Sum();
        if (_shaded + _lit + missed + _hiddenByMovement > 0)
        {
            var times = _layoutMillis.ToList();
            times.Sort();
            // With an even count this takes the upper of the two middle values.
            var median = times.Count == 0 ? 0 : times[times.Count / 2];
            Log.Info($"marks: {_shaded} sentences shaded, {_lit} words lit, {missed} words with no place, hidden {_hiddenByMovement} times by movement, " +
                     $"positions in {median:0.0} ms (median of {times.Count}); no mark: {string.Join(", ", _misses.OrderBy(m => m.Key).Select(m => $"{m.Key} {m.Value}"))}");
        }

        _shaded = _lit = _hiddenByMovement = 0;
        _layoutMillis.Clear();
        _misses.Clear();
    }

    void StateChanged()
    {
        if (_session.State == ReadingState.Idle)
        {
            Clear();
        }
        else if (_timer.IsEnabled)
        {
            _timer.Interval = Every;
        }
    }

    /// Turning the marks off takes away the ones that are shown as well as any still being shown up.
    public void Switched(bool on)
    {
        if (!on)
        {
            Clear();
        }
    }

    Sentence? MakeSentence(int index, SpeechChunk chunk)
    {
        if (_session.Marks is not { Sources.Count: > 0 } marks || _session.ChunkRange(chunk.Block) is not { } range)
        {
            return null;
        }

        // A chunk outside its block's range gets no marks.
        if (index < range.First || index >= range.First + range.Count)
        {
            return null;
        }

        var map = new SpokenWordMap(chunk.Text, chunk.Spoken);
        var texts = (from i in Enumerable.Range(range.First, range.Count) select _session.Chunk(i)?.Text ?? string.Empty).ToList();
        var (groupStart, groupEnd) = MarkLocator.SentenceGroup(texts, index - range.First);
        // The words of the group's chunks before this one, e.g. a group starting at chunk 2 with
        // this chunk at 4 offsets the heard words by the word counts of chunks 2 and 3, so word
        // numbers index the whole group's layout.
        var wordOffset = (from i in Enumerable.Range(groupStart, index - range.First - groupStart) select MarkLocator.Words(texts[i])).Sum(ws => ws.Count);

        var blocks = marks.Blocks;
        if (blocks is null)
        {
            return new Sentence(index, _session.Generation, chunk, marks, chunk.Block, range.First, range.Count, map, range.First + groupStart, range.First + groupEnd, wordOffset);
        }

        // Picture marks need a window handle and a non-empty set of runs for the chunk's block;
        // otherwise the sentence gets no marks.
        if (PictureWindow == 0 || chunk.Block < 0 || chunk.Block >= blocks.Count || blocks[chunk.Block].Runs is not { Count: > 0 } runs)
        {
            return null;
        }

        PictureBoard board = _board ??= new PictureBoard(PictureWindow);
        board.Register(blocks);
        // Word places of a block are found once and reused, and found again when the block's chunk
        // count has changed.
        if (!_pictureLocated.TryGetValue(chunk.Block, out var located) || located.Count != range.Count)
        {
            _pictureLocated[chunk.Block] = located = MarkLocator.Locate(texts, runs);
        }

        return new Sentence(index, _session.Generation, chunk, marks, chunk.Block, range.First, range.Count, map, range.First + groupStart, range.First + groupEnd, wordOffset, runs,
                            Enumerable.Range(groupStart, groupEnd - groupStart + 1).SelectMany(k => located[k]).ToList());
    }

    void Ask(Sentence s)
    {
        var epoch = _epoch;
        var texts = Enumerable.Range(s.First, s.Count).Select(i => _session.Chunk(i)?.Text ?? string.Empty).ToList();
        _worker.Run(Work).ContinueWith(t =>
        {
            // A faulted query is dropped silently and the marks stay as they were.
            if (t.IsFaulted || epoch != _epoch)
            {
                return;
            }

            var (layout, ms) = t.Result;
            _layoutMillis.Add(ms);
            // The counters are fed only by the first layout of a sentence; later relocations of
            // the same sentence replace the layout without counting it again.
            if (_layout == null)
            {
                if (layout.Lines.Count > 0)
                {
                    _shaded++;
                }

                foreach (var (word, misses) in layout.Misses)
                {
                    if (misses > 0)
                    {
                        _misses[word] = _misses.GetValueOrDefault(word) + misses;
                    }
                }
            }

            _layout = layout;
            _tracker.Begin(layout.Signature);
            Draw();
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());

        (MarkLayout Layout, double Ms) Work(IUIAutomation automation)
        {
            var sw = Stopwatch.StartNew();
            return (MarkQueries.Layout(automation, s.Generation, s.Marks, s.Block, texts, s.GroupFirst - s.First, s.GroupLast - s.First), sw.Elapsed.TotalMilliseconds);
        }
    }

    void Draw()
    {
        // A picture sentence is drawn only once its look has agreed; any other sentence is drawn
        // only while the tracker has not hidden it. A layout with no window is never drawn.
        if (_layout is not { Window: not 0 } layout || _sentence is not { } sentence || (sentence.Picture ? !_pictureShown : _tracker.Hidden))
        {
            Overlay.HideMarks();
            // Emptying the shown parts makes the next periodic comparison in Check differ, so the
            // marks are drawn again when they may show.
            _shown = new List<ScreenRect?>();
            return;
        }

        _shown = layout.Lines.Select(line => UncoveredPart(line, layout.Window)).ToList();
        var shadow = _shown.OfType<ScreenRect>().ToList();
        if (shadow.Count == 0)
        {
            Overlay.HideMarks();
            return;
        }

        var lit = _litWord is { } word && word < layout.Words.Count ? layout.Words[word] : [];
        if (!lit.All(r => Uncovered(r, layout.Window)))
        {
            lit = []; // A word under something else gets no mark at all rather than a half-visible one.
        }

        // With the shading turned off only the word is marked.
        var sentenceShadow = _shadeSentence() ? shadow : [];
        if (sentenceShadow.Count == 0 && lit.Count == 0)
        {
            Overlay.HideMarks();
            return;
        }

        Overlay.ShowMarks(sentenceShadow, lit);
    }

    /// The part of a line that is not covered by another window: the longest run of samples along its middle that land on
    /// the window, or none where there is no such run.
    internal static ScreenRect? UncoveredPart(ScreenRect line, nint window)
    {
        // Sampled along the line rather than at a couple of places, so that a line that is partly covered keeps the part
        // that shows.
        var xs = Enumerable.Range(0, 9).Select(i => line.MinX + 1 + (line.Width - 2) * i / 8).ToArray();
        var sees = xs.Select(x => Lands(x, line.MidY, window)).ToArray();
        if (sees.All(c => c))
        {
            return line;
        }

        (int From, int To)? best = null;
        int? from = null;
        // The loop goes one past the end so that a run reaching the last sample is closed too.
        for (var i = 0; i <= sees.Length; i++)
        {
            if (i < sees.Length && sees[i])
            {
                from ??= i;
            }
            else
            {
                // A run counts only when it spans at least two samples and is strictly longer than
                // the best so far, so on a tie the leftmost run is kept and a single uncovered
                // sample yields nothing.
                if (from is { } start && i - 1 > start && i - 1 - start > (best is { } b ? b.To - b.From : 0))
                {
                    best = (start, i - 1);
                }

                from = null;
            }
        }

        // The kept part runs from the first to the last sample of the run, so it can be up to one
        // sample step shorter than the uncovered stretch at each end.
        return best is not (var s, var e) ? null : new ScreenRect(xs[s], line.MinY, xs[e] - xs[s], line.Height);
    }

    /// Sampled at its left, middle and right rather than only under the middle of it, since a widget at the edge can leave
    /// its middle part and still cover a column that holds the word's start.
    internal static bool Uncovered(ScreenRect r, nint window)
    {
        // The three points sit at 12%, 50% and 88% of the word's width, all on its vertical
        // middle; every one must land on the window.
        return new[] { 0.5, 0.12, 0.88 }.All(part => Lands(r.MinX + r.Width * part, r.MidY, window));
    }

    /// <summary>
    /// A point lands on the window when the root of the window under it is that window, so a child
    /// control of the window still counts.
    /// </summary>
    static bool Lands(double x, double y, nint window) => Native.RootOf(Native.WindowFromPoint(new() { X = (int)Math.Round(x), Y = (int)Math.Round(y) })) == window;

    // How often the marks are checked: less often while reading is paused.
    TimeSpan Every => _session.State == ReadingState.Paused ? TimeSpan.FromSeconds(0.25) : TimeSpan.FromSeconds(1.0 / 15);

    void StartWatching()
    {
        if (!_timer.IsEnabled)
        {
            _timer.Interval = Every;
            _timer.Start();
        }

        Overlay.Listen(true);
    }

    void StopWatching()
    {
        _timer.Stop();
        Overlay.Listen(false);
        _checking = false;
    }

    void Disturbed(Native.POINT at)
    {
        // A disturbance outside the known window bounds is ignored; when the bounds are not known,
        // any disturbance counts.
        if (_sentence is null || _layout is not { } layout || layout.WindowBounds is { } bounds && !bounds.Contains(new(at.X, at.Y)))
        {
            // Something done outside the window does not move what is in it.
            return;
        }

        if (_sentence.Picture)
        {
            if (_pictureShown)
            {
                _hiddenByMovement++;
            }

            _pictureShown = false;
            _pictureAgree = 0;
            _pictureQuiet = 0;
            _pictureChanged = true;
            // A movement lowers the count of fruitless readings to at most two, so reading the
            // window again resumes with a wait of at most two seconds even after it had stopped.
            _pictureFruitless = Math.Min(_pictureFruitless, 2);
            Overlay.HideMarks();
            return;
        }

        if (!_tracker.Hidden)
        {
            _hiddenByMovement++;
        }

        _tracker.Disturbed();
        Overlay.HideMarks();
    }

    /// Shades a sentence from a picture of the window: the places of its words are taken from the last reading of the window,
    /// and a quick look is started to see whether the window still stands where it was read.
    void BeginPicture(Sentence s)
    {
        if (_board is not { } board)
        {
            return;
        }

        // A picture that was seen in place a moment ago stays shown for the next sentence; otherwise it has to be seen again first.
        if (!_pictureShown || DateTime.UtcNow - _pictureAgreedAt >= TimeSpan.FromSeconds(0.4))
        {
            _pictureShown = false;
            // With no reading of the window made yet, the count starts at one, so a single
            // agreeing look shows the shading.
            _pictureAgree = board.Looks == 0 ? 1 : 0; // A first picture is not looked for twice before it is shown, exactly as a first look of a window is not.
        }

        _pictureStrip = null;
        _pictureQuiet = 0;

        var layout = board.Layout(s.Runs!, s.Spots!);
        if (layout.Lines.Count > 0)
        {
            _shaded++;
        }

        foreach (var (word, misses) in layout.Misses)
        {
            if (misses > 0)
            {
                _misses[word] = _misses.GetValueOrDefault(word) + misses;
            }
        }

        _layout = layout;
        Draw();
        PictureCheck();
    }

    void PictureCheck()
    {
        if (_sentence is not { Picture: true } s || _board is not { } board || _pictureChecking || _pictureLooking)
        {
            return;
        }

        if (board.RefreshWindow() is var change && change is (PictureBoard.WindowChange.Moved or PictureBoard.WindowChange.Resized))
        {
            // The window moved: the words are placed again from the last reading and have to be seen again before they are shown.
            if (_pictureShown)
            {
                _hiddenByMovement++;
            }

            _pictureShown = false;
            _pictureAgree = 0;
            _pictureQuiet = 0;
            // Dropping the last strip restarts the quiet count after the window moved.
            _pictureStrip = null;
            _pictureChanged = true;
            Overlay.HideMarks();
            _layout = board.Layout(s.Runs!, s.Spots!);
        }
        else if (change == PictureBoard.WindowChange.Gone)
        {
            _pictureShown = false;
            _pictureAgree = 0;
            Overlay.HideMarks();
            return;
        }

        _pictureChecking = true;
        var epoch = _epoch;
        board.LookAsync(s.Runs!, s.Spots!).ContinueWith(t =>
        {
            // The busy flag is cleared before the stale checks so that a dropped result never
            // stops later looks.
            _pictureChecking = false;
            // Clear drops the board, so a look that comes back for a board no longer held is
            // ignored.
            if (t.IsFaulted || epoch != _epoch || _board != board)
            {
                return;
            }

            PictureSeen(t.Result, s, board);
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
    }

    void PictureSeen(PictureBoard.Sight sight, Sentence s, PictureBoard board)
    {
        // Quiet looks are counted only when this look covered the same region as the last; a strip
        // from another region starts the count over.
        if (_pictureStrip is { Region: var region, Strip: { } earlier } && region == sight.Region && sight.Strip is { } now)
        {
            if (earlier.NearlyEqual(now))
            {
                _pictureQuiet++;
            }
            else
            {
                _pictureQuiet = 0;
                _pictureChanged = true; // Changed since the window was last read, and no longer the same as the last look.
            }
        }
        else
        {
            _pictureQuiet = 0;
        }

        _pictureStrip = (sight.Region, sight.Strip);
        if (sight.Match)
        {
            _pictureAgree++;
            _pictureAgreedAt = DateTime.UtcNow;
            _pictureFruitless = 0;
            // Two agreeing looks in a row are needed before the shading is shown.
            if (!_pictureShown && _pictureAgree >= 2)
            {
                _pictureShown = true;
                Draw();
            }

            return;
        }

        if (_pictureShown)
        {
            _hiddenByMovement++;
            _pictureChanged = true;
        }

        _pictureShown = false;
        _pictureAgree = 0;
        Overlay.HideMarks();

        // A sentence that still has lines to shade and is missed asks once for the window to be read again.
        if (_pictureTried != s.Index && board.LinesOf(s.Runs!, s.Spots!).Count > 0)
        {
            _pictureTried = s.Index;
            _pictureChanged = true;
        }

        // The window is read again only when what is there has changed and has then held still for a look, and after each
        // reading that found nothing the wait before the next one doubles, up to eight seconds.
        var wait = TimeSpan.FromSeconds(0.5 * Math.Pow(2, _pictureFruitless));
        // At least one quiet look is required, so the window is read again only after what changed
        // has held still since the previous look.
        if (_pictureChanged && _pictureQuiet >= 1 && _pictureFruitless < 5 && DateTime.UtcNow - _pictureLookedAt >= wait)
        {
            _pictureLooking = true;
            _pictureChanged = false;
            _pictureLookedAt = DateTime.UtcNow;

            // The blocks are registered again, since the session may have more of them by now.
            if (_session.Marks?.Blocks is { } blocks)
            {
                board.Register(blocks);
            }

            board.LookAgainAsync().ContinueWith(_ =>
            {
                // Cleared first, so that a reading whose result is dropped does not keep further
                // readings from starting.
                _pictureLooking = false;
                if (_board != board || _sentence is not { Picture: true } current)
                {
                    return;
                }

                var layout = board.Layout(current.Runs!, current.Spots!);
                _layout = layout;
                Log.Info($"marks, the window read again: {board.LastLook}; the sentence now has {layout.Lines.Count} lines to shade");
                if (layout.Lines.Count == 0)
                {
                    _pictureFruitless++;
                }
                else
                {
                    _pictureFruitless = 0;
                }

                _pictureAgree = layout.Lines.Count > 0 ? 1 : 0; // A fresh reading that found the sentence counts as one look that agreed.
                _pictureStrip = null;
                _pictureQuiet = 0; // What is showing now has to reappear the same twice before it is trusted, as at any other window.
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    void Check()
    {
        if (_sentence is { Picture: true } picture)
        {
            _ticks++;
            // While reading, a picture is looked at on every third tick, about every 200 ms; while
            // paused on every tick, every 250 ms.
            if (_session.State == ReadingState.Paused || _ticks % 3 == 0)
            {
                PictureCheck();
            }

            if (_ticks % 3 == 0 && _pictureShown && _layout is var drawn && drawn != null && !drawn.Lines.Select(line => UncoveredPart(line, drawn.Window)).SequenceEqual(_shown))
            {
                Draw();
            }

            return;
        }

        // A check is skipped while one is pending or the worker is busy, so signature queries
        // never pile up.
        if (_sentence is not { } s || _layout is not { } layout || _checking || _worker.Busy)
        {
            return;
        }

        _checking = true;
        var epoch = _epoch;
        var probes = layout.Probes;
        _worker.Run(_ => MarkQueries.Signature(probes)).ContinueWith(t =>
        {
            // Cleared before the stale checks so that a dropped result does not block later
            // checks.
            _checking = false;
            if (t.IsFaulted || epoch != _epoch)
            {
                return;
            }

            var wasHidden = _tracker.Hidden;
            switch (_tracker.Check(t.Result))
            {
                case MarkTracker.Step.Keep:
                    _ticks++;
                    // Every third tick of an unchanged signature the uncovered parts are worked
                    // out again and drawn only when they differ from what is shown.
                    if (_ticks % 3 == 0 && _layout is { } now && !now.Lines.Select(line => UncoveredPart(line, now.Window)).SequenceEqual(_shown))
                    {
                        // Something may have come in front of the window or gone away from it, so the parts of the lines
                        // that show are drawn again.
                        Draw();
                    }

                    break;
                case MarkTracker.Step.Hide:
                    if (!wasHidden)
                    {
                        _hiddenByMovement++;
                    }

                    Overlay.HideMarks();
                    break;
                case MarkTracker.Step.Refresh:
                    Ask(s);
                    break;
            }
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
    }

    public void Dispose()
    {
        Clear();
        _worker.Dispose();
        Overlay.Close();
    }

    static double Median(List<double> xs)
    {
        // Same median rule as above: the upper middle value for an even count.
        return xs.Count == 0 ? 0 : xs.Order().ElementAt(xs.Count / 2);
    }
}
