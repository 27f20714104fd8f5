namespace Nordaren.Core;

/// <summary>A line of a picture: its text, its box, the words read for it, and the
/// ink of its stripe once it has one.</summary>
public sealed class PictureLine
{
    /// <summary>The line's text.</summary>
    public string Text { get; }

    /// <summary>The line's box.</summary>
    public ScreenRect Rect { get; }

    /// <summary>The words of the line, each with its range into <see cref="Text"/> and its box,
    /// in reading order.</summary>
    public IReadOnlyList<OcrWord> Words { get; }

    /// <summary>The dark ink copied from this exact stripe, or null when that could not be trusted.</summary>
    public InkPrint Print { get; set; }

    // Words that do not describe this text are dropped as a whole rather than thrown on.
    public PictureLine(string text, ScreenRect rect, IReadOnlyList<OcrWord> words)
    {
        Text = text;
        Rect = rect;
        // Every word's range and text must agree with the line text, or the whole word list is
        // replaced by an empty one. The range check runs before Substring, so an out-of-range word
        // drops the list instead of throwing.
        Words = words.All(w => w.Start >= 0 && w.Length >= 0 && w.End <= text.Length
                               && string.Equals(text.Substring(w.Start, w.Length), w.Text, StringComparison.Ordinal))
                   ? words : [];
    }

    /// <summary>The union of the boxes of the words that overlap <paramref name="range"/>, or null
    /// when none does.</summary>
    public static ScreenRect? Box(Range16 range, IReadOnlyList<OcrWord> words)
    {
        ScreenRect? box = null;
        foreach (var w in words)
        {
            // s and e bound the overlap of the word with the range. A word that only touches the
            // range at an edge gives e == s and is not counted.
            int s = Math.Max(w.Start, range.Location), e = Math.Min(w.End, range.End);
            if (e > s) box = box is { } b ? b.Union(w.Rect) : w.Rect;
        }
        return box;
    }
}


/// <summary>The dark ink of a stripe of a picture, kept coarse: <see cref="Across"/> is the
/// average luma along each column, <see cref="Down"/> along each row. Used to tell whether two
/// stripes show the same drawing.</summary>
public sealed class InkPrint : IEquatable<InkPrint>
{
    private const int Width = 48, Height = 12;

    /// <summary>The average luma along each column.</summary>
    public IReadOnlyList<byte> Across { get; }

    /// <summary>The average luma along each row.</summary>
    public IReadOnlyList<byte> Down { get; }

    public InkPrint(IReadOnlyList<byte> across, IReadOnlyList<byte> down)
    {
        Across = across;
        Down = down;
    }

    /// <summary>Crop <paramref name="rect"/> (in the given image's own point space, padded by a
    /// quarter of its height above and below) to at most 48 columns by 12 rows of average luma;
    /// null when it falls off the image or is too small to distinguish.</summary>
    public static InkPrint? Make(PixelBuffer image, ScreenRect rect)
    {
        if (image.Area.Width <= 0 || image.Area.Height <= 0) return null;
        // These scale factors convert screen points into pixel columns and rows. For example, a
        // 2000-pixel-wide image over a 1000-point-wide area gives sx = 2.
        double sx = (double)image.Width / image.Area.Width,  // columns per screen point
               sy = (double)image.Height / image.Area.Height;
        // The pad widens the crop above and below the line's box. A 20-point-high line gets 5
        // points on each side.
        double pad = Round(rect.Height * 0.25);
        int xa = (int)Round((rect.MinX - image.Area.MinX) * sx), xb = (int)Round((rect.MaxX - image.Area.MinX) * sx),
            ya = (int)Round((rect.MinY - pad - image.Area.MinY) * sy), yb = (int)Round((rect.MaxY + pad - image.Area.MinY) * sy);
        // The crop must lie inside the image and be at least 16 by 8 pixels. A smaller crop would
        // give under 4 columns or 4 rows in the print.
        if (xa < 0 || ya < 0 || xb > image.Width || yb > image.Height || xb - xa < 16 || yb - ya < 8) return null;
        int w = xb - xa, h = yb - ya;
        // Each column bucket needs at least 4 pixels and each row bucket at least 2. A 100 by 30
        // crop gives min(48, 25) = 25 columns and min(12, 15) = 12 rows.
        int across = Math.Min(Width, w / 4), down = Math.Min(Height, h / 2);
        var columns = new long[across];
        var rows = new long[down];
        var columnCount = new long[across];
        var rowCount = new long[down];
        var pixels = image.Bytes;
        for (int y = 0; y < h; y++)
        {
            int row = (ya + y) * image.Width, band = y * down / h;
            long rowSum = 0;
            for (int x = 0; x < w; x++)
            {
                // This assumes 4 bytes per pixel, in rows image.Width pixels wide, with no row
                // padding.
                int i = (row + xa + x) * 4;
                // This is integer luma with weights that sum to 256, so the result stays between 0
                // and 255. The first byte of each pixel gets the weight of 77.
                int luma = (77 * pixels[i] + 150 * pixels[i + 1] + 29 * pixels[i + 2]) >> 8;
                // The integer scaling spreads the w pixel columns evenly over the buckets, and
                // bucket always stays below across.
                int bucket = x * across / w;
                columns[bucket] += luma; columnCount[bucket]++;
                rowSum += luma;
            }
            // Each row band sums every pixel in the row, so it is divided by w pixels for each row
            // it holds.
            rows[band] += rowSum; rowCount[band] += w;
        }
        return new InkPrint(Enumerable.Range(0, across).Select(i => ClampByte(columns[i] / Math.Max(1L, columnCount[i]))).ToArray(),
                            Enumerable.Range(0, down).Select(i => ClampByte(rows[i] / Math.Max(1L, rowCount[i]))).ToArray());
    }

    /// <summary>The larger of the two per-part distances from <see cref="Distances"/>, or null
    /// when they cannot be judged.</summary>
    public double? Distance(InkPrint other) => Distances(other) is var (across, down) ? Math.Max(across, down) : null;

    /// <summary>Mean absolute luma difference per part, relative to that part's own range in this
    /// print; null when the shapes differ, are empty, or either part of this print has under
    /// 6 luma of contrast.</summary>
    public (double Across, double Down)? Distances(InkPrint other)
    {
        double? Part(IReadOnlyList<byte> mine, IReadOnlyList<byte> theirs)
        {
            // span is the contrast of this print alone. The distance is not symmetric: swapping
            // the two prints can change the result, or turn it into null.
            double span = mine.Max() - (double)mine.Min();
            // This is the mean absolute difference divided by span. With span 100 and a mean
            // difference of 9, the result is 0.09, the limit that Matches accepts.
            return span < 6 ? null : mine.Zip(theirs).Sum(p => Math.Abs((double)p.First - p.Second)) / mine.Count / span;
        }
        // A shape mismatch is checked first, because Zip would otherwise quietly compare only the
        // shorter length.
        return Across.Count != other.Across.Count || Down.Count != other.Down.Count
            || Across.Count == 0 || Down.Count == 0 || Part(Across, other.Across) is not { } a
            || Part(Down, other.Down) is not { } d ? null : (a, d);
    }

    /// <summary>Same shape, and every cell within 2 luma.</summary>
    public bool NearlyEqual(InkPrint other) => Across.Count == other.Across.Count && Down.Count == other.Down.Count
        && Across.Zip(other.Across).All(p => Math.Abs(p.First - p.Second) <= 2)
        && Down.Zip(other.Down).All(p => Math.Abs(p.First - p.Second) <= 2);

    /// <summary>Whether the two prints are the same ink: a <see cref="Distance"/> of at most 0.09.</summary>
    public bool Matches(InkPrint other) => Distance(other) is { } d && d <= 0.09;

    public static double Round(double v) => Math.Round(v, MidpointRounding.AwayFromZero);

    internal static byte ClampByte(long v) => (byte)Math.Clamp(v, 0, 255);

    /// <summary>Never matches anything but another print's <i>exact</i> value.</summary>
    public bool Equals(InkPrint? other) => other is not null && Across.SequenceEqual(other.Across) && Down.SequenceEqual(other.Down);

    /// <inheritdoc cref="Equals(InkPrint)"/>
    public override bool Equals(object? obj) => Equals(obj as InkPrint);
    /// <inheritdoc cref="Equals(InkPrint)"/>
    public override int GetHashCode() => HashCode.Combine(Across.Count, Down.Count, Across.Count > 0 ? Across[0] : 0);
}
