using Nordaren.Core;

namespace Nordaren;

/// <summary>
/// What a lookup found to read, and how. Each later step (the Docs page, the PDF highlight, the
/// screen) hands on a copy with its own findings.
/// </summary>
internal sealed record TextFound
{
    /// <summary>How the text was found, or why none was ("pointer", "highlight", "no text interface"…).
    /// Callers choose their message by it, so these words stay as they are.</summary>
    public string How { get; init; } = "";

    /// <summary>The process name of the app read from; it stands for the app in stats and voices.</summary>
    public string AppName { get; init; } = "";

    /// <summary>What to do with the highlight; the default reads from the pointer.</summary>
    public SelectionDecision Selection { get; init; }

    /// <summary>The text from where reading starts at the pointer, when there is some.</summary>
    public string? PointerText { get; init; }

    /// <summary>Where the text read came from in the app, for lighting up its words; only while words
    /// are lit up.</summary>
    public IReadOnlyList<SourceRun>? Sources { get; init; }

    /// <summary>A Google Docs page, which is read from the screen instead.</summary>
    public DocsPage? Docs { get; init; }

    /// <summary>A PDF open in Edge in front, whose highlight may be looked for on the screen.</summary>
    public PdfView? Pdf { get; init; }

    /// <summary>Text read from a picture of the window, with where its words are.</summary>
    public PictureReading? Picture { get; init; }

    /// <summary>How long each step of the lookup took, for the log.</summary>
    public string Phases { get; init; } = "";
}
