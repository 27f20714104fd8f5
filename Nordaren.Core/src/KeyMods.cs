namespace Nordaren.Core;

/// <summary>
/// Modifier keys held with the reading key. Kept in settings as a number, so the bits are fixed.
/// </summary>
[Flags]
public enum KeyMods
{
    None = 0,
    Ctrl = 1,
    Alt = 2,
    Shift = 4,
    Win = 8,
}
