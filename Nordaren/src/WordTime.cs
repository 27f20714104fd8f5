using Nordaren.Core;

namespace Nordaren;

/// <summary>
/// When a word starts, in seconds into its sentence's audio, and where it is in the spoken text.
/// Lists of them are kept by start time.
/// </summary>
internal readonly record struct WordTime(double Seconds, Range16 Spoken);
