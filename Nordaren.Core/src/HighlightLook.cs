namespace Nordaren.Core;

/// <summary>
/// The colour that marks highlighted text in a capture.
/// </summary>
public enum HighlightLook
{
    // First, so that an unset look searches every colour.
    Unknown,
    // The light blue laid over selected text, as Edge's PDF viewer draws it.
    SelectionBlue,
    // A highlighter's yellow behind the text.
    MarkerYellow,
}
