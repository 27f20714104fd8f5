using System.Collections.Generic;

namespace Nordaren.Core;

/// <summary>
/// One OCR writing block the pointer can be on: its text, what it is, its screen rectangle,
/// its order in the recognizer's result, and optionally its source runs.
/// </summary>
public sealed record ReadingBlock(
    string Text,
    BlockRole Role,
    ScreenRect Bounds,
    int SourceOrder,
    IReadOnlyList<SourceRun>? Runs = null);
