using System;
using System.Collections.Generic;

namespace Nordaren.Core;

/// <summary>
/// Writing found by OCR, with the precision of the anchor and the bounds of the block it falls in.
/// </summary>
public sealed record OcrReadingResult(
    List<ReadingBlock> Blocks,
    AnchorPrecision Precision,
    ScreenRect AnchorBlockBounds);

/// <summary>
/// Thrown when a reading fails; carries the problem.
/// </summary>
public sealed class ReadingException : Exception
{
    /// <summary>
    /// Holds the problem that stopped the reading, for the caller to act on rather than the message
    /// text.
    /// </summary>
    public ReadingProblem Problem { get; }

    public ReadingException(ReadingProblem problem) => Problem = problem;
}
