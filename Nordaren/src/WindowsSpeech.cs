using System.IO;
using System.Threading.Tasks;
using NAudio.Wave;
using Windows.Media.Core;
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;
using Nordaren.Core;

namespace Nordaren;

/// <summary>Speaks with a OneCore voice at a pace preset.</summary>
internal sealed class WindowsSpeech : IDisposable
{
    private readonly string _voiceId;
    private readonly PacePreset _pace;
    public bool Matches(string voiceId, PacePreset pace) => _voiceId == voiceId && _pace == pace;
    private readonly SpeechSynthesizer _synth = new();

    public WindowsSpeech(string voiceId, PacePreset pace)
    {
        _voiceId = voiceId;
        _pace = pace;
        var voice = WindowsVoices.Find(voiceId);
        // Find can return null after a failed voice load; the synthesizer then keeps its own
        // voice.
        if (voice is not null) _synth.Voice = voice;
        _synth.Options.SpeakingRate = PacePresets.WindowsRate(pace);

        // Faster and Fastest keep the silence after a passage to the minimum.
        if (pace >= PacePreset.Faster)
            _synth.Options.AppendedSilence = SpeechAppendedSilence.Min;
    }

    /// <summary>
    /// Synthesizes the text to a WAV stream and returns its PCM, with the word
    /// boundaries when asked for.
    /// </summary>
    public async Task<PcmClip> SynthesizeAsync(string text, System.Threading.CancellationToken ct, bool words = false)
    {
        // Set on every call because one synthesizer is reused for calls with and without word
        // timing.
        _synth.Options.IncludeWordBoundaryMetadata = words;
        using var stream = await _synth.SynthesizeTextToStreamAsync(text).AsTask(ct);

        // Word boundaries are read from the stream's metadata tracks while it is open.
        List<WordTime>? times = words ? WordTimes(stream, text) : null;

        var size = (uint)stream.Size;
        // The stream is read whole into memory; a stream over 2 GB would not fit this cast.
        var bytes = new byte[(int)size];
        using var reader = new DataReader(stream.GetInputStreamAt(0));
        await reader.LoadAsync(size).AsTask(ct);
        reader.ReadBytes(bytes);

        using var wav = new WaveFileReader(new MemoryStream(bytes));
        var pcm = new byte[wav.Length];
        int read = 0;
        while (read < pcm.Length)
        {
            int n = wav.Read(pcm, read, pcm.Length - read);
            if (n <= 0) break;
            read += n;
        }
        // `Length` is the length the header claims; trimming keeps the duration honest.
        if (read < pcm.Length) Array.Resize(ref pcm, read);
        return new PcmClip(wav.WaveFormat, pcm, times);
    }

    internal static List<WordTime> WordTimes(SpeechSynthesisStream stream, string text)
    {
        var times = new List<WordTime>();
        try
        {
            foreach (TimedMetadataTrack track in stream.TimedMetadataTracks)
            {
                if (track.Id != "SpeechWord") continue;
                foreach (IMediaCue cue in track.Cues)
                {
                    // Only speech cues carry positions in the input.
                    if (cue is not SpeechCue sp) continue;
                    if (sp.StartPositionInInput is not int start || sp.EndPositionInInput is not int end) continue;

                    // Faulting bounds are dropped rather than clamped into
                    // something misleading.
                    if (start < 0 || end < start || end >= text.Length) continue;
                    times.Add(new WordTime(sp.StartTime.TotalSeconds, new Range16(start, end - start + 1)));
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("word times", ex);
            // A failure anywhere gives no timings at all rather than a partial list.
            return new List<WordTime>();
        }
        // Cues may come in any order across tracks; At and the word lookups expect them by start
        // time.
        times.Sort((a, b) => a.Seconds.CompareTo(b.Seconds));
        return times;
    }

    public void Dispose()
    {
        _synth.Dispose();
    }
}
