namespace Nordaren.Core;

/// <summary>
/// Start and Length index into the owning line's Text, not into this word's own Text.
/// </summary>
public sealed record OcrWord(string Text, ScreenRect Rect, int Start, int Length)
{
    /// <summary>Half-open char range of this word in <see cref="OcrWord.Text"/>-of-line.</summary>
    public int End => Start + Length;
}

/// <summary>Engine text kept VERBATIM; Rect NORMALIZED y-down.</summary>
public sealed record OcrLine(string Text, ScreenRect Rect, double Confidence,
                             IReadOnlyList<OcrWord> Words)
{
    // Back-compat convenience (existing two-arg constructions elsewhere).
    public OcrLine(string text, ScreenRect rect) : this(text, rect, 1.0, Array.Empty<OcrWord>()) { }
}

/// <summary>Region capture result. Bytes are 32bppPArgb, rows top-down, 4 bytes/px.
/// Width/Height are PIXELS of this bitmap. <see cref="Area"/> is the SCREEN rect the
/// pixels cover.</summary>
public sealed record PixelBuffer(int Width, int Height, byte[] Bytes, ScreenRect Area)
{
    /// <summary>Pixel rect for a screen rect, clamped inside the buffer.</summary>
    internal (int x, int y, int right, int bottom) PixelRect(ScreenRect r)
    {
        // Pixels per screen unit on each axis; a 200-pixel-wide buffer over a 100-unit-wide area
        // gives sx = 2.
        double sx = Width / Area.Width, sy = Height / Area.Height;
        // Floor on the start and Ceiling on the end keep any partly covered pixel inside the rect;
        // both ends are then clamped to the buffer.
        var x = Math.Max(0, (int)Math.Floor((r.MinX - Area.MinX) * sx));
        var y = Math.Max(0, (int)Math.Floor((r.MinY - Area.MinY) * sy));
        // If r lies partly or wholly outside Area, right can end up at or below x, which gives an
        // empty span.
        var right = Math.Min(Width, (int)Math.Ceiling((r.MaxX - Area.MinX) * sx));
        var bottom = Math.Min(Height, (int)Math.Ceiling((r.MaxY - Area.MinY) * sy));
        return (x, y, right, bottom);
    }
}
