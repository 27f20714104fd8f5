namespace Nordaren;

/// <summary>
/// Where a reading is: Idle → Preparing (finding the text and making the first speech) →
/// Speaking ⇄ Paused → Idle.
/// </summary>
internal enum ReadingState
{
    Idle,
    Preparing,
    Speaking,
    Paused,
}
