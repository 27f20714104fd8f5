/*
 * Reads text from a Google Docs tab: UI Automation finds the document and its layout, and screen
 * OCR reads what is shown. DocumentOf climbs from an element to the nearest document element whose
 * value is a Docs document address. Describe makes one cached query to get the editor rectangle,
 * the page rectangles clipped to it, and any selection text the hidden typing frame exposes.
 * ReadFromScreenAsync then OCRs the editor area. If it finds highlighted page text, that text
 * becomes the selection; otherwise it reads the text at the pointer in reading order.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Automation = Interop.UIAutomationClient;
using Nordaren.Core;

namespace Nordaren;

static class GoogleDocs
{
    /// <summary>
    /// Each outcome returns a copy of found whose How names the path taken and whose Docs is
    /// cleared. Activate is true only when the pointer reading succeeds. With keepSources, a
    /// PictureReading is attached: blocks stamped from the captured pixels, plus the window under
    /// the pointer.
    /// </summary>
    public static async Task<(TextFound Found, bool Activate)> ReadFromScreenAsync(
        TextFound found, DocsPage docs, Native.POINT pointer, bool keepSources = false)
    {
        // Without an OCR language nothing can be read, so the capture is skipped.
        if (ScreenOcr.Engine is null)
            return (found with { How = "no ocr language", Docs = null }, false);

        // The editor, not the rendered pages.
        var area = docs.Editor;
        // An editor narrower than 200 or shorter than 100 is not worth reading.
        if (area.Width < 200 || area.Height < 100)
            return (found with { How = "docs editor too small", Docs = null }, false);

        var watch = Stopwatch.StartNew();
        List<OcrLine> lines;
        PixelBuffer pixels;
        // The captured pixels are kept for highlight detection, exact re-reading and stamping
        // below.
        try { (lines, pixels) = await ScreenOcr.RecognizeAsync(area); }
        catch (Exception caught)
        {
            Log.Error("docs ocr", caught);
            return (found with { How = "screen reading failed", Docs = null }, false);
        }
        // Highlight detection and most pointer reading use only the lines that VisualSelection
        // places on the page rectangles.
        var onPages = VisualSelection.OnPages(lines, docs.Pages);
        // With no lines, top and bottom are 0; they are only logged.
        var top = lines.Count > 0 ? lines.Min(l => l.Rect.MinY) : 0;
        var bottom = lines.Count > 0 ? lines.Max(l => l.Rect.MaxY) : 0;
        Log.Info($"docs: read {lines.Count} lines ({onPages.Count} on {docs.Pages.Count} pages) " +
                 $"in {watch.ElapsedMilliseconds} ms; area {area.MinX:0},{area.MinY:0}-" +
                 $"{area.MaxX:0},{area.MaxY:0}, lines y {top:0}-{bottom:0}");

        List<string>? trace = null;
        // Trace is static, so it is pointed at a list local to this call and cleared in the
        // finally block. Otherwise later detection would keep writing into this list.
        VisualSelection.Trace = (trace = new List<string>()).Add;
        List<HighlightPart>? parts;
        try
        {
            // Every known colour in one pass, on the page text only.
            parts = onPages.Count > 0 ? VisualSelection.Highlight(onPages, pixels, HighlightLook.Unknown) : null;
        }
        finally
        {
            VisualSelection.Trace = null;
        }
        // Only trace entries containing " C]" or "run of" are logged, at most 30 of them.
        foreach (var entry in trace.Where(t => t.Contains(" C]") || t.Contains("run of")).Take(30))
            Log.Info("  " + entry);
        // parts is null when no line lies on a page.
        if (parts is not null)
        {
            // Parts cut from a word are read again at exact size; a reading that
            // fits the part's text replaces it.
            var exact = new List<HighlightPart>();
            var reread = 0;
            foreach (var part in parts)
            {
                // Only parts with a Region are re-read. A reading that Plausible rejects, or no
                // reading at all, keeps the original part. Order is preserved either way.
                if (part.Region is { } region && await ScreenOcr.ReadPartAsync(pixels, region) is { } again &&
                    VisualSelection.Plausible(again, part.Text))
                {
                    exact.Add(part with { Text = again });
                    reread++;
                }
                else
                {
                    exact.Add(part);
                }
            }
            if (parts.Any(p => p.Region is not null))
                Log.Info($"docs: {parts.Count(p => p.Region is not null)} part-words, {reread} re-read exactly");

            // If Join yields nothing, control falls through to reading at the pointer.
            if (VisualSelection.Join(exact) is { } selected)
            {
                PictureReading? picture = null;
                if (keepSources)
                {
                    // The highlighted lines are rebuilt as source runs so that MarkLocator can
                    // group the selection into paragraph blocks.
                    var sources = VisualSelection.HighlightedLines(onPages, pixels, HighlightLook.Unknown)
                        .Select(l => new SourceRun(new SourceHandle(new PictureLine(l.Text, l.Rect, l.Words)),
                            l.Text, ReadingLevel.Header, false)).ToList();
                    var blocks = MarkLocator.ParagraphBlocks(selected, sources);
                    ScreenOcr.Stamp(blocks, pixels);
                    picture = new PictureReading(WindowAt(pointer), blocks);
                }
                // A highlight reading never asks for activation.
                return (found with { Selection = SelectionDecision.Read(selected), How = "docs highlight (screen)",
                    Docs = null, Picture = picture }, false);
            }
        }

        try
        {
            // When Describe found page rectangles, only on-page lines are used, even if that list
            // is empty. With no pages, every OCR line is used.
            var result = ReadingOrderEngine.Read(docs.Pages.Count > 0 ? onPages : lines, new ScreenPoint(pointer.X, pointer.Y),
                new ReadingOrderEngine.Config { KeepSources = keepSources });
            PictureReading? picture = null;
            if (keepSources)
            {
                var blocks = MarkSource.PictureBlocks(result.Blocks);
                ScreenOcr.Stamp(blocks, pixels);
                picture = new PictureReading(WindowAt(pointer), blocks);
            }
            return (found with { PointerText = string.Join("\n", result.Blocks.Select(b => b.Text)),
                How = "docs pointer (screen)", Docs = null, Picture = picture }, true);
        }
        catch (ReadingException failure)
        {
            // Only NoBoxAtPointer is reported as between columns; every other reading problem
            // counts as the pointer not being on text.
            return (found with { How = failure.Problem == ReadingProblem.NoBoxAtPointer ? "between columns" : "pointer not on text", Docs = null }, false);
        }
    }

    // The top-level window the pointer is over.
    static nint WindowAt(Native.POINT pointer) => Native.RootOf(Native.WindowFromPoint(pointer));

    /// The nearest Google Docs document in the ancestry, told by its address.
    public static Automation.IUIAutomationElement? DocumentOf(Automation.IUIAutomation automation,
        Automation.IUIAutomationElement element)
    {
        // The raw view is used so that elements hidden from the control view are still climbed
        // through.
        var walker = automation.RawViewWalker;
        // The climb is capped at 60 parents. It stops at the first window, since a document above
        // it is not this page's.
        for (int climb = 0; climb < 60 && element is not null; climb++)
        {
            try
            {
                var type = element.CurrentControlType;
                if (type == Automation.UIA_ControlTypeIds.UIA_WindowControlTypeId) return null;
                if (type == Automation.UIA_ControlTypeIds.UIA_DocumentControlTypeId && IsDocsUrl(Url(element)))
                    return element;
                element = walker.GetParentElement(element);
            }
            catch (COMException) { return null; }
        }
        return null;
    }

    static string? Url(Automation.IUIAutomationElement element)
    {
        try
        {
            // The document element's Value pattern is read as its address; no pattern gives null.
            return (element.GetCurrentPattern(Automation.UIA_PatternIds.UIA_ValuePatternId) as Automation.IUIAutomationValuePattern)?.CurrentValue;
        }
        catch (COMException) { return null; }
    }

    /// <summary>
    /// True only for an absolute address whose host is docs.google.com, in any case, and whose path
    /// starts with /document/. Null, relative text and other Google apps are rejected.
    /// </summary>
    internal static bool IsDocsUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var parsed) &&
        parsed.Host.Equals("docs.google.com", StringComparison.OrdinalIgnoreCase) &&
        parsed.AbsolutePath.StartsWith("/document/", StringComparison.OrdinalIgnoreCase);

    /// One cached query for the editor area and where the pages are, then the
    /// selection if there is one.
    public static DocsPage? Describe(Automation.IUIAutomation automation, Automation.IUIAutomationElement docsRoot)
    {
        // The same cache request, on the raw view with class name, bounds and control type, is
        // reused by BrailleSelection.
        var cr = automation.CreateCacheRequest();
        cr.TreeFilter = automation.RawViewCondition;
        cr.AddProperty(Automation.UIA_PropertyIds.UIA_ClassNamePropertyId);
        cr.AddProperty(Automation.UIA_PropertyIds.UIA_BoundingRectanglePropertyId);
        cr.AddProperty(Automation.UIA_PropertyIds.UIA_ControlTypePropertyId);
        try
        {
            var pid = docsRoot.CurrentProcessId;
            // All group elements below the root come back with their properties in one
            // cross-process call.
            var divisions = docsRoot.FindAllBuildCache(Automation.TreeScope.TreeScope_Subtree,
                automation.CreatePropertyCondition(Automation.UIA_PropertyIds.UIA_ControlTypePropertyId, Automation.UIA_ControlTypeIds.UIA_GroupControlTypeId), cr);
            ScreenRect? editor = null;
            var pages = new List<ScreenRect>();
            for (int i = 0; i < (divisions?.Length ?? 0); i++)
            {
                var node = divisions!.GetElement(i);
                var classes = node.CachedClassName ?? "";
                var r = node.CachedBoundingRectangle;
                var rect = ScreenRect.FromEdges(r.left, r.top, r.right, r.bottom);
                // Class names are matched per space-separated token. If several editors match, the
                // last one wins.
                var names = classes.Split(' ');
                if (names.Contains("kix-appview-editor")) editor = rect;
                else if (names.Contains("kix-page-paginated") || names.Contains("kix-page"))
                    pages.Add(rect);
            }
            // No editor, or an empty one, means the layout is not understood and nothing is
            // described.
            if (editor is not { } area || area.IsEmpty) return null;
            // Each page is clipped to the editor, and pages wholly outside it are dropped.
            return new DocsPage(pid, area,
                pages.Select(p => p.Intersect(area)).Where(p => !p.IsEmpty).ToList(),
                BrailleSelection(automation, docsRoot, cr));
        }
        catch (COMException) { return null; }
    }

    /// <summary>
    /// Searches document elements whose class name starts with docs-texteventtarget-iframe. For
    /// each, it takes the first edit control with a Text pattern and reads its selection, up to
    /// 200000 characters per range. The first frame with non-blank text wins, with its ranges
    /// joined by newlines; otherwise the result is null.
    /// </summary>
    static string? BrailleSelection(Automation.IUIAutomation automation, Automation.IUIAutomationElement docsRoot,
        Automation.IUIAutomationCacheRequest cr)
    {
        var captures = docsRoot.FindAllBuildCache(Automation.TreeScope.TreeScope_Subtree,
            automation.CreatePropertyCondition(Automation.UIA_PropertyIds.UIA_ControlTypePropertyId, Automation.UIA_ControlTypeIds.UIA_DocumentControlTypeId), cr);
        for (int i = 0; i < (captures?.Length ?? 0); i++)
        {
            var node = captures!.GetElement(i);
            if (!(node.CachedClassName ?? "").StartsWith("docs-texteventtarget-iframe", StringComparison.Ordinal)) continue;
            var edit = node.FindFirst(Automation.TreeScope.TreeScope_Subtree,
                automation.CreatePropertyCondition(Automation.UIA_PropertyIds.UIA_ControlTypePropertyId, Automation.UIA_ControlTypeIds.UIA_EditControlTypeId));
            if (edit?.GetCurrentPattern(Automation.UIA_PatternIds.UIA_TextPatternId) as Automation.IUIAutomationTextPattern is not { } text)
                continue;
            var ranges = text.GetSelection();
            var read = new List<string>();
            for (int r = 0; r < (ranges?.Length ?? 0); r++)
            {
                var s = ranges!.GetElement(r).GetText(200000);
                if (!string.IsNullOrWhiteSpace(s)) read.Add(s);
            }
            if (read.Count > 0) return string.Join("\n", read);
        }
        return null;
    }
}
