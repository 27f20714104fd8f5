namespace Nordaren.Core;

/// <summary>
/// Why a reading of screen text failed.
/// </summary>
public enum ReadingProblem
{
    // First, so that an unset problem never reads as a gap between columns.
    NotOnText,
    NoBoxAtPointer,
    BetweenColumns,
}
