namespace Nordaren.Core;

/// <summary>
/// What to do with the selection: read from the pointer, read the selection, or refuse.
/// </summary>
public enum SelectionOutcome
{
    // First, so that a default decision reads from the pointer.
    UseCursor,
    ReadSelection,
    RefusePassword,
    RefuseUnreadable,
}
