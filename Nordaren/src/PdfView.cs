/*
 * Finds a PDF that Edge shows in the foreground and reads text from it through UI Automation and
 * screen OCR. InFront starts at the focused element and walks up to the PDF document element. It
 * then finds the ancestor that crops the document and keeps the page groups that are still
 * visible, clipped to that viewport, as a PdfView. VisibleText and HighlightAsync both take that
 * view: the first joins each page's text runs, and the second captures the visible pages once,
 * OCRs them and rebuilds the highlighted words. Automation errors in InFront and VisibleText, and
 * capture or OCR errors in HighlightAsync, give null instead of throwing.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Interop.UIAutomationClient;
using IoPath = System.IO.Path;
using Nordaren.Core;

namespace Nordaren;

/// <summary>
/// Each page rectangle is already clipped to Viewport, and InFront never builds a view with no
/// pages.
/// </summary>
sealed record PdfView(IUIAutomationElement Document, ScreenRect Viewport, IReadOnlyList<(IUIAutomationElement Page, ScreenRect Rect)> Pages);

static class EdgePdf
{
    /// <summary>
    /// If the capture has fewer blue pixels than this, no highlight is taken to be on screen and
    /// OCR is skipped.
    /// </summary>
    const int MinBluePixels = 40;
    /// <summary>
    /// Optional diagnostic hooks. Trace gets the per-line word layout and is lent to
    /// VisualSelection during Highlight. TracePixels sees every capture, including ones below the
    /// threshold.
    /// </summary>
    internal static Action<string>? Trace;
    internal static Action<PixelBuffer>? TracePixels;


    public static PdfView? InFront(IUIAutomation automation, int foregroundPid)
    {
        try
        {
            var element = automation.GetFocusedElement();
            if (element == null || element.CurrentProcessId != foregroundPid) return null;

            // Edge's focused element is rarely the Document itself. Walk up a
            // short way; anything further has stopped being this document.
            IUIAutomationTreeWalker walk = automation.RawViewWalker;
            IUIAutomationElement? document = null;
            IUIAutomationElement? at = element;
            // Checks the focused element and at most two of its ancestors.
            for (int step = 0; step < 3 && at != null && document == null; step++)
            {
                if (IsPdfDocument(at)) document = at;
                else at = walk.GetParentElement(at);
            }
            if (document == null) return null;

            var documentRect = Rect(document.CurrentBoundingRectangle);

            // The viewport is the nearest ancestor that visibly crops it
            ScreenRect? viewport = null;
            IUIAutomationElement? up = walk.GetParentElement(document);
            for (int step = 0; step < 8 && up != null; step++)
            {
                var r = Rect(up.CurrentBoundingRectangle);
                // The one-pixel slack stops an ancestor of nearly equal height from counting as a
                // crop. A 3000-high document in a 900-high pane gives their overlap as the
                // viewport, but a 2999-high ancestor is passed over.
                if (r.Height < documentRect.Height - 1)
                {
                    viewport = r.Intersect(documentRect);
                    break;
                }
                up = walk.GetParentElement(up);
            }
            // If no cropping ancestor turns up within eight steps, or the overlap is empty, there
            // is no viewport.
            if (viewport is not { IsEmpty: false }) return null;

            // Every group in this PDF is a page: one cheap search, no tree
            // walking at all
            var cache = automation.CreateCacheRequest();
            cache.AddProperty(UIA_PropertyIds.UIA_BoundingRectanglePropertyId);
            // Only direct Group children are fetched, and their bounding rectangles are cached, so
            // the loop reads CachedBoundingRectangle without another query per page.
            var groups = document.FindAllBuildCache(TreeScope.TreeScope_Children,
                automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, UIA_ControlTypeIds.UIA_GroupControlTypeId), cache);
            var pages = new List<(IUIAutomationElement, ScreenRect)>();
            for (int i = 0; i < (groups?.Length ?? 0); i++)
            {
                var child = groups!.GetElement(i);
                var rect = Rect(child.CachedBoundingRectangle).Intersect(viewport.Value);
                // Pages scrolled fully out of the viewport are dropped.
                if (!rect.IsEmpty) pages.Add((child, rect));
            }

            // Returning null when nothing is visible lets HighlightAsync index Pages[0] without a
            // check.
            return pages.Count == 0 ? null : new PdfView(document, viewport.Value, pages);
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or TimeoutException or InvalidOperationException)
        {
            return null;
        }
    }

    static bool IsPdfDocument(IUIAutomationElement e) =>
        e.CurrentControlType == UIA_ControlTypeIds.UIA_DocumentControlTypeId &&
        (e.CurrentName ?? "").StartsWith("PDF document containing", StringComparison.OrdinalIgnoreCase);

    static ScreenRect Rect(tagRECT r) => ScreenRect.FromEdges(r.left, r.top, r.right, r.bottom);

    public static string? VisibleText(IUIAutomation automation, PdfView view)
    {
        try
        {
            // Pages with no runs are skipped, so blank pages add no empty paragraphs, and the
            // remaining pages are separated by a blank line.
            var joined = view.Pages.Select(p => Uia.PdfRuns(automation, p.Page)).Where(r => r.Count > 0)
                .Select(r => Uia.JoinPdfRuns(r, 0, out _));
            string text = string.Join("\n\n", joined);
            return text.Length == 0 ? null : text;
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or TimeoutException or InvalidOperationException)
        {
            return null;
        }
    }

    public static async Task<string?> HighlightAsync(PdfView view, Func<Task<string?>> pageText)
    {
        if (ScreenOcr.Engine == null) return null;
        // Merges all visible page rectangles into one box. Pages at y 100–600 and 620–900 give one
        // region from 100 to 900, gap included.
        ScreenRect region = view.Pages.Skip(1).Aggregate(view.Pages[0].Rect, (r, p) => r.Union(p.Rect)).Intersect(view.Viewport);
        // A region smaller than 40×20 is treated as too small to hold a highlight.
        if (region.Width < 40 || region.Height < 20) return null;

        // ONE capture, ONE OCR, straight from the screenshot
        var watch = Stopwatch.StartNew();
        PixelBuffer pixels;
        try { pixels = ScreenOcr.Capture(region); }
        catch (Exception ex) { Log.Error("pdf capture", ex); return null; }
        int blue = VisualSelection.EdgePdfBluePixels(pixels);
        TracePixels?.Invoke(pixels);
        if (blue < MinBluePixels) return null;

        List<OcrLine> lines;
        // OCR reads the capture with the blue removed, while Highlight later gets the original
        // pixels so it can still find the blue.
        try { lines = await ScreenOcr.RecognizeAsync(VisualSelection.WithoutEdgePdfBlue(pixels)); }
        catch (Exception ex) { Log.Error("pdf ocr", ex); return null; }

        List<OcrLine> onPages = VisualSelection.OnPages(lines, view.Pages.Select(p => p.Rect).ToList());
        if (Trace != null) foreach (var l in onPages)
            Trace($"line y {l.Rect.MinY:0}: " + string.Join(" ", l.Words.Select(w => $"[{w.Text} {w.Rect.MinX:0}-{w.Rect.MaxX:0}]")));
        // Trace is cleared in finally, so an exception from Highlight cannot leave it set.
        VisualSelection.Trace = Trace;
        List<HighlightPart>? parts;
        try { parts = VisualSelection.Highlight(onPages, pixels, HighlightLook.Unknown); }
        finally { VisualSelection.Trace = null; }
        if (parts == null)
        {
            Log.Info($"pdf: {blue} blue pixels but no highlighted words ({onPages.Count} lines), {watch.ElapsedMilliseconds} ms");
            return null;
        }

        // A part with its own region gets read again, alone
        var exact = new List<HighlightPart>();
        foreach (var part in parts)
        {
            string? reading;
            // A second, single-region reading replaces the first text only when it is non-null and
            // judged plausible against it.
            if (part.Region is { } zone && (reading = await ScreenOcr.ReadPartAsync(pixels, zone)) != null
                && VisualSelection.Plausible(reading, part.Text))
                exact.Add(part with { Text = reading });
            else
                exact.Add(part);
        }
        string? seen = VisualSelection.Join(exact);
        if (seen == null) return null;

        string? text = null;
        // If fetching the page text fails, it is logged and the result falls back to the OCR
        // wording.
        try { text = await pageText(); }
        catch (Exception ex) { Log.Error("pdf text", ex); }
        // When the page text is missing, or InText gives null, the OCR text in seen is returned
        // instead.
        string? placed = text == null ? null : VisualSelection.InText(text, seen);
        Trace?.Invoke($"parts [{string.Join(" | ", parts.Select(p => p.Text + (p.Region != null ? "*" : "")))}] exact [{string.Join(" | ", exact.Select(p => p.Text))}] placed [{placed}]");
        Log.Info($"pdf: highlight on screen, {parts.Count} parts on {onPages.Count} lines, "
            + (placed != null ? "worded from the PDF's text" : "as recognised")
            + $", {watch.ElapsedMilliseconds} ms");
        return placed ?? seen;
    }

    internal static bool Enabled = true;
}
