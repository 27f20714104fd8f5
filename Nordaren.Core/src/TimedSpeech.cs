using System.Text.Json;

namespace Nordaren.Core;

// A piece of timed speech: either a span of encoded audio, or the units the
// engine read and the second each began.
// Exactly one of the two parts holds data at a time.
public sealed record TimedPiece(byte[]? Sound,
    IReadOnlyList<string>? Characters = null, IReadOnlyList<double>? Starts = null)
{
    public static TimedPiece Of(byte[] sound) => new(Sound: sound);
    public static TimedPiece Times(IReadOnlyList<string> characters, IReadOnlyList<double> starts) =>
        new(null, characters, starts);

    // Whether two pieces carry the same thing: the bytes for audio, or the
    // units and their starts for timing.
    public bool Same(TimedPiece o) => (Sound, o.Sound) switch
    {
        (null, null) => Characters!.SequenceEqual(o.Characters!) && Starts!.SequenceEqual(o.Starts!),
        (var a, var b) when a is not null && b is not null => a.AsSpan().SequenceEqual(b),
        _ => false,
    };
}

// Each frame is a kind byte, 1 for audio and 2 for timing as JSON, then a
// big-endian four-byte length and the body.
public sealed class TimedSpeechException : Exception
{
    public TimedSpeechException() : base("The timed speech couldn't be read.") { }
}
public sealed class TimedSpeechReader
{
    // A frame longer than this, or of an unknown kind, is rejected before its
    // body is waited on.
    public const int LongestPiece = 16 * 1024 * 1024;

    private byte[] _held = new byte[1024];
    private int _count;

    public int LeftOver => _count;

    public List<TimedPiece> Take(ReadOnlySpan<byte> bytes)
    {
        if (_count + bytes.Length > _held.Length)
            Array.Resize(ref _held, Math.Max(_held.Length * 2, _count + bytes.Length));
        bytes.CopyTo(_held.AsSpan(_count));
        _count += bytes.Length;

        var pieces = new List<TimedPiece>();
        int at = 0;
        while (_count - at >= 5)
        {
            byte kind = _held[at];
            // The high byte is shifted into bit 31, so a length of 0x80000000 or more is negative
            // and is rejected below, as is anything over LongestPiece.
            int length = (_held[at + 1] << 24) | (_held[at + 2] << 16) | (_held[at + 3] << 8) | _held[at + 4];
            // A bad header throws at once, even when earlier frames in this call were read. Those
            // pieces are lost, and the buffer keeps them unread.
            if ((kind != 1 && kind != 2) || length < 0 || length > LongestPiece)
                throw new TimedSpeechException();
            if (_count - at < 5 + length) break;
            var body = _held.AsSpan(at + 5, length);
            if (kind == 1)
            {
                // An empty audio frame is consumed but yields no piece.
                if (length > 0)
                    pieces.Add(TimedPiece.Of(body.ToArray()));
            }
            else
                pieces.Add(ReadTimes(body));
            at += 5 + length;
        }
        // What was read is dropped once per delivery; the rest waits for the
        // next one.
        if (at > 0)
        {
            // The unread bytes are moved to the front, so the next header is always at index 0.
            Array.Copy(_held, at, _held, 0, _count - at);
            _count -= at;
        }
        return pieces;
    }

    // A body the JSON reader could not hold as timing data is a defect of the
    // stream, told the same as a body out of bounds.
    private static TimedPiece ReadTimes(ReadOnlySpan<byte> body)
    {
        try
        {
            var reader = new Utf8JsonReader(body);
            using var json = JsonDocument.ParseValue(ref reader);
            var root = json.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("c", out var characters) ||
                !root.TryGetProperty("s", out var starts) ||
                characters.ValueKind != JsonValueKind.Array || starts.ValueKind != JsonValueKind.Array)
                throw new TimedSpeechException();
            var c = characters.EnumerateArray().Select(e =>
                e.ValueKind == JsonValueKind.String ? e.GetString()! : throw new TimedSpeechException()).ToList();
            var s = starts.EnumerateArray().Select(e =>
                e.ValueKind == JsonValueKind.Number ? e.GetDouble() : throw new TimedSpeechException()).ToList();
            // Every unit needs its start: arrays of different lengths are a
            // defect of the stream.
            if (c.Count != s.Count) throw new TimedSpeechException();
            return TimedPiece.Times(c, s);
        }
        catch (JsonException) { throw new TimedSpeechException(); }
    }
}
