namespace Nordaren.Core;

/// <summary>
/// How closely the start of a screen reading matches the point: on a word, a line, a block, or only
/// the block nearest to it.
/// </summary>
public enum AnchorPrecision
{
    Word,
    Line,
    Block,
    Nearest,
}
