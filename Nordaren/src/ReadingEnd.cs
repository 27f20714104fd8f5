namespace Nordaren;

/// <summary>
/// How a reading ended: only Finished counts a queued item as listened.
/// </summary>
internal enum ReadingEnd
{
    /// <summary>Everything was read.</summary>
    Finished,
    /// <summary>The person stopped it.</summary>
    Stopped,
    /// <summary>Dropped quietly, as when nothing was found or a newer press overtook it.</summary>
    Cancelled,
    /// <summary>Making or playing the speech failed.</summary>
    Failed,
}
