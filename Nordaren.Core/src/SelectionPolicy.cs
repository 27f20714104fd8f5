namespace Nordaren.Core;

/// <summary>
/// What the user's selection at the cursor looks like, for the reader to act on.
///
/// A single-line edit box that was just focused often reports its whole value as selected,
/// although the user selected nothing. Reading that as a selection would read the whole box, so
/// such a selection is left to the cursor.
///
/// The answer is scoped to the process that owns the foreground window, and discarded when the
/// focused control belongs to another process or its process could not be read.
///
/// Pure policy: identifiers in, a decision out.
/// </summary>
public sealed record SelectionObservation
{
    /// <summary>The process that owns the foreground window.</summary>
    public int ForegroundPid { get; init; }

    /// <summary>The focused application's pid, when it could be read.</summary>
    public int? FocusedPid { get; init; }

    /// <summary>The control is a password field: never read it.</summary>
    public bool IsPassword { get; init; }

    /// <summary>The selected text, or null when it could not be read.</summary>
    public string? SelectedText { get; init; }

    /// <summary>
    /// There is a selection at all, whether or not its text could be read.
    /// Separate from <see cref="SelectedText"/>.
    /// </summary>
    public bool HasSelection { get; init; }

    /// <summary>A single-line edit box (a text field) rather than a wide editor.</summary>
    public bool IsSingleLineField { get; init; }

    /// <summary>How much text the field holds, when it could be read.</summary>
    public int? FieldValueLength { get; init; }

    /// <summary>The pointer is resting over the focused control.</summary>
    public bool PointerOverFocused { get; init; }

    /// <summary>
    /// The selection on this single-line field looks like the automatic selection a field gets
    /// when it is focused, not a selection the user made: the whole field is selected and the
    /// pointer is not over it.
    /// </summary>
    public bool LooksLikeAutomaticFieldSelection =>
        IsSingleLineField && !PointerOverFocused
        && FieldValueLength is > 0
        && SelectedText is not null
        && SelectedText.Length >= FieldValueLength;
}

/// <summary>
/// A decision is one of the outcomes, carrying text only when the outcome is to read the selection.
/// </summary>
public readonly record struct SelectionDecision(
    SelectionOutcome Outcome,
    string? Text = null)
{
    public static readonly SelectionDecision UseCursor =
        new(SelectionOutcome.UseCursor);

    public static SelectionDecision Read(string text) => new(SelectionOutcome.ReadSelection, text);
}

public static class SelectionPolicy
{
    /// <summary>
    /// The order matters: the process check comes first so a password or selection from another
    /// process is never acted on, and the password check comes before any text is read.
    /// </summary>
    public static SelectionDecision Decide(SelectionObservation o)
    {
        // The focused control's process is unknown or is not the foreground one: its answer
        // cannot be trusted.
        if (o.FocusedPid is not { } pid || pid != o.ForegroundPid)
            return SelectionDecision.UseCursor;

        // A password field is never read: with a selection the user is told why, and without one
        // the reading falls back to the cursor as usual.
        if (o.IsPassword)
            return o.HasSelection
                ? new SelectionDecision(SelectionOutcome.RefusePassword)
                : SelectionDecision.UseCursor;

        // A just-focused edit box with its whole value selected: not a user selection.
        if (o.LooksLikeAutomaticFieldSelection)
            return SelectionDecision.UseCursor;

        // Whitespace-only text counts as nothing selected, so it falls through to the unreadable
        // check or the cursor rather than reading silence.
        if (!string.IsNullOrWhiteSpace(o.SelectedText))
            return SelectionDecision.Read(o.SelectedText);

        // There is a selection, but its text could not be read.
        if (o.HasSelection && o.SelectedText is null)
            return new SelectionDecision(SelectionOutcome.RefuseUnreadable);

        // No selection, or an empty or blank one whose text was read: read at the cursor.
        return SelectionDecision.UseCursor;
    }
}
