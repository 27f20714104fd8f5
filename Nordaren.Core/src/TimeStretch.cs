using System;
using System.Collections.Generic;
using System.Linq;

namespace Nordaren.Core;

/// <summary>
/// Speeds up 16-bit mono little-endian PCM without changing its pitch, piece by piece as it arrives.
/// Frames of about 30 milliseconds overlap by half; each new one starts, within about 8 milliseconds of
/// where the rate puts it, where it best matches the previous frame's tail, and fades in over it.
/// This is the same method as <see cref="TimeStretch.Faster"/>.
/// </summary>
public sealed class TimeStretcher
{
    private readonly double _rate;
    private readonly int _frame, _overlap, _hop, _search;
    private readonly float[] _window;
    private readonly bool _passThrough;

    // The input so far and the output so far, with the position reached in each and how much of the
    // output has already been handed out.
    private short[] _input = new short[4096];
    private int _inputLength;
    private float[] _output = new float[4096];
    private int _outPos, _emitted;
    private int _prevEnd = -1;
    private double _inPos;

    // An odd byte carried over to the next Push.
    private int _odd = -1;

    public TimeStretcher(int sampleRate, double rate)
    {
        _rate = rate;
        // Rates within 1% of 1 skip stretching entirely.
        _passThrough = rate > 0.99 && rate < 1.01;

        // At 48000 Hz this is 1440 samples, overlap 720, search 384.
        _frame = Math.Max(64, sampleRate * 30 / 1000);
        _overlap = _frame / 2;
        _hop = _frame - _overlap;
        _search = Math.Max(16, sampleRate * 8 / 1000);
        _window = new float[_overlap];
        for (var i = 0; i < _overlap; i++)
            _window[i] = (float)i / _overlap;               // fade-in of the new frame over the overlap
    }

    /// <summary>
    /// The next piece of the stream. Returns what can be output so far, which may be empty; rates close
    /// to 1 pass through unchanged.
    /// </summary>
    public byte[] Push(ReadOnlySpan<byte> pcm)
    {
        if (_passThrough) return Whole(pcm);
        Append(pcm);
        return Run(final: false);
    }

    /// <summary>The rest, after the last piece.</summary>
    public byte[] Finish()
    {
        // A trailing odd byte is dropped at the end.
        _odd = -1;
        return _passThrough ? Array.Empty<byte>() : Run(final: true);
    }

    // Whole samples only: any odd byte the piece before left behind goes in front, and a new trailing
    // odd byte is held back for the next piece.
    private byte[] Whole(ReadOnlySpan<byte> pcm)
    {
        var whole = new List<byte>(pcm.Length + 1);
        if (_odd >= 0) whole.Add((byte)_odd);
        whole.AddRange(pcm.ToArray());
        _odd = whole.Count % 2 == 1 ? whole[^1] : -1;
        if (_odd >= 0) whole.RemoveAt(whole.Count - 1);
        return whole.ToArray();
    }

    private void Append(ReadOnlySpan<byte> pcm)
    {
        var bytes = Whole(pcm);
        var samples = bytes.Length / 2;
        if (_inputLength + samples > _input.Length)
            Array.Resize(ref _input, Math.Max(_input.Length * 2, _inputLength + samples));
        Buffer.BlockCopy(bytes, 0, _input, _inputLength * 2, samples * 2);
        _inputLength += samples;
    }

    // Writes every frame the input so far allows and returns the output not yet handed out. `final`
    // also takes the last frames and the tail, up to the length the whole input should come out at.
    private byte[] Run(bool final)
    {
        // Expected output length plus one frame of slack; at rate 2 and 48000 samples with a
        // 1440-sample frame, 25440.
        var need = (int)(_inputLength / _rate) + _frame;
        while (true)
        {
            var inPos = (int)_inPos;
            // While streaming, stop a search window and a frame short of the input so a later Push
            // can still move the match; only Finish uses the input right up to its end.
            if (final ? inPos + _frame >= _inputLength
                      : inPos + _search + _frame + 1 >= _inputLength || _prevEnd + _overlap >= _inputLength)
                break;
            var start = inPos;
            if (_prevEnd >= 0)
            {
                var best = double.MinValue;
                for (var look = -_search; look <= _search; look++)           // only a position that
                {                                                              // still exists to try has
                    var candidate = inPos + look;                               // a score it could beat
                    // Skips any offset whose frame or whose comparison tail would read past the
                    // input gathered so far.
                    if (candidate < 0 || candidate + _frame >= _inputLength || _prevEnd + _overlap >= _inputLength) continue;
                    double score = 0;
                    // Every second sample halves the cost of the match score.
                    for (var i = 0; i < _overlap; i += 2)
                        score += (double)_input[candidate + i] * _input[_prevEnd + i];
                    if (score > best) { best = score; start = candidate; }
                }
            }
            // At the end, stop once the output has reached the length the input should come out at.
            if (final && _outPos + _frame >= need) break;
            if (_outPos + _frame > _output.Length)
                Array.Resize(ref _output, Math.Max(_output.Length * 2, _outPos + _frame));
            for (var i = 0; i < _overlap; i++)
            {
                var fresh = _input[start + i];
                // The first frame is copied as is; later ones fade from the previous frame's tail
                // into the new frame.
                _output[_outPos + i] = _prevEnd < 0 ? fresh : _output[_outPos + i] * (1 - _window[i]) + fresh * _window[i];
            }
            for (var i = _overlap; i < _frame; i++) _output[_outPos + i] = _input[start + i];
            // The next match is scored against where this frame's overlap region ends in the
            // input.
            _prevEnd = start + _hop;
            _outPos += _hop;
            // Input advances by the hop times the rate, output by the hop, which is what shortens
            // the audio.
            _inPos += _hop * _rate;
        }
        // Streaming hands out only up to the current frame start, since the next frame still
        // blends into what follows.
        var available = final ? Math.Min(need, _outPos + _overlap) : _outPos;
        if (final && _prevEnd < 0)
        {
            // Less than one frame's worth can't be stretched: it goes out as it came, since it is
            // all there is.
            _output = Array.ConvertAll(_input[.._inputLength], s => (float)s);
            available = _inputLength;
        }
        var count = Math.Max(0, available - _emitted);
        var result = new byte[count * 2];
        for (var i = 0; i < count; i++)
        {
            // Reads past the written output give silence; values are rounded and clamped to 16
            // bits.
            var bits = (short)Math.Clamp(Math.Round(_emitted + i < _output.Length ? _output[_emitted + i] : 0f), short.MinValue, short.MaxValue);
            result[2 * i] = (byte)bits;
            result[2 * i + 1] = (byte)(bits >> 8);
        }
        _emitted += count;
        return result;
    }
}

public static class TimeStretch
{
    /// <summary>
    /// Speeds up 16-bit mono little-endian PCM by <paramref name="rate"/> without changing its pitch.
    /// Rates close to 1 and inputs shorter than one frame come back as they are. Each frame starts
    /// where it best matches the tail of the one before and fades in over it
    /// (<see cref="TimeStretcher"/> does the same piece by piece).
    /// </summary>
    public static byte[] Faster(byte[] pcm, int sampleRate, double rate)
    {
        // Fewer than two whole samples cannot fill a frame.
        if (rate > 0.99 && rate < 1.01 || pcm.Length < 4) return pcm;
        var input = new short[pcm.Length / 2];
        System.Buffer.BlockCopy(pcm, 0, input, 0, input.Length * 2);
        // Frames of about 30 ms overlapping by half, each searched for within about 8 ms of where the
        // rate puts it.
        int frame = Math.Max(64, sampleRate * 30 / 1000), overlap = frame / 2, hop = frame - overlap;
        var search = Math.Max(16, sampleRate * 8 / 1000);
        var window = new float[overlap];
        for (var i = 0; i < overlap; i++)
            window[i] = (float)i / overlap;                      // fade-in of the new frame over the overlap
        // Sized for the expected length plus a frame; the loop stops before writing past it.
        var output = new float[(int)(input.Length / rate) + frame];
        int outPos = 0;
        double inPos = 0;
        var prevEnd = -1;
        while ((int)inPos + frame < input.Length)
        {
            var start = (int)inPos;
            if (prevEnd >= 0)
            {
                var best = double.MinValue;
                for (var look = -search; look <= search; look++)                     // only a position that
                {                                                                        // still exists to try has
                    var candidate = (int)inPos + look;                                    // a score it could beat
                    if (candidate < 0 || candidate + frame >= input.Length || prevEnd + overlap >= input.Length) continue;
                    double score = 0;
                    for (var i = 0; i < overlap; i += 2)
                        score += (double)input[candidate + i] * input[prevEnd + i];
                    if (score > best) { best = score; start = candidate; }
                }
            }
            // Keeps the frame inside the fixed output buffer.
            if (outPos + frame >= output.Length) break;
            for (var i = 0; i < overlap; i++)
            {
                var fresh = input[start + i];
                output[outPos + i] = prevEnd < 0 ? fresh : output[outPos + i] * (1 - window[i]) + fresh * window[i];
            }
            for (var i = overlap; i < frame; i++) output[outPos + i] = input[start + i];
            prevEnd = start + hop;
            outPos += hop;
            inPos += hop * rate;
        }
        // Less than one frame can't be stretched, so it comes back as it is.
        if (prevEnd < 0) return pcm;
        // The last frame's overlap goes out too.
        var outLength = Math.Min(output.Length, outPos + overlap);
        var result = new byte[outLength * 2];
        for (var i = 0; i < outLength; i++)
        {
            // Rounded and clamped so overlapped sums out of range saturate instead of wrapping.
            var bits = (short)Math.Clamp(Math.Round(output[i]), short.MinValue, short.MaxValue);
            result[2 * i] = (byte)bits; result[2 * i + 1] = (byte)(bits >> 8);
        }
        return result;
    }
}
