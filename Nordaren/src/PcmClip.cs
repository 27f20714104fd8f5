using NAudio.Wave;

namespace Nordaren;

/// <summary>
/// A sentence's audio as 16-bit PCM, with the times of its words when the voice gave them.
/// </summary>
internal sealed record PcmClip(WaveFormat Format, byte[] Data, IReadOnlyList<WordTime>? Words);
