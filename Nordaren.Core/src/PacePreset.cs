namespace Nordaren.Core;

/// <summary>
/// Speaking paces, slowest first. Names are kept in settings and values are slider positions, so
/// neither may change.
/// </summary>
public enum PacePreset
{
    Slow,
    Normal,
    Fast,
    Faster,
    VeryFast,
    Maximum,
    Rapid,
    Fastest,
}
