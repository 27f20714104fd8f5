/*
 * Checks pace presets, the time stretcher that speeds up 16-bit PCM, and TimedSpeechReader. The
 * reader parses a byte stream of frames, each a kind byte, a four-byte big-endian body length,
 * then the body. Kind 1 carries audio and kind 2 carries JSON timings, with "c" holding the units
 * and "s" their start seconds.
 */
using System.Text;
using Nordaren.Core;

namespace Nordaren.Tests;

public class SpeechTests
{
    [Fact]
    public void PaceSpeeds()
    {
        Assert.Equal(PacePresets.All.OrderBy(p => p.SpeedMultiplier()), PacePresets.All);
        Assert.Equal((0.7, 2.5, "Super Fast"), (PacePreset.Slow.WindowsRate(), PacePreset.Fastest.WindowsRate(), PacePreset.Maximum.Label()));
    }

    [Theory]
    [InlineData(PacePreset.Rapid, 1.2, 1.75)]
    [InlineData(PacePreset.Slow, 0.85, 1)]
    public void SplitSpeed(PacePreset pace, double margin, double residual)
    {
        var (m, r) = pace.SplitSpeed();
        // Rounded to six places so floating-point error can't fail the exact comparison.
        Assert.Equal((margin, residual), (Math.Round(m, 6), Math.Round(r, 6)));
    }

    /// <summary>
    /// Parse ignores case, and an unknown name, or even a number, falls back to Normal.
    /// </summary>
    [Theory]
    [InlineData("veryfast", PacePreset.VeryFast)]
    [InlineData("Turbo", PacePreset.Normal)]
    [InlineData("99", PacePreset.Normal)]
    public void ParsePace(string? stored, PacePreset pace)
        => Assert.Equal(pace, PacePresets.Parse(stored));

    // Half a second of a 220 Hz tone at 24 kHz.
    private static byte[] Tone(int samples = 12000)
    {
        var pcm = new byte[samples * 2];
        for (int i = 0; i < samples; i++)
            BitConverter.TryWriteBytes(pcm.AsSpan(2 * i), (short)(8000 * Math.Sin(2 * Math.PI * 220 * i / 24000)));
        return pcm;
    }

    [Fact]
    public void FasterStreamsTheSame()
    {
        var pcm = Tone();
        var faster = TimeStretch.Faster(pcm, 24000, 2);
        // Factor 2 turns 12,000 samples into about 6,000.
        Assert.InRange(faster.Length / 2, 5600, 6400);
        var stretcher = new TimeStretcher(24000, 2);
        var streamed = new List<byte>();
        // The 1,001-byte chunks are odd in length, so most cut a sample in half. The stretcher
        // must carry the odd byte and still match the one-shot result byte for byte.
        for (int at = 0; at < pcm.Length; at += 1001)
            streamed.AddRange(stretcher.Push(pcm.AsSpan(at, Math.Min(1001, pcm.Length - at))));
        streamed.AddRange(stretcher.Finish());
        Assert.Equal(faster, streamed);
    }

    [Fact]
    public void NearNormalPassesThrough()
    {
        var pcm = Tone(10);
        // At 1.005 the input array is handed back as is. Pushing 7 bytes returns only the 3 whole
        // samples, holding the odd byte for the next push.
        Assert.Same(pcm, TimeStretch.Faster(pcm, 24000, 1.005));
        var stretcher = new TimeStretcher(24000, 1.005);
        Assert.Equal(pcm[..6], stretcher.Push(pcm.AsSpan(0, 7)));
        Assert.Equal(pcm[6..], stretcher.Push(pcm.AsSpan(7)));
        Assert.Empty(stretcher.Finish());
    }

    private static byte[] Frame(byte kind, byte[] body) => [kind, .. BitConverter.GetBytes(body.Length).Reverse(), .. body];

    [Fact]
    public void TimedFrames()
    {
        var stream = Frame(1, [1, 2, 3]).Concat(Frame(1, [])).Concat(Frame(2, Encoding.UTF8.GetBytes("{\"c\":[\"H\",\"i\"],\"s\":[0,0.25]}"))).ToArray();
        var reader = new TimedSpeechReader();
        // The first 10 bytes are the whole 8-byte first frame and 2 bytes of the next. The empty
        // audio frame yields no piece, so three frames give two pieces.
        var pieces = reader.Take(stream.AsSpan(0, 10)).Concat(reader.Take(stream.AsSpan(10))).ToList();
        Assert.Equal(2, pieces.Count);
        Assert.True(pieces[0].Same(TimedPiece.Of([1, 2, 3])));
        Assert.True(pieces[1].Same(TimedPiece.Times(["H", "i"], [0, 0.25])));
        Assert.Equal(0, reader.LeftOver);
    }

    [Fact]
    public void TruncatedFrameWaits()
    {
        var reader = new TimedSpeechReader();
        // The frame is 3,005 bytes. The first 2,000 are held until 1,005 more complete it.
        Assert.Empty(reader.Take(Frame(1, new byte[3000])[..2000]));
        Assert.Equal(2000, reader.LeftOver);
        Assert.Single(reader.Take(new byte[1005]));
        Assert.Equal(0, reader.LeftOver);
    }

    // A frame as hex, or a timing frame's JSON.
    [Theory]
    [InlineData("03 00000000")]          // unknown kind
    [InlineData("01 80000000")]          // negative length
    [InlineData("01 01000001")]          // longer than LongestPiece
    [InlineData("[]")]
    [InlineData("{\"c\":[]}")]
    [InlineData("{{")]
    [InlineData("{\"c\":[\"a\"],\"s\":[0,1]}")]  // a start without its unit
    [InlineData("{\"c\":[1],\"s\":[0]}")]
    [InlineData("{\"c\":[\"a\"],\"s\":[\"0\"]}")]
    public void BadFrames(string frame)
        => Assert.Throws<TimedSpeechException>(() => new TimedSpeechReader().Take(
            frame[0] == '0' ? Convert.FromHexString(frame.Replace(" ", "")) : Frame(2, Encoding.UTF8.GetBytes(frame))));
}
