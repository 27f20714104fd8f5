namespace Nordaren.Core;

/// <summary>
/// Highlighted text seen on one line: whole words with no region, or the part of a word cut by
/// the highlight's edge, with the region to read again. Line is the index of its line among those searched.
/// </summary>
public sealed record HighlightPart(string Text, ScreenRect? Region, int Line);
