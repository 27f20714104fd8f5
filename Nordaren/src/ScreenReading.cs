using System.Diagnostics;
using System.Runtime.InteropServices;
using Interop.UIAutomationClient;
using Nordaren.Core;

namespace Nordaren;

/// <summary>
/// Reads text with built-in Windows OCR when a control exposes no text interface. Captures the
/// window on its own screen and leaves out whatever covers it.
/// </summary>
internal static class ScreenReading
{
    private const uint GA_ROOT = 2;
    private const uint GW_HWNDPREV = 3;
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const int DWMWA_CLOAKED = 14;

    internal static bool Enabled = true;

    /// <summary>Causes Uia.Find declines that a screen read may retry.</summary>
    private static readonly HashSet<string> Rescued = new()
    {
        "pointer on a picture",
        "no text interface",
        "pointer not on text",
        "range from point failed"
    };

    /// <summary>UIA control types of interface: button, split button, check box, radio button,
    /// edit, combo box, tool bar, menu bar, slider, spinner, scroll bar, title bar, tab item.</summary>
    private static readonly int[] ControlTypes =
        { 50000, 50031, 50002, 50013, 50004, 50003, 50021, 50010, 50015, 50016, 50014, 50037, 50019 };

    public static bool MayRescue(TextFound found) =>
        Enabled && found is { Selection.Outcome: SelectionOutcome.UseCursor, PointerText: null, Docs: null } &&
        Rescued.Contains(found.How);

    /// <summary>The window under the pointer and what must stay out of its reading: whatever
    /// covers it (apps can draw over browsers and PDF readers) and, for a PDF reader, everywhere
    /// outside the page's view.</summary>
    public static ScreenTarget? Target(Native.POINT pointer, int ownPid, PdfView? pdf)
    {
        // The root ancestor is taken so that the whole top-level window is captured and checked
        // against the windows above it, not a child control.
        var window = GetAncestor(WindowFromPoint(pointer), GA_ROOT);
        if (window == 0)
        {
            return null;
        }

        GetWindowThreadProcessId(window, out var processId);
        var pid = (int)processId;
        // The app's own windows are never read, and windows with no process id are skipped.
        if (pid == 0 || pid == ownPid)
        {
            return null;
        }

        var app = Uia.AppName(pid);
        if (Uia.IsExcluded(app))
        {
            return null;
        }

        var at = new ScreenPoint(pointer.X, pointer.Y);
        // The capture is limited to the pointer's monitor, so a window spanning screens is read
        // only on the screen under the pointer.
        var area = WindowRect(window).Intersect(MonitorRect(pointer));
        // Over a PDF page, read only the page's view.
        if (pdf is not null && pdf.Viewport.Contains(at))
        {
            area = area.Intersect(pdf.Viewport);
        }

        // The area must be at least 40 by 16 px and still contain the pointer after clipping.
        // Otherwise there is nothing at the pointer to read.
        if (area.Width < 40 || area.Height < 16 || !area.Contains(at))
        {
            return null;
        }

        return new ScreenTarget(window, pid, app, area, CoveredParts(window, area));
    }

    /// <summary>Screen rectangles of the interface controls in the window, asked from UIA;
    /// controls of 40% of the area or more are left out.</summary>
    public static List<ScreenRect> Controls(IUIAutomation automation, ScreenTarget target)
    {
        var result = new List<ScreenRect>();
        try
        {
            var element = automation.ElementFromHandle(target.Window);
            if (element is null)
            {
                return result;
            }

            var request = automation.CreateCacheRequest();
            request.AddProperty(UIA_PropertyIds.UIA_BoundingRectanglePropertyId);
            var conditions = ControlTypes.Select(type => automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, type)).ToArray();
            var found = element.FindAllBuildCache(TreeScope.TreeScope_Descendants,
                automation.CreateOrConditionFromArray(conditions), request);
            // Controls covering 40% or more of the area are probably containers or big edit
            // surfaces holding the content itself. Removing their text would remove the text being
            // read.
            var limit = target.Area.Width * target.Area.Height * 0.4;
            for (var i = 0; i < (found?.Length ?? 0); i += 1)
            {
                var box = found!.GetElement(i).CachedBoundingRectangle;
                // Control bounds are clipped to the area, so only the visible part of a control is
                // compared with the 40% limit.
                var control = ScreenRect.FromEdges(box.left, box.top, box.right, box.bottom).Intersect(target.Area);
                if (!control.IsEmpty && control.Width * control.Height < limit)
                {
                    result.Add(control);
                }
            }
        }
        catch (Exception exception) when (exception is COMException or UnauthorizedAccessException
            or TimeoutException or InvalidOperationException)
        {
            Log.Info("screen: controls lookup failed: " + exception.GetType().Name);
        }

        return result;
    }

    /// <summary>Text of the paragraph at the point, or why there is none. Picture marks are
    /// recorded only when <paramref name="keepSources"/> is set.</summary>
    public static async Task<(string? Text, string? Problem, ScreenRest? RestOfWindow, List<MarkBlock>? Pictures)>
        ReadAsync(ScreenTarget target, Task<List<ScreenRect>> controls, Native.POINT pointer, bool keepSources = false)
    {
        if (ScreenOcr.Engine is null)
        {
            return (null, "no ocr language", null, null);
        }

        var order = new ReadingOrderEngine.Config { KeepSources = keepSources };
        var area = target.Area;
        var at = new ScreenPoint(pointer.X, pointer.Y);

        // A long window: first read only a band around the pointer; if it reads as one column,
        // keep the blocks that end well inside the band and leave the rest for later.
        var bandTop = Math.Max(area.MinY, pointer.Y - 60);
        var bandBottom = Math.Min(area.MaxY, pointer.Y + 300);
        // The band is tried only when more than 60 px of the area lie below it. In a shorter
        // window one full read is about as cheap and leaves nothing for later.
        if (area.MaxY - bandBottom > 60)
        {
            var part = ScreenRect.FromEdges(area.MinX, bandTop, area.MaxX, bandBottom);
            var read = await RecognizeAsync(target, part, controls, "band");
            if (read is var (band, _, _) && ReadingOrderEngine.IsSingleColumn(band))
            {
                try
                {
                    var result = ReadingOrderEngine.Read(band, at, order);
                    // Blocks that end within 24 px of the band's bottom edge may be cut off by it,
                    // so only blocks ending above that margin are kept. TakeWhile stops at the
                    // first such block, so later blocks are dropped even if they would fit.
                    var own = result.Blocks.TakeWhile(block => block.Bounds.MaxY < bandBottom - 24).ToList();
                    if (own.Count > 0)
                    {
                        return (
                            string.Join("\n", own.Select(block => block.Text)), "screen (ocr)",
                            new ScreenRest(target, own[^1].Bounds.MaxY + 1, result.AnchorBlockBounds, read!.Value.Controls, keepSources),
                            Kept(own, read!.Value.Pixels, keepSources));
                    }
                }
                catch (ReadingException)
                {
                }
            }
        }

        // This is reached when the band was skipped, did not read as one column, kept no block, or
        // threw ReadingException. The whole area is then read again and no rest is returned.
        ValueTuple<List<OcrLine>, List<ScreenRect>, PixelBuffer>? whole = await RecognizeAsync(target, area, controls, "window");
        if (whole is not var (lines, interfaceRects, pixels))
        {
            return (null, "screen reading failed", null, null);
        }

        try
        {
            var result = ReadingOrderEngine.Read(lines, at, order);
            return (string.Join("\n", result.Blocks.Select(block => block.Text)),
                "screen (ocr)", null, Kept(result.Blocks, pixels, keepSources));
        }
        catch (ReadingException exception)
        {
            // BetweenColumns is reported on its own. Any other reading problem is reported as the
            // pointer not being on text.
            return (null, exception.Problem == ReadingProblem.BetweenColumns
                ? "between columns" : "pointer not on text", null, null);
        }
    }

    private static List<MarkBlock>? Kept(IEnumerable<ReadingBlock> blocks, PixelBuffer pixels, bool keep)
    {
        if (!keep)
        {
            return null;
        }

        var pictures = MarkSource.PictureBlocks(blocks);
        ScreenOcr.Stamp(pictures, pixels);
        return pictures;
    }

    /// <summary>The rest of the paragraph: a read of the window below the text found before,
    /// continued in that block's column.</summary>
    public static async Task<(string? Text, List<MarkBlock>? Pictures)> ReadRestAsync(ScreenRest rest)
    {
        var area = rest.Target.Area;
        var part = ScreenRect.FromEdges(area.MinX, rest.Top, area.MaxX, area.MaxY);
        // A strip of 8 px or less below the text found earlier is too short to hold a line, so it
        // is not captured.
        if (part.Height <= 8)
        {
            return (null, null);
        }

        var read = await RecognizeAsync(rest.Target, part, Task.FromResult(rest.Controls), "rest");
        if (read is not var (lines, _, pixels))
        {
            return (null, null);
        }

        // Continue in the column of the block found before.
        var blocks = ReadingOrderEngine.ContinuationBlocks(lines, rest.Top, rest.Column, new ReadingOrderEngine.Config
            { KeepSources = rest.KeepSources });
        return blocks.Count == 0
            ? (null, null)
            : (string.Join("\n", blocks.Select(block => block.Text)), Kept(blocks, pixels, rest.KeepSources));
    }

    private static async Task<(List<OcrLine> Lines, List<ScreenRect> Controls, PixelBuffer Pixels)?> RecognizeAsync(
        ScreenTarget target, ScreenRect part, Task<List<ScreenRect>> controls, string what)
    {
        var watch = Stopwatch.StartNew();
        List<OcrLine> lines;
        PixelBuffer pixels;
        try
        {
            (lines, pixels) = await ScreenOcr.RecognizeAsync(part);
        }
        catch (Exception exception)
        {
            Log.Error("screen ocr", exception);
            return null;
        }

        var ocrMs = watch.ElapsedMilliseconds;

        List<ScreenRect> interfaceRects;
        try
        {
            // The controls task is awaited only after OCR, so the UIA lookup can run alongside
            // recognition. If it faults, the reading goes ahead with no control rectangles instead
            // of failing.
            interfaceRects = await controls;
        }
        catch (Exception exception)
        {
            Log.Error("screen controls", exception);
            interfaceRects = new List<ScreenRect>();
        }

        // Covered lines are removed before interface text, so the log counts each dropped line
        // once, against the first rule that removed it.
        var uncovered = Uncovered(lines, target.Covered);
        var content = ReadingOrderEngine.RemovingInterfaceText(uncovered, interfaceRects);
        Log.Info($"screen: {what}: {lines.Count} lines in {ocrMs} ms " +
            $"({lines.Count - uncovered.Count} covered, {uncovered.Count - content.Count} on {interfaceRects.Count} controls); " +
            $"{part.MinX:0},{part.MinY:0}-{part.MaxX:0},{part.MaxY:0}");
        return (content, interfaceRects, pixels);
    }

    internal static List<OcrLine> Uncovered(IEnumerable<OcrLine> lines, IReadOnlyList<ScreenRect> covered) =>
        lines.Where(l => !covered.Any(r => r.Contains(new ScreenPoint(l.Rect.MidX, l.Rect.MidY)))).ToList();

    /// <summary>Parts of the area covered by the windows above it: visible, not minimized, not
    /// cloaked and not click-through.</summary>
    private static List<ScreenRect> CoveredParts(nint window, ScreenRect area)
    {
        var covered = new List<ScreenRect>();
        var above = GetWindow(window, GW_HWNDPREV);
        // The walk goes up the z-order from the target window. It is capped at 500 steps so a very
        // deep or changing window stack cannot stall the read.
        for (var step = 0; above != 0 && step < 500; above = GetWindow(above, GW_HWNDPREV), step += 1)
        {
            if (IsWindowVisible(above) && !IsIconic(above) && !Cloaked(above) &&
                (Native.GetWindowLongPtr(above, Native.GWL_EXSTYLE) & Native.WS_EX_TRANSPARENT) == 0)
            {
                var part = WindowRect(above).Intersect(area);
                if (!part.IsEmpty)
                {
                    covered.Add(part);
                }
            }
        }

        return covered;
    }

    private static ScreenRect WindowRect(nint window)
    {
        // The DWM extended frame bounds leave out the invisible resize border that GetWindowRect
        // includes. GetWindowRect is used only when the DWM call fails. If both fail, the empty
        // default rect makes the target too small and it is declined.
        if (DwmGetWindowAttribute(window, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT rect,
            Marshal.SizeOf<RECT>()) != 0 && !GetWindowRect(window, out rect))
        {
            return default;
        }

        return ScreenRect.FromEdges(rect.Left, rect.Top, rect.Right, rect.Bottom);
    }

    private static ScreenRect MonitorRect(Native.POINT pointer)
    {
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(MonitorFromPoint(pointer, MONITOR_DEFAULTTONEAREST), ref info))
        {
            // No monitor answers for the point: leave the area bounded by the window alone.
            return new ScreenRect(-100000, -100000, 200000, 200000);
        }

        return ScreenRect.FromEdges(info.rcMonitor.Left, info.rcMonitor.Top, info.rcMonitor.Right, info.rcMonitor.Bottom);
    }

    /// <summary>A window hidden by program switchers and virtual desks without leaving the stack.</summary>
    private static bool Cloaked(nint window) =>
        DwmGetWindowAttribute(window, DWMWA_CLOAKED, out int reason, sizeof(int)) == 0 && reason != 0;

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(Native.POINT point);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint window, uint flags);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint window, uint command);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint pid);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint window);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint window, out RECT rect);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(Native.POINT point, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint window, int attribute, out RECT value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);

    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
