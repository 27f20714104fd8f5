namespace Nordaren.Core;

/// <summary>What a Mark came from: its text, and the source runs behind it.</summary>
public sealed record MarkSource(string Text, IReadOnlyList<SourceRun> Sources)
{
    // The parts of a picture. Null means "not a picture".
    public List<MarkBlock>? Blocks { get; init; }

    /// <summary>The chunks of a Text, by paragraph, with Blocks counted from zero across the Text.</summary>
    public static List<SpeechChunk> Chunks(string text) =>
        TextSegmenter.Paragraphs(text)
            .SelectMany((p, i) => TextSegmenter.Chunks(p, 320).Select(c => c with { Block = i }))
            .ToList();

    /// <summary>The beginning of a Text too big to read in one piece, and how to get the rest.</summary>
    /// <remarks>
    /// The head is chunked at once; the rest only when asked for. Numbering is that of
    /// Chunks.
    /// </remarks>
    public static (List<SpeechChunk> Chunks, Func<List<SpeechChunk>>? MoreLater) ChunksInTwo(
        string text, int firstPart = 3000)
    {
        var cut = TextSegmenter.ParagraphCut(text, firstPart);
        // When the cut reaches the end, the whole text fits in the first part, so it is chunked at
        // once and no MoreLater is returned.
        if (cut >= text.Length) return (Chunks(text), null);

        // The head's paragraphs are kept because their count is the first block number of the
        // rest.
        var head = TextSegmenter.Paragraphs(text[..cut]);
        // The rest is only captured here; it is split into paragraphs and chunked the first time
        // MoreLater is called, and again on every later call.
        var rest = text[cut..];
        // Head and rest are split at a paragraph boundary, so the rest's block numbers start at
        // head.Count and match what Chunks(text) would give for the whole text.
        return (
            head.SelectMany((p, i) => TextSegmenter.Chunks(p, 320).Select(c => c with { Block = i })).ToList(),
            () => TextSegmenter.Paragraphs(rest)
                .SelectMany((p, i) => TextSegmenter.Chunks(p, 320).Select(c => c with { Block = head.Count + i }))
                .ToList());
    }

    /// <summary>The chunks of a picture's blocks. Numbering continues past
    /// the blocks already read.</summary>
    public static List<SpeechChunk> Chunks(IEnumerable<MarkBlock> blocks, int first = 0) =>
        blocks.SelectMany((b, i) => TextSegmenter.Chunks(b.Text, 320).Select(c => c with { Block = first + i }))
            .ToList();

    /// <summary>A picture's blocks as one Mark source: the texts joined by lines, the runs
    /// flattened, and the blocks kept.</summary>
    public static MarkSource FromPicture(IReadOnlyList<MarkBlock> blocks) => new(
        string.Join("\n", blocks.Select(b => b.Text)),
        blocks.SelectMany(b => b.Runs).ToList())
    { Blocks = [.. blocks] };

    /// <summary>Reading blocks as Mark blocks; a block without runs gets none.</summary>
    public static List<MarkBlock> PictureBlocks(IEnumerable<ReadingBlock> blocks) =>
        blocks.Select(b => new MarkBlock(b.Text, b.Runs ?? [])).ToList();

    /// <summary>
    /// A picture is marked by Blocks being set, even to an empty list; only null means a plain
    /// text.
    /// </summary>
    public bool Picture => Blocks != null;
}

/// <summary>One readable block of a picture: its text, and where its letters came from.</summary>
public sealed record MarkBlock(string Text, IReadOnlyList<SourceRun> Runs);

/// <summary>A stretch of text taken from one source element.</summary>
public sealed record SourceRun(SourceHandle Handle, string Text, int Base = 0, bool WholeElement = false);

/// <summary>The part of a word that lies in one run.</summary>
public readonly record struct WordPiece(int Run, Range16 Range);

/// <summary>A word, and the pieces of runs it is made of.</summary>
public sealed record WordSpot(Range16 Word, IReadOnlyList<WordPiece> Pieces);
