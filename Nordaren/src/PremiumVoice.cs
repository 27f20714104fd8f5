namespace Nordaren;

/// <summary>
/// A voice someone picks in the premium voice window: an id, a name, how it sounds, and a short
/// clip of it so the pick isn't a guess.
/// </summary>
internal sealed record PremiumVoice(string Id, string Name, string Detail, string? PreviewUrl)
{
    /// <summary>
    /// The name without the description after the dash, for tight spaces like rows and the
    /// status line.
    /// </summary>
    public string Short => Name.Split(" - ")[0];
}
