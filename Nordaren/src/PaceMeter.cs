using Nordaren.Core;

namespace Nordaren;

/// <summary>
/// The words a voice speaks per minute at a pace, measured from a fixed sample with
/// the silence at both ends trimmed, so the numbers are measured rather than guessed.
/// </summary>
internal static class PaceMeter
{
    // Thirty-seven words of ordinary prose.
    private const string Sample =
        "Reading should sound natural and keep a steady pace, so that a long article or a " +
        "chapter of a book can be followed without effort from the first sentence to the last one on the page today";

    public static async Task<int> WordsPerMinuteAsync(string voiceId, PacePreset pace)
    {
        // Samples quieter than 330 at either end count as silence, so only the spoken
        // part is timed.
        using var speech = new WindowsSpeech(voiceId, pace);
        var clip = await speech.SynthesizeAsync(Sample, System.Threading.CancellationToken.None);
        // Reads 16-bit little-endian samples, so this assumes 16-bit PCM; channels are interleaved
        // and counted as samples.
        short Level(int i) => BitConverter.ToInt16(clip.Data, i * 2);
        var pcm = clip.Data;
        int first = 0, last = pcm.Length / 2 - 1;
        while (first < last && Math.Abs((int)Level(first)) < 330) first++;
        while (last > first && Math.Abs((int)Level(last)) < 330) last--;
        // Spoken samples over sample rate times channels gives seconds; the 0.1 floor keeps an
        // all-silent clip from dividing by zero.
        var seconds = Math.Max(0.1, (last - first) / (double)clip.Format.SampleRate / clip.Format.Channels);
        var words = Sample.Split(' ').Length;
        // Thirty-seven words over 12.5 seconds of speech gives 178 words per minute.
        return (int)Math.Round(words / seconds * 60);
    }
}
