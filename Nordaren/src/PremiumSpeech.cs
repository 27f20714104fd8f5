using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Nordaren.Core;

namespace Nordaren;

/// <summary>
/// Premium neural speech, read from our service and played through the same speaker the instant
/// the first audio lands.
///
/// A long chunk is broken into pieces at word boundaries and fetched one after the other, so the
/// first words play while the rest are still on their way.
///
/// The pace is split between the speed the model is asked for and a stretch applied while playing.
/// When asked for, word times come packed in with the sound, and the words are marked as they are
/// spoken.
/// </summary>
internal static class PremiumSpeech
{
    /// <summary>The model's own format; its audio needs no codec, NAudio plays it as it is.</summary>
    public static readonly WaveFormat Format = new(24_000, 16, 1);

    /// <summary>
    /// The server's limit on one request; longer chunks are split by Pieces, which falls back to a
    /// hard cut only when no space leaves at least 600 characters.
    /// </summary>
    const int MaxChars = 1200;

    /// <summary>
    /// Volatile because it is written on the streaming task and may be read from another thread.
    /// </summary>
    public static volatile string LastServerTiming = "none";   // the Server-Timing header of the last answer

    /// <summary>Reads the text, handing back PCM as it arrives and the words in it as they are spoken.</summary>
    public static async Task StreamAsync(PremiumRoute route, PacePreset pace, string text,
        Action<byte[], IReadOnlyList<WordTime>> onAudio, CancellationToken ct, bool times = false,
        bool firstOfReading = false)
    {
        // Bytes of raw PCM received across all pieces so far, before stretching; word start times
        // are offset by this.
        long rawBefore = 0;
        // The first block goes out at 2400 bytes, half the usual size, so the opening sound starts
        // sooner.
        bool first = true;
        int timedAnswers = 0;   // answers that came with word times
        List<WordTime> words = new();

        // Part of the pace is asked of the model and the rest is done by the stretcher, with both
        // parts kept inside the 0.7 to 1.2 range passed here.
        var (provider, playback) = PacePresets.SplitSpeed(pace, 0.7, 1.2);
        var stretch = new TimeStretcher(Format.SampleRate, playback);
        var buffer = new byte[8192];
        var pending = new MemoryStream();

        foreach (var (piece, at) in Pieces(text))
        {
            var request = Net.Request(HttpMethod.Post, "/api/tts", route.Token);
            LicenseManager.SendAlso(request, route.Also ?? System.Array.Empty<string>());
            // The answer packs the words in with the sound, so what we buffer is one unit;
            // the bodies without words are what a pre-framing server still sends.
            bool opening = firstOfReading && at == 0;
            request.Content = times
                ? opening
                    ? JsonContent.Create(new { text = piece, voiceId = route.VoiceId, speed = Math.Round(provider, 3), packed = true, first = true })
                    : JsonContent.Create(new { text = piece, voiceId = route.VoiceId, speed = Math.Round(provider, 3), packed = true })
                : opening
                    ? JsonContent.Create(new { text = piece, voiceId = route.VoiceId, speed = Math.Round(provider, 3), first = true })
                    : JsonContent.Create(new { text = piece, voiceId = route.VoiceId, speed = Math.Round(provider, 3) });

            // What "first audio" costs, and whose speed answered it, logged once per piece.
            var asked = Stopwatch.StartNew();
            using var reply = await Net.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            LastServerTiming = reply.Headers.TryGetValues("Server-Timing", out var stamps) ? string.Join(", ", stamps) : "none";
            bool logged = false;
            if (!reply.IsSuccessStatusCode)
            {
                var body = await reply.Content.ReadAsStringAsync(ct);
                // A spent free trial is told apart, so this reads as a pause rather than a broken app.
                bool trial = reply.StatusCode == System.Net.HttpStatusCode.PaymentRequired || body.Contains("\"trialOver\":true");
                throw new PremiumException(Net.ErrorIn(body) ?? $"Premium voices aren't available right now (HTTP {(int)reply.StatusCode}).", trial);
            }
            if (reply.Headers.TryGetValues("X-Free-Chars-Left", out var left) && int.TryParse(left.FirstOrDefault(), out int n))
                route.FreeLeft?.Invoke(n);
            // Word times come only when asked for and only from a server that packs them.
            bool timed = times && reply.Content.Headers.ContentType?.MediaType == "application/x-nordaren-speech";
            var reader = timed ? new TimedSpeechReader() : null;
            var line = timed ? new WordTimeline(piece) : null;   // this piece's words, composed from the pieces of them that arrive
            if (timed) timedAnswers++;

            // Taken before this piece's audio arrives; at 24 kHz 16-bit mono, 48,000 bytes before
            // is one second.
            long before = rawBefore;   // what the earlier pieces had already said, so word offsets stay per chunk

            void deliver(byte[] pcm)
            {
                if (!logged)
                {
                    logged = true;
                    Log.Info($"premium: first audio after {asked.ElapsedMilliseconds} ms ({piece.Length} chars, word times {timed}, HTTP/{reply.Version}, server {LastServerTiming})");
                }
                pending.Write(pcm);
                rawBefore += pcm.Length;
                // 2400 bytes is 50 ms of audio at 48,000 bytes a second, and 4800 is 100 ms.
                if (pending.Length < (first ? 2400 : 4800)) return;

                // The stretcher may hold sound back and give an empty array, which Emit drops.
                byte[] stretched = stretch.Push(pending.ToArray());
                if (first && firstOfReading) Log.Info($"premium: first delivery {pending.Length} bytes, {stretched.Length} to play");
                first = false;
                Emit(stretched);
                pending.SetLength(0);
            }
            if (reader != null)
            {
                // A reply cut off before its last word comes out here.
                await using var stream = await reply.Content.ReadAsStreamAsync(ct);
                int read;
                while ((read = await stream.ReadAsync(buffer, ct)) > 0)
                {
                    List<TimedPiece> done;
                    try { done = reader.Take(buffer.AsSpan(0, read)); }
                    catch (TimedSpeechException) { throw new IOException("The premium voice's answer couldn't be read."); }
                    foreach (var chunk in done)
                    {
                        if (chunk.Sound != null) { deliver(chunk.Sound); continue; }
                        // This piece's words are listed afresh each time more of them are known.
                        line.Add(chunk.Characters, chunk.Starts);
                        // Words from this piece onward are dropped and rebuilt, since each new
                        // batch of times replaces the earlier list for the piece.
                        words.RemoveAll(w => w.Spoken.Location >= at);
                        // Stream time is in model seconds; dividing by the playback factor maps it
                        // onto what the listener hears.
                        double secondsBefore = (double)before / Format.AverageBytesPerSecond;
                        foreach (var (start, place) in line.Known())
                            words.Add(new WordTime((secondsBefore + start) / playback, new Range16(at + place.Location, place.Length)));
                    }
                }
                // Leftover bytes mean the last frame never completed, so the reply ended early.
                if (reader.LeftOver > 0) throw new IOException("The premium voice's answer was cut off.");
            }
            else
            {
                await using var stream = await reply.Content.ReadAsStreamAsync(ct);
                int read;
                while ((read = await stream.ReadAsync(buffer, ct)) > 0) deliver(buffer[..read]);
            }
        }

        // Whatever the last piece left short of a block, and what the stretcher was still holding.
        if (pending.Length > 0)
            Emit(stretch.Push(pending.ToArray()));
        // Flushes what the stretcher still holds even when nothing was pending, or the tail would
        // be lost.
        Emit(stretch.Finish());

        void Emit(byte[] pcm)
        {
            // The stretcher answers with an empty block while it is still holding sound for the next one;
            // that is not passed on.
            if (pcm.Length == 0) return;
            // Null rather than an empty list when no answer carried word times, so callers can
            // tell untimed speech apart.
            onAudio(pcm, timedAnswers > 0 ? words.ToArray() : null);
        }
    }

    /// <summary>Breaks a chunk at word boundaries into pieces the server will take.
    /// Where no space leaves a piece of at least 600 characters, the piece is cut at the limit.</summary>
    static IEnumerable<(string Text, int Start)> Pieces(string text)
    {
        int at = 0;
        while (text.Length - at > MaxChars)
        {
            // Searches backward for a space within the next MaxChars characters.
            int cut = text.LastIndexOf(' ', at + MaxChars, MaxChars);
            // A cut that leaves fewer than 600 characters, or no space at all (-1), falls back to
            // a hard cut at the limit.
            if (cut - at < 600) cut = at + MaxChars;
            yield return (text[at..cut], at);
            at = cut;
            while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
        }
        // The remainder of 1200 characters or fewer is the last piece; nothing is yielded when
        // only whitespace was skipped to the end.
        if (text.Length > at) yield return (text[at..], at);
    }

    /// <summary>Sends a request to the service in the background and discards the answer,
    /// so the connection is warm before the first reading.</summary>
    public static void WarmUp()
    {
        _ = Task.Run(async () =>
        {
            // Only network and timeout failures are swallowed; the answer is disposed unread.
            try { (await Net.Http.SendAsync(Net.Request(HttpMethod.Get, "/api/tts", null))).Dispose(); }
            catch (HttpRequestException) { } catch (TaskCanceledException) { }
        });
    }

    /// <summary>Converts a clip to the target's rate and channels as 16-bit PCM, so every voice
    /// plays through the app's one output.</summary>
    public static PcmClip Convert(PcmClip clip, WaveFormat target)
    {
        // Already matching clips are returned as they are, with no copy.
        if (clip.Format.SampleRate == target.SampleRate
            && clip.Format.Channels == target.Channels
            && clip.Format.BitsPerSample == target.BitsPerSample)
            return clip;

        var source = new RawSourceWaveStream(new MemoryStream(clip.Data), clip.Format).ToSampleProvider();
        // Only 1-to-2 and 2-to-1 channel changes are handled; other counts pass through unchanged.
        if (source.WaveFormat.Channels == 2 && target.Channels == 1)
            source = new StereoToMonoSampleProvider(source);
        else if (source.WaveFormat.Channels == 1 && target.Channels == 2)
            source = new MonoToStereoSampleProvider(source);
        if (source.WaveFormat.SampleRate != target.SampleRate)
            source = new WdlResamplingSampleProvider(source, target.SampleRate);
        // Output is always 16-bit, whatever BitsPerSample the target states.
        var converted = new SampleToWaveProvider16(source);

        using var ms = new MemoryStream();
        var buffer = new byte[16384];
        int read;
        while ((read = converted.Read(buffer, 0, buffer.Length)) > 0)
            ms.Write(buffer, 0, read);
        return new PcmClip(target, ms.ToArray(), clip.Words);
    }
}
