namespace Nordaren.Core;

/// <summary>
/// What a block of screen text is.
/// </summary>
public enum BlockRole
{
    Paragraph,
    Heading,
}
