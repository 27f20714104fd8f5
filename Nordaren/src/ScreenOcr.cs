/*
 * Captures screen areas into RGBA pixel buffers and reads text from them with one lazily created
 * Windows recognizer. RecognizeAsync captures first, then hands a BGRA copy to the recognizer and
 * shifts word rectangles by the buffer's area origin into screen coordinates. ReadPartAsync
 * re-reads one part of an existing buffer after enlarging and graying it. Stamp adds ink prints
 * taken from the same buffer.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Drawing = System.Drawing;
using System.Drawing.Imaging;
using Nordaren.Core;
using OcrLine = Nordaren.Core.OcrLine;
using OcrWord = Nordaren.Core.OcrWord;

namespace Nordaren;

/// <summary>Screened apps are read from screen captures by the recognizer built into Windows (Windows.Media.Ocr).</summary>
internal static class ScreenOcr
{
    /// <summary>
    /// Cached engine; it stays null while no recognizer could be made, so each Engine read tries
    /// again.
    /// </summary>
    private static OcrEngine? _engine;

    /// <summary>The recognizer for the languages installed in the user profile, else English.</summary>
    public static OcrEngine? Engine
    {
        get
        {
            if (_engine is not null) return _engine;
            // Falls back to US English; an exception is logged and the cache stays null.
            try { _engine = OcrEngine.TryCreateFromUserProfileLanguages() ?? OcrEngine.TryCreateFromLanguage(new Language("en-US")); }
            catch (Exception ex) { Log.Error("ocr engine", ex); }
            return _engine;
        }
    }

    /// <summary>Recognized lines and pixels of an area.</summary>
    public static async Task<(List<OcrLine> Lines, PixelBuffer Pixels)> RecognizeAsync(ScreenRect area)
    {
        var pixels = Capture(area);
        var lines = await RecognizeAsync(pixels);
        return (lines, pixels);
    }

    /// <summary>What is on the screen behind the area, as RGBA32.</summary>
    public static PixelBuffer Capture(ScreenRect area)
    {
        // Edges are floored and sizes ceiled so partial pixels are included, then each size is
        // capped at the recognizer's largest image side; MinX 10.4 and Width 100.2 give left 10
        // and width 101.
        int left = (int)Math.Floor(area.MinX), top = (int)Math.Floor(area.MinY),
            cap = (int)OcrEngine.MaxImageDimension,
            width = Math.Min((int)Math.Ceiling(area.Width), cap), height = Math.Min((int)Math.Ceiling(area.Height), cap);
        var bgra = new byte[width * height * 4];
        using (var bitmap = new Drawing.Bitmap(width, height, PixelFormat.Format32bppArgb))
        {
            using (var graphics = Drawing.Graphics.FromImage(bitmap))
                graphics.CopyFromScreen(left, top, 0, 0, new Drawing.Size(width, height));
            // Format32bppArgb stores B, G, R, A bytes; rows are copied one at a time since the
            // stride can exceed width times four.
            var data = bitmap.LockBits(new Drawing.Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int row = 0; row < height; row++)
                    Marshal.Copy(data.Scan0 + row * data.Stride, bgra, row * width * 4, width * 4);
            }
            finally { bitmap.UnlockBits(data); }
        }
        // Swaps the first and third byte of each pixel, turning BGRA into the RGBA order
        // PixelBuffer holds.
        for (int i = 0; i < bgra.Length; i += 4) (bgra[i], bgra[i + 2]) = (bgra[i + 2], bgra[i]);
        return new PixelBuffer(width, height, bgra, new ScreenRect(left, top, width, height));
    }

    /// <summary>Recognized lines of raw RGBA32 pixels.</summary>
    public static async Task<List<OcrLine>> RecognizeAsync(PixelBuffer pixels)
    {
        var engine = Engine ?? throw new InvalidOperationException("No text recognition language is installed in Windows.");
        int width = pixels.Width, height = pixels.Height, origin = (int)pixels.Area.MinX, top = (int)pixels.Area.MinY;
        // Cloned so that swapping back to BGRA for the recognizer leaves the caller's RGBA bytes
        // unchanged.
        var rgba = (byte[])pixels.Bytes.Clone();
        for (int i = 0; i < rgba.Length; i += 4) (rgba[i], rgba[i + 2]) = (rgba[i + 2], rgba[i]);
        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(rgba.AsBuffer(), BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Premultiplied);
        var result = await engine.RecognizeAsync(bitmap);
        var lines = new List<OcrLine>();
        foreach (var line in result.Lines)
        {
            var words = new List<OcrWord>();
            var text = "";
            foreach (var word in line.Words)
            {
                // Words are joined by a space unless both sides are CJK; each word keeps its start
                // offset and length in the joined line text.
                if (text.Length > 0 && !NoSpaceBetween(text[^1], word.Text)) text += " ";
                var r = word.BoundingRect; // physical pixels, on the capture
                words.Add(new OcrWord(word.Text,
                    new ScreenRect(origin + r.X, top + r.Y, r.Width, r.Height),
                    text.Length, word.Text.Length));
                text += word.Text;
            }
            // Lines without words are dropped; a line's rectangle is the union of its words'
            // rectangles.
            if (words.Count > 0)
                lines.Add(new OcrLine(text, words.Skip(1).Aggregate(words[0].Rect, (a, b) => a.Union(b.Rect)),
                    1, words));
        }
        return lines;
    }

    /// <summary>What is printed in a part of recognized pixels, read at three times the size as dark
    /// on light, with a white margin around it.</summary>
    public static async Task<string?> ReadPartAsync(PixelBuffer pixels, ScreenRect part)
    {
        var engine = Engine;
        if (engine is null) return null;
        // Pixels per area unit on each axis map the part into buffer indices, clamped to the
        // buffer, with two extra rows above and below.
        double cellW = pixels.Width / pixels.Area.Width, cellH = pixels.Height / pixels.Area.Height;
        int left = Math.Max(0, (int)Math.Floor((part.MinX - pixels.Area.MinX) * cellW)),
            right = Math.Min(pixels.Width, (int)Math.Ceiling((part.MaxX - pixels.Area.MinX) * cellW)),
            top = Math.Max(0, (int)Math.Floor((part.MinY - pixels.Area.MinY) * cellH) - 2),
            bottom = Math.Min(pixels.Height, (int)Math.Ceiling((part.MaxY - pixels.Area.MinY) * cellH) + 2);
        int w = right - left, h = bottom - top;
        // Too small to read; this also catches parts outside the buffer, where clamping leaves w
        // or h zero or negative.
        if (w < 2 || h < 4) return null;
        const int scale = 3;
        // Each source pixel becomes a 3 by 3 block, with a margin of h pixels on every side; for w
        // 40 and h 14 the canvas is 148 by 70.
        int canvasW = w * scale + 2 * h, canvasH = h * scale + 2 * h;
        var image = new byte[canvasW * canvasH * 4];
        Array.Fill<byte>(image, 255);
        for (int row = 0; row < h * scale; row++)
            for (int col = 0; col < w * scale; col++)
            {
                int at = ((top + row / scale) * pixels.Width + left + col / scale) * 4;
                // Luma from the R, G, B bytes; anything lighter than 150 becomes white and darker
                // pixels keep their gray, flattening light backgrounds.
                double light = 0.299 * pixels.Bytes![at] + 0.587 * pixels.Bytes![at + 1] + 0.114 * pixels.Bytes![at + 2];
                byte paint = light > 150 ? (byte)255 : (byte)Math.Clamp(light, 0, 255);
                int dest = ((row + h) * canvasW + col + h) * 4;
                image[dest] = image[dest + 1] = image[dest + 2] = paint;
                image[dest + 3] = 255;
            }
        try
        {
            using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(image.AsBuffer(), BitmapPixelFormat.Bgra8, canvasW, canvasH, BitmapAlphaMode.Premultiplied);
            var result = await engine.RecognizeAsync(bitmap);
            // Words are concatenated without spaces; empty text and any recognizer exception both
            // give null.
            var text = string.Concat(result.Lines.SelectMany(l => l.Words).Select(word => word.Text)).Trim();
            return text.Length == 0 ? null : text;
        }
        catch (Exception ex)
        {
            Log.Error("ocr part", ex);
            return null;
        }
    }

    /// <summary>Gives every picture line in the blocks that has no ink print yet one taken from the pixels.</summary>
    public static void Stamp(IEnumerable<MarkBlock> blocks, PixelBuffer pixels)
    {
        // Only picture lines still lacking a print are stamped, so calling again keeps existing
        // prints.
        foreach (var run in blocks.SelectMany(b => b.Runs))
            if (run.Handle?.Value is PictureLine line && line.Print is null)
                line.Print = InkPrint.Make(pixels, line.Rect);
    }

    /// <summary>Words are joined with a space except between two CJK characters.</summary>
    private static bool NoSpaceBetween(char previous, string next) => IsCjk(previous) && next.Length > 0 && IsCjk(next[0]);
    /// <summary>
    /// Ranges span hiragana and katakana, CJK extension A through the unified ideographs, and
    /// compatibility ideographs.
    /// </summary>
    private static bool IsCjk(char c) => c is >= '\u3040' and <= '\u30ff' or >= '\u3400' and <= '\u9fff' or >= '\uf900' and <= '\ufaff';
}
