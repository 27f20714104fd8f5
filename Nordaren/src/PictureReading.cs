using Nordaren.Core;

namespace Nordaren;

/// <summary>
/// Text read from a picture of a window: the window, so its words can be marked over it, and the
/// blocks that place each word.
/// </summary>
internal sealed record PictureReading(nint Window, List<MarkBlock> Blocks);
