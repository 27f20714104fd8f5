using System.Diagnostics;
using System.Runtime.InteropServices;
using Interop.UIAutomationClient;
using Nordaren.Core;
using static Interop.UIAutomationClient.TextPatternRangeEndpoint;

namespace Nordaren;

/// <summary>
/// What gets read, found through UI Automation: what is highlighted in the app in front, or else the
/// text under the pointer. This only gathers what the apps report; what counts as a highlight, where
/// reading starts and which apps are never read are the core's rules.
/// </summary>
internal static class Uia
{
    // From the pointer, at most about 20 minutes of speech is taken; a highlight is taken whole, up to
    // the cap a Docs highlight has.
    const int MostFromPointer = 20_000, MostHighlighted = 200_000;

    /// <summary>Readings carry where their text came from, so its words can be lit up.</summary>
    public static bool WantsSources { get; set; }

    /// <summary>The person's own apps never to read: process names, trimmed and in lower case.</summary>
    public static HashSet<string> UserExclusions { get; set; } = [];

    public static bool IsExcluded(string appName) => ExclusionPolicy.IsExcluded(appName, UserExclusions);

    /// <summary>A process's name; empty once it has gone.</summary>
    public static string AppName(int pid)
    {
        try { using var process = Process.GetProcessById(pid); return process.ProcessName; }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return ""; }
    }

    /// <summary>The highlight's ranges with their text, and the element whose text they are part of.</summary>
    sealed record Highlight(IUIAutomationElement Provider, IUIAutomationTextPattern Pattern,
        List<(IUIAutomationTextRange Range, string Text)> Ranges);

    public static TextFound Find(IUIAutomation automation, Native.POINT pointer, int foregroundPid, int ownPid)
    {
        var phases = new List<string>();
        return Look(automation, pointer, foregroundPid, ownPid, phases) with { Phases = string.Join(", ", phases) };
    }

    static TextFound Look(IUIAutomation automation, Native.POINT pointer, int foregroundPid, int ownPid, List<string> phases)
    {
        var clock = Stopwatch.StartNew();
        void Took(string step) { phases.Add($"{step} {clock.ElapsedMilliseconds} ms"); clock.Restart(); }
        var at = new tagPOINT { x = pointer.X, y = pointer.Y };
        var focused = automation.GetFocusedElement();
        var under = automation.ElementFromPoint(at);
        var pid = under.CurrentProcessId;
        var app = AppName(pid);
        var pointerReadable = pid != ownPid && !IsExcluded(app);
        var found = new TextFound { AppName = AppName(foregroundPid), Pdf = EdgePdf.Enabled ? EdgePdf.InFront(automation, foregroundPid) : null };
        Took("elements");

        // Nordaren's own windows and the apps never read give no highlight.
        var seen = new SelectionObservation { ForegroundPid = foregroundPid };
        var observed = focused is not null && foregroundPid != ownPid && !IsExcluded(found.AppName);
        Highlight? highlight = null;
        if (observed) (seen, highlight) = Observe(automation, focused!, seen, at);
        // Google Docs draws its pages, so they are read on the screen; its highlight is the copy it
        // keeps for braille.
        if (((pointerReadable ? GoogleDocs.DocumentOf(automation, under) : null) ?? (observed ? GoogleDocs.DocumentOf(automation, focused!) : null)) is { } page
            && GoogleDocs.Describe(automation, page) is { } docs)
        {
            if (docs.BrailleSelection is { Length: > 0 } braille)
                seen = seen with { SelectedText = braille, HasSelection = true, IsSingleLineField = false };
            return found with { How = "docs", Docs = docs, AppName = AppName(docs.Pid), Selection = SelectionPolicy.Decide(seen) };
        }
        var selection = SelectionPolicy.Decide(seen);
        Took("highlight");
        if (selection != SelectionDecision.UseCursor)
        {
            found = found with { How = "highlight", Selection = selection };
            if (selection.Text is not { } said || highlight is null) return found;
            var window = WindowOf(automation, highlight.Provider);
            // Formulas in a web page are said as words, where the page tells them through IAccessible2.
            if (WebAccessibilityWake.ClassOf(window) == "Chrome_WidgetWin_1"
                && new ChromiumMath.Reader(automation, highlight.Provider) is { Ready: true } pageReader)
            {
                var formulas = ChromiumMath.All(automation, highlight.Provider);
                var first = ChromiumMath.FirstAtOrAfter(highlight.Pattern, formulas, highlight.Ranges[0].Range);
                var after = ChromiumMath.FirstAtOrAfter(highlight.Pattern, formulas, EndOf(highlight.Ranges[^1].Range));
                said = Saying(said, pageReader, formulas.Take(after).Skip(first));
                phases.Add($"math {pageReader.ElapsedMs} ms");
            }
            return found with
            {
                Selection = SelectionDecision.Read(said),
                Sources = WantsSources
                    ? highlight.Ranges.Select(r => new SourceRun(new SourceHandle(new UiaTextSource(window, highlight.Provider, r.Range)), r.Text)).ToList()
                    : null,
            };
        }

        found = found with { AppName = app };
        if (pid == ownPid) return found with { How = "own window" };
        if (!pointerReadable) return found with { How = "excluded app" };
        var top = Native.RootOf(Native.WindowFromPoint(pointer));
        if (found.Pdf is { } pdf && pdf.Pages.FirstOrDefault(p => p.Rect.Contains(new ScreenPoint(at.x, at.y))).Page is { } pdfPage)
            return PdfAt(automation, found, pdf, pdfPage, under, top);
        // In a web page, a formula, or a picture drawing one, is read from the formula's start.
        var chromium = WebAccessibilityWake.ClassOf(top) == "Chrome_WidgetWin_1";
        var math = chromium ? ChromiumMath.DrawnOrAround(automation, under) : null;
        if (math is null && under.CurrentControlType == UIA_ControlTypeIds.UIA_ImageControlTypeId)
            return found with { How = "pointer on a picture" };
        if (TextPatternOf(automation, math ?? under) is not var (provider, pattern))
            return ChatAt(automation, under, at) is { } chat ? found with { How = "chat", PointerText = chat } : found with { How = "no text interface" };
        IUIAutomationTextRange? point;
        try { point = math is null ? pattern.RangeFromPoint(at) : pattern.RangeFromChild(math); }
        catch (COMException) { point = null; }
        if (point is null) return found with { How = "range from point failed" };
        if (math is null && !OnText(point, at)) return found with { How = "pointer not on text" };

        // From the start of the paragraph on to the end of the document, so that reading can start at a
        // sentence begun before the pointer and go on past it.
        var paragraph = point.Clone();
        paragraph.ExpandToEnclosingUnit(TextUnit.TextUnit_Paragraph);
        var rest = paragraph.Clone();
        rest.MoveEndpointByRange(TextPatternRangeEndpoint_End, pattern.DocumentRange, TextPatternRangeEndpoint_End);
        var before = paragraph.Clone();
        before.MoveEndpointByRange(TextPatternRangeEndpoint_End, point, TextPatternRangeEndpoint_Start);
        var text = rest.GetText(MostFromPointer) ?? "";
        var from = AnchorResolver.Resolve(text, (before.GetText(MostFromPointer) ?? "").Length);
        var own = text[from..];
        if (string.IsNullOrWhiteSpace(own)) return found with { How = "pointer not on text" };
        Took("text");
        var spoken = own;
        if (chromium && paragraph.GetEnclosingElement() is { } block && new ChromiumMath.Reader(automation, block) is { Ready: true } reader)
        {
            spoken = Saying(own, reader, ChromiumMath.From(automation, reader, block).Select(f => f.Element));
            phases.Add($"math {reader.ElapsedMs} ms");
        }
        return found with
        {
            How = "pointer",
            PointerText = spoken,
            Sources = WantsSources ? [new SourceRun(new SourceHandle(new UiaTextSource(top, provider, rest)), own, from)] : null,
        };
    }

    /// <summary>What the focused control tells of its highlight, handed to the selection rule as it is.</summary>
    static (SelectionObservation, Highlight?) Observe(IUIAutomation automation, IUIAutomationElement focused, SelectionObservation seen, tagPOINT at)
    {
        var box = focused.CurrentBoundingRectangle;
        seen = seen with
        {
            FocusedPid = focused.CurrentProcessId,
            IsPassword = focused.CurrentIsPassword != 0,
            // An edit control holds one line; editors of many lines are documents.
            IsSingleLineField = focused.CurrentControlType == UIA_ControlTypeIds.UIA_EditControlTypeId,
            PointerOverFocused = at.x >= box.left && at.x < box.right && at.y >= box.top && at.y < box.bottom,
        };
        if (TextPatternOf(automation, focused) is not var (provider, pattern)) return (seen, null);
        var selected = pattern.GetSelection();
        var ranges = new List<(IUIAutomationTextRange Range, string Text)>();
        bool any = false, unreadable = false;
        for (int i = 0; i < (selected?.Length ?? 0); i++)
        {
            var range = selected!.GetElement(i);
            // An empty range is the caret, not a highlight.
            if (range.CompareEndpoints(TextPatternRangeEndpoint_Start, range, TextPatternRangeEndpoint_End) == 0) continue;
            any = true;
            // A password's text is never asked for.
            if (seen.IsPassword) continue;
            try { if (range.GetText(MostHighlighted) is { } text && !string.IsNullOrWhiteSpace(text)) ranges.Add((range, text)); }
            catch (COMException) { unreadable = true; }
        }
        return (seen with
        {
            HasSelection = any,
            SelectedText = seen.IsPassword || unreadable ? null : string.Join("\n", ranges.Select(r => r.Text)),
            FieldValueLength = seen.IsSingleLineField && !seen.IsPassword
                ? (focused.GetCurrentPattern(UIA_PatternIds.UIA_ValuePatternId) as IUIAutomationValuePattern)?.CurrentValue?.Length
                : null,
        }, new Highlight(provider, pattern, ranges));
    }

    /// <summary>The nearest element, this one or above it, that shares its text, and that text. A
    /// window ends the search, and so do 12 steps, so a tree with no text costs little.</summary>
    static (IUIAutomationElement, IUIAutomationTextPattern)? TextPatternOf(IUIAutomation automation, IUIAutomationElement? e)
    {
        for (int up = 0; up < 12 && e is not null; up++, e = automation.RawViewWalker.GetParentElement(e))
        {
            if (e.GetCurrentPattern(UIA_PatternIds.UIA_TextPatternId) is IUIAutomationTextPattern text) return (e, text);
            if (e.CurrentControlType == UIA_ControlTypeIds.UIA_WindowControlTypeId) break;
        }
        return null;
    }

    /// <summary>Whether the pointer is on the word there: apps answer with the nearest text even over a
    /// margin. An app that gives no boxes is taken at its word; 4 px around a box still count.</summary>
    static bool OnText(IUIAutomationTextRange point, tagPOINT at)
    {
        var word = point.Clone();
        word.ExpandToEnclosingUnit(TextUnit.TextUnit_Word);
        var boxes = word.GetBoundingRectangles();
        if (boxes is not { Length: >= 4 }) return true;
        for (int i = 0; i + 3 < boxes.Length; i += 4)
            if (new ScreenRect(boxes[i] - 4, boxes[i + 1] - 4, boxes[i + 2] + 8, boxes[i + 3] + 8).Contains(new ScreenPoint(at.x, at.y)))
                return true;
        return false;
    }

    /// <summary>
    /// The messages of a chat from the one the pointer is on, as the core's transcript rule picks it: a
    /// list whose items share no text but their names. Null when the pointer is in no list.
    /// </summary>
    static string? ChatAt(IUIAutomation automation, IUIAutomationElement under, tagPOINT at)
    {
        // The pointer's item is the list item nearest the list. At most 8 steps up, so a pointer in no
        // list costs little.
        IUIAutomationElement? list = null, item = null, e = under;
        for (int up = 0; up < 8 && e is not null && list is null; up++)
        {
            var type = e.CurrentControlType;
            if (type == UIA_ControlTypeIds.UIA_ListControlTypeId) { list = e; continue; }
            if (type == UIA_ControlTypeIds.UIA_ListItemControlTypeId) item = e;
            e = automation.RawViewWalker.GetParentElement(e);
        }
        if (list is null) return null;
        var cache = automation.CreateCacheRequest();
        cache.AddProperty(UIA_PropertyIds.UIA_ControlTypePropertyId);
        cache.AddProperty(UIA_PropertyIds.UIA_NamePropertyId);
        cache.AddProperty(UIA_PropertyIds.UIA_BoundingRectanglePropertyId);
        var items = list.FindAllBuildCache(TreeScope.TreeScope_Children, automation.ControlViewCondition, cache);
        var names = new List<string>();
        var isMessage = new List<bool>();
        var frames = new List<ScreenRect?>();
        int? pointed = null;
        for (int i = 0; i < (items?.Length ?? 0); i++)
        {
            var child = items!.GetElement(i);
            var r = child.CachedBoundingRectangle;
            names.Add(child.CachedName?.Trim() ?? "");
            isMessage.Add(child.CachedControlType == UIA_ControlTypeIds.UIA_ListItemControlTypeId && names[^1].Length > 0);
            // An item that a long list hasn't laid out yet has no place on the screen.
            frames.Add(r.right > r.left && r.bottom > r.top ? ScreenRect.FromEdges(r.left, r.top, r.right, r.bottom) : null);
            if (item is not null && automation.CompareElements(child, item) != 0) pointed = i;
        }
        return ChatTranscript.StartItem(isMessage, frames, pointed, new ScreenPoint(at.x, at.y)) is { } start
            ? string.Join("\n", Enumerable.Range(start, names.Count - start).Where(i => isMessage[i]).Select(i => names[i]))
            : null;
    }

    /// <summary>
    /// A PDF page in Edge, from the sentence the pointer is on. Edge gives each line of a page as a
    /// text element of its own, so the lines are joined back into paragraphs.
    /// </summary>
    static TextFound PdfAt(IUIAutomation automation, TextFound found, PdfView pdf, IUIAutomationElement page, IUIAutomationElement under, nint top)
    {
        var runs = Runs(automation, page);
        var pointed = runs.FindIndex(r => automation.CompareElements(r, under) != 0);
        if (pointed < 0) return found with { How = "pointer not on text" };
        var lines = runs.Select(r => r.CachedName).ToList();
        var text = JoinPdfRuns(lines, pointed, out var start);
        var from = AnchorResolver.Resolve(text, start);
        if (string.IsNullOrWhiteSpace(text[from..])) return found with { How = "pointer not on text" };
        // Words are looked for from the first line of the pointer's paragraph, where reading starts.
        var first = pointed;
        while (first > 0 && TextSegmenter.IsHardWrap(lines[first - 1].Trim(), lines[first].Trim())) first--;
        var pattern = pdf.Document.GetCurrentPattern(UIA_PatternIds.UIA_TextPatternId) as IUIAutomationTextPattern;
        return found with
        {
            How = "pdf",
            PointerText = text[from..],
            Sources = WantsSources
                ? runs.Skip(first).Select(r => new SourceRun(new SourceHandle(new UiaTextSource(top, pdf.Document, pattern?.RangeFromChild(r))), r.CachedName)).ToList()
                : null,
        };
    }

    /// <summary>A PDF page's text runs in reading order, as Edge gives them: a text element for each line.</summary>
    public static List<string> PdfRuns(IUIAutomation automation, IUIAutomationElement page) => Runs(automation, page).Select(r => r.CachedName).ToList();

    static List<IUIAutomationElement> Runs(IUIAutomation automation, IUIAutomationElement page)
    {
        var cache = automation.CreateCacheRequest();
        cache.AddProperty(UIA_PropertyIds.UIA_NamePropertyId);
        var texts = page.FindAllBuildCache(TreeScope.TreeScope_Descendants,
            automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, UIA_ControlTypeIds.UIA_TextControlTypeId), cache);
        var runs = new List<IUIAutomationElement>();
        // Blank runs hold no words.
        for (int i = 0; i < (texts?.Length ?? 0); i++)
            if (texts!.GetElement(i) is var run && !string.IsNullOrWhiteSpace(run.CachedName)) runs.Add(run);
        return runs;
    }

    /// <summary>
    /// A PDF page's runs as text: a run that carries on the line before it (the core's wrap rule) is
    /// joined to it, and any other starts a paragraph. <paramref name="start"/> is where run
    /// <paramref name="run"/> begins in the text.
    /// </summary>
    public static string JoinPdfRuns(List<string> runs, int run, out int start)
    {
        var paragraphs = new List<string>();
        start = 0;
        for (int i = 0; i < runs.Count; i++)
        {
            var line = runs[i].Trim();
            if (line.Length == 0) continue;
            if (paragraphs.Count > 0 && TextSegmenter.IsHardWrap(paragraphs[^1], line))
                paragraphs[^1] = TextSegmenter.JoinWrappedLines(paragraphs[^1], line);
            else paragraphs.Add(line);
            // A joined line keeps all its letters, at the end of its paragraph.
            if (i == run) start = paragraphs.Sum(p => p.Length + 1) - 1 - line.Length;
        }
        return string.Join("\n", paragraphs);
    }

    /// <summary>
    /// Whether the person is typing: the focus, in the app in front, is a text field or an editor that
    /// takes typing. The hold key then types instead of reading.
    /// </summary>
    public static bool ShouldType(IUIAutomation automation, int foregroundPid)
    {
        var focused = automation.GetFocusedElement();
        if (focused is null || focused.CurrentProcessId != foregroundPid) return false;
        var type = focused.CurrentControlType;
        // A document takes typing only where its value can be written, so a web page being read doesn't.
        return type == UIA_ControlTypeIds.UIA_EditControlTypeId
            || type == UIA_ControlTypeIds.UIA_DocumentControlTypeId
               && focused.GetCurrentPattern(UIA_PatternIds.UIA_ValuePatternId) is IUIAutomationValuePattern { CurrentIsReadOnly: 0 };
    }

    /// <summary>The text with its formulas said as words, where the page tells them through IAccessible2.</summary>
    static string Saying(string text, ChromiumMath.Reader reader, IEnumerable<IUIAutomationElement> formulas) =>
        FormulaHighlight.Saying(text, formulas.Select(reader.Read).OfType<ChromiumMath.Found>().Select(f => f.ForText).ToList());

    static IUIAutomationTextRange EndOf(IUIAutomationTextRange range)
    {
        var end = range.Clone();
        end.MoveEndpointByRange(TextPatternRangeEndpoint_Start, range, TextPatternRangeEndpoint_End);
        return end;
    }

    /// <summary>The top-level window an element is in: the first window handle up its ancestry.</summary>
    static nint WindowOf(IUIAutomation automation, IUIAutomationElement? e)
    {
        while (e is not null && e.CurrentNativeWindowHandle == 0) e = automation.RawViewWalker.GetParentElement(e);
        return e is null ? 0 : Native.RootOf(e.CurrentNativeWindowHandle);
    }
}
