namespace Nordaren.Core;

/// <summary>
/// A point on the monitor (physical pixels, origin at the primary monitor's
/// top-left, y down).
/// </summary>
public readonly record struct ScreenPoint(double X, double Y);

/// <summary>
/// A rectangle on the monitor (physical pixels, origin at the primary
/// monitor's top-left, y down).
/// </summary>
public readonly record struct ScreenRect(double X, double Y, double Width, double Height)
{
    public double MinX => X;
    public double MinY => Y;
    public double MaxX => X + Width;
    public double MaxY => Y + Height;
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;

    /// <summary>
    /// Zero or negative sizes, such as the default value or a FromEdges call with edges reversed,
    /// count as empty.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    public static ScreenRect FromEdges(double left, double top, double right, double bottom) =>
        new(left, top, right - left, bottom - top);

    /// <summary>
    /// The edges are inclusive, so a point on the border is contained.
    /// </summary>
    public bool Contains(ScreenPoint p) =>
        p.X >= MinX && p.X <= MaxX && p.Y >= MinY && p.Y <= MaxY;

    /// <summary>
    /// How far <paramref name="p"/> is outside the rectangle on the x axis
    /// (0 when within its horizontal span).
    /// </summary>
    public double HorizontalDistance(ScreenPoint p) =>
        p.X < MinX ? MinX - p.X : p.X > MaxX ? p.X - MaxX : 0;

    /// <summary>
    /// How far <paramref name="p"/> is outside the rectangle on the y axis
    /// (0 when within its vertical span).
    /// </summary>
    public double VerticalDistance(ScreenPoint p) =>
        p.Y < MinY ? MinY - p.Y : p.Y > MaxY ? p.Y - MaxY : 0;

    /// <summary>
    /// The length of the two rectangles' projection overlap on the x axis
    /// (0 when disjoint).
    /// </summary>
    public double HorizontalOverlap(ScreenRect o) =>
        Math.Max(0, Math.Min(MaxX, o.MaxX) - Math.Max(MinX, o.MinX));

    /// <summary>
    /// The length of the two rectangles' projection overlap on the y axis
    /// (0 when disjoint).
    /// </summary>
    public double VerticalOverlap(ScreenRect o) =>
        Math.Max(0, Math.Min(MaxY, o.MaxY) - Math.Max(MinY, o.MinY));

    /// <summary>
    /// Both rectangles at once.
    /// </summary>
    public ScreenRect Union(ScreenRect o) =>
        FromEdges(Math.Min(MinX, o.MinX), Math.Min(MinY, o.MinY),
                  Math.Max(MaxX, o.MaxX), Math.Max(MaxY, o.MaxY));

    /// <summary>
    /// The part both rectangles cover, or an empty rectangle where they
    /// don't overlap at all.
    /// </summary>
    public ScreenRect Intersect(ScreenRect o)
    {
        var left = Math.Max(MinX, o.MinX);
        var top = Math.Max(MinY, o.MinY);
        var right = Math.Min(MaxX, o.MaxX);
        var bottom = Math.Min(MaxY, o.MaxY);

        // The negated comparisons also treat NaN edges as no overlap; default is the zero
        // rectangle, whose IsEmpty is true.
        return !(right > left) || !(bottom > top) ? default : FromEdges(left, top, right, bottom);
    }

    /// <summary>
    /// The area both rectangles cover measured against the area either
    /// covers.
    /// </summary>
    public double IntersectionOverUnion(ScreenRect o)
    {
        var i = Intersect(o);
        if (i.IsEmpty)
        {
            return 0;
        }

        // The union area is both areas less the shared part; two 2×2 squares offset by 1 on x
        // share 1×2, so the result is 2 / (4 + 4 − 2) = 1/3.
        var whole = Width * Height + o.Width * o.Height - i.Width * i.Height;
        // A zero or NaN union gives 0 rather than dividing by it.
        return !(whole > 0) ? 0 : i.Width * i.Height / whole;
    }
}
