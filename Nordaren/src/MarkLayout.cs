using Interop.UIAutomationClient;
using Nordaren.Core;

namespace Nordaren;

/// <summary>What the page looks like at one instant: its window, the element clipping the text, and a
/// few ranges of the page's own words. Two captures can be compared to ask whether the page moved
/// between them.</summary>
internal sealed class MarkProbes
{
    /// <summary>
    /// Zero until a text source is found; a zero window gives a null rectangle in the signature.
    /// </summary>
    public nint Window = 0;
    public IUIAutomationElement Element = null;
    public readonly List<IUIAutomationTextRange> Places = new();
}

internal sealed class MarkLayout
{
    /// <summary>Per within-sentence word index: the visible parts of its pieces, on screen;
    /// the overlay clips to <see cref="Page"/>. Empty where it wasn't findable.</summary>
    public List<List<ScreenRect>> Words { get; } = new();
    /// <summary>The word's rectangles as the page reported them, before clipping to what is visible.</summary>
    public List<List<ScreenRect>> Whole { get; } = new();
    /// <summary>The visible parts of the words alone, as visual lines.</summary>
    public List<ScreenRect> Lines { get; set; } = new();
    /// <summary>
    /// Intersection of the window's rectangle and the clipping element's rectangle; null when they
    /// don't overlap, so nothing is drawn.
    /// </summary>
    public ScreenRect? Page { get; set; }
    public nint Window { get; set; }
    public ScreenRect? WindowBounds { get; set; }
    /// <summary>
    /// Moved counts words found at their expected offset, Searched those found only by the bounded
    /// onward search.
    /// </summary>
    public int Moved, Searched;
    /// <summary>What the page looked like when this was built, for comparing with a later capture.</summary>
    public IReadOnlyList<ScreenRect?> Signature { get; set; } = Array.Empty<ScreenRect?>();
    /// <summary>
    /// Holds the window, the clipping element and at most the first and last placed ranges.
    /// </summary>
    public MarkProbes Probes { get; } = new();
    /// <summary>Why words weren't placed, counted by reason.</summary>
    public Dictionary<string, int> Misses { get; } = new();
}
