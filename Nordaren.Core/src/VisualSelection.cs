namespace Nordaren.Core;

/// <summary>
/// Finds highlighted text in a capture by the colour behind it, word by word along the OCR lines.
/// Pixels are RGBA.
/// </summary>
public static class VisualSelection
{
    /// <summary>Told each coloured word and each run of whole words while a caller listens.</summary>
    public static Action<string>? Trace { get; set; }

    /// <summary>The lines whose middle lies on one of the pages.</summary>
    public static List<OcrLine> OnPages(IReadOnlyList<OcrLine> lines, IReadOnlyList<ScreenRect> pages) =>
        lines.Where(l => pages.Any(p => p.Contains(new ScreenPoint(l.Rect.MidX, l.Rect.MidY)))).ToList();

    /// <summary>The highlighted text in the lines' order, or null when none is highlighted.</summary>
    public static List<HighlightPart>? Highlight(IReadOnlyList<OcrLine> lines, PixelBuffer pixels, HighlightLook look)
    {
        var parts = lines.SelectMany((l, i) => Parts(l, i, pixels, look)).ToList();
        return parts.Count == 0 ? null : parts;
    }

    /// <summary>The lines with any highlighted text.</summary>
    public static List<OcrLine> HighlightedLines(IReadOnlyList<OcrLine> lines, PixelBuffer pixels, HighlightLook look) =>
        lines.Where((l, i) => Parts(l, i, pixels, look).Any()).ToList();

    /// <summary>The parts' text, a space between parts of one line and a line break between lines;
    /// null when it is empty.</summary>
    public static string? Join(IReadOnlyList<HighlightPart> parts)
    {
        var text = string.Concat(parts.Select((p, i) => (i == 0 ? "" : p.Line == parts[i - 1].Line ? " " : "\n") + p.Text.Trim())).Trim();
        return text.Length == 0 ? null : text;
    }

    /// <summary>Whether a part read again can stand for its first reading: about as long (within
    /// half the length and one, so 1 to 7 letters for 4) and at least half the shorter's letters shared.</summary>
    public static bool Plausible(string reread, string first)
    {
        var letters = first.ToLowerInvariant().ToList();
        var shared = reread.ToLowerInvariant().Count(letters.Remove);
        return reread.Length > 0 && Math.Abs(reread.Length - first.Length) <= 1 + first.Length / 2
            && shared * 2 >= Math.Min(reread.Length, first.Length);
    }

    /// <summary>How many pixels show the blue of Edge's PDF selection.</summary>
    public static int EdgePdfBluePixels(PixelBuffer pixels)
    {
        var count = 0;
        for (var i = 0; i + 3 < pixels.Bytes.Length; i += 4)
            if (Shows(HighlightLook.SelectionBlue, pixels.Bytes[i], pixels.Bytes[i + 1], pixels.Bytes[i + 2])) count++;
        return count;
    }

    /// <summary>A copy with the selection blue turned white, so the text stands on a plain page.</summary>
    public static PixelBuffer WithoutEdgePdfBlue(PixelBuffer pixels)
    {
        var bytes = (byte[])pixels.Bytes.Clone();
        for (var i = 0; i + 3 < bytes.Length; i += 4)
            if (Shows(HighlightLook.SelectionBlue, bytes[i], bytes[i + 1], bytes[i + 2])) bytes[i] = bytes[i + 1] = bytes[i + 2] = 255;
        return pixels with { Bytes = bytes };
    }

    /// <summary>The seen text as the document words it, or null when it can't be placed. Only
    /// letters and digits are compared, so spacing, quotes and case don't matter.</summary>
    public static string? InText(string text, string seen)
    {
        var (page, at) = Letters(text);
        var (want, _) = Letters(seen);
        if (want.Length == 0) return null;
        var start = page.IndexOf(want, StringComparison.Ordinal);
        var end = start + want.Length;
        // A recognizer slip inside: the first and last 8 letters place it when the span between
        // them is about as long, within a tenth and 2.
        if (start < 0 && want.Length >= 16)
        {
            start = page.IndexOf(want[..8], StringComparison.Ordinal);
            end = start < 0 ? -1 : page.IndexOf(want[^8..], start + 8, StringComparison.Ordinal) + 8;
            if (end < 8 || Math.Abs(end - start - want.Length) > want.Length / 10 + 2) return null;
        }
        if (start < 0) return null;
        var (last, closing) = (at[end - 1] + 1, !char.IsLetterOrDigit(seen.TrimEnd()[^1]));
        // Closing marks come along when the seen text ends with one, e.g. the period of "the end."
        while (closing && last < text.Length && !char.IsWhiteSpace(text[last]) && !char.IsLetterOrDigit(text[last])) last++;
        return text[at[start]..last];
    }

    // The letters and digits, lower-cased, and where each stands in the text.
    static (string Letters, List<int> At) Letters(string text)
    {
        var at = Enumerable.Range(0, text.Length).Where(i => char.IsLetterOrDigit(text[i])).ToList();
        return (string.Concat(at.Select(i => char.ToLowerInvariant(text[i]))), at);
    }

    // Whole words highlighted in a row become one part with no region; a word the highlight's edge
    // cuts becomes a part of its own, with its letters guessed by width and the region to read again.
    static IEnumerable<HighlightPart> Parts(OcrLine line, int index, PixelBuffer pixels, HighlightLook look)
    {
        var run = new List<OcrWord>();
        IEnumerable<HighlightPart> Flush()
        {
            if (run.Count == 0) yield break;
            var text = line.Text[run[0].Start..run[^1].End];
            Trace?.Invoke($"run of {run.Count} words: {text}");
            run.Clear();
            yield return new HighlightPart(text, null, index);
        }
        foreach (var word in line.Words)
        {
            var (x, _, right, _) = pixels.PixelRect(word.Rect);
            var span = Lit(word.Rect, pixels, look);
            // Half a letter's width of slack at each end: a word's box may take in a column of
            // the space beside it.
            var letter = (right - x) / (double)Math.Max(1, word.Text.Length);
            if (span is (var a, var b) && a - x <= letter / 2 && right - b <= letter / 2)
            {
                Trace?.Invoke($"[{word.Text} whole C]");
                run.Add(word);
                continue;
            }
            foreach (var part in Flush()) yield return part;
            // A coloured stretch under one letter wide is taken for coloured ink, not a highlight.
            if (span is not (var from, var to) || to - from < letter) continue;
            Trace?.Invoke($"[{word.Text} {from - x}-{to - x} of {right - x} C]");
            int first = (int)Math.Round((from - x) / letter), stop = Math.Max((int)Math.Round((to - x) / letter), first + 1);
            double sx = pixels.Width / pixels.Area.Width;
            yield return new HighlightPart(word.Text[first..stop],
                ScreenRect.FromEdges(pixels.Area.MinX + from / sx, word.Rect.MinY, pixels.Area.MinX + to / sx, word.Rect.MaxY), index);
        }
        foreach (var part in Flush()) yield return part;
    }

    // The widest stretch of pixel columns under the look, from and to (exclusive), within a rect.
    // A column is lit when a quarter of it shows the look and plain when a quarter shows the page
    // light around it; a column of ink alone is neither. A stretch runs between lit columns and ends
    // at a plain one, so the paler edges of blue letters don't make a highlight.
    static (int From, int To)? Lit(ScreenRect rect, PixelBuffer pixels, HighlightLook look)
    {
        var (x, y, right, bottom) = pixels.PixelRect(rect);
        (int From, int To)? widest = null;
        int? from = null;
        for (var column = x; column < right; column++)
        {
            int shows = 0, light = 0;
            for (var row = y; row < bottom; row++)
            {
                var i = (row * pixels.Width + column) * 4;
                byte r = pixels.Bytes[i], g = pixels.Bytes[i + 1], b = pixels.Bytes[i + 2];
                if (Shows(look, r, g, b)) shows++;
                else if (0.299 * r + 0.587 * g + 0.114 * b > 150) light++;
            }
            if (shows > 0 && shows * 4 >= bottom - y)
            {
                from ??= column;
                if (widest is not { } w || column + 1 - from > w.To - w.From) widest = (from.Value, column + 1);
            }
            else if (light * 4 >= bottom - y) from = null;
        }
        return widest;
    }

    // Light blue over the page, blue leading red by 30 or more, e.g. Edge's 153, 193, 218; dark blue
    // ink is not it. Yellow has red and green high and blue 60 below both, e.g. 255, 255, 0.
    static bool Shows(HighlightLook look, byte r, byte g, byte b) => look switch
    {
        HighlightLook.SelectionBlue => b >= 180 && b >= g && b - r >= 30 && r >= 100,
        HighlightLook.MarkerYellow => r >= 200 && g >= 200 && Math.Min(r, g) - b >= 60,
        _ => Shows(HighlightLook.SelectionBlue, r, g, b) || Shows(HighlightLook.MarkerYellow, r, g, b),
    };
}
