namespace Nordaren.Core;

// One piece of text to speak: the text as shown, the text as spoken, and the
// block it belongs to.
public sealed record SpeechChunk(string Text, string Spoken, int Block = 0);
