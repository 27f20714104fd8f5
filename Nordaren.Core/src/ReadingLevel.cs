namespace Nordaren.Core;

/// <summary>
/// Where a run of a screen line starts in that line's own text, given as a run's Base.
/// </summary>
public static class ReadingLevel
{
    /// <summary>The head of the line: a run holding a whole line starts at offset 0 of it.</summary>
    public const int Header = 0;
}
