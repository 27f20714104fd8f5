using Interop.UIAutomationClient;

namespace Nordaren;

/// <summary>
/// Where a run of the text read lives in the app, so its words can be found on the screen again:
/// the top-level window, the element whose bounds clip the text, and a range whose start is the run's
/// offset 0. Compared by reference: each run has its own.
/// </summary>
internal sealed class UiaTextSource(nint window, IUIAutomationElement clip, IUIAutomationTextRange? range)
{
    public nint Window { get; } = window;
    public IUIAutomationElement Clip { get; } = clip;
    public IUIAutomationTextRange? Range { get; } = range;
}
