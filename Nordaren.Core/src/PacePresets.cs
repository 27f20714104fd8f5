namespace Nordaren.Core;

/// <summary>
/// Named speaking-pace presets and the speeds they map to.
/// </summary>
public static class PacePresets
{
    /// <summary>Slowest to fastest, in the order shown in the menu.</summary>
    public static readonly PacePreset[] All = Enum.GetValues<PacePreset>();

    /// <summary>Label shown for the preset.</summary>
    public static string Label(this PacePreset p) => p switch
    {
        PacePreset.Slow => "Slow",
        PacePreset.Normal => "Normal",
        PacePreset.Fast => "Fast",
        PacePreset.Faster => "Faster",
        PacePreset.VeryFast => "Very Fast",
        PacePreset.Maximum => "Super Fast",
        PacePreset.Rapid => "Rapid",
        PacePreset.Fastest => "Fastest",
        _ => p.ToString(),
    };

    /// <summary>
    /// The rate handed to a Windows voice: the preset's speed, except for Slow, which is 0.7.
    /// </summary>
    public static double WindowsRate(this PacePreset p) => p == PacePreset.Slow ? 0.7 : p.SpeedMultiplier();

    /// <summary>
    /// The single speed value every pace preset maps to.
    /// </summary>
    public static double SpeedMultiplier(this PacePreset p) => p switch
    {
        PacePreset.Slow => 0.85,
        PacePreset.Normal => 1.00,
        PacePreset.Fast => 1.15,
        PacePreset.Faster => 1.30,
        PacePreset.VeryFast => 1.50,
        PacePreset.Maximum => 1.75,
        PacePreset.Rapid => 2.10,
        PacePreset.Fastest => 2.50,
        _ => 1.0,
    };

    /// <summary>
    /// A preset's speed split into the part clamped to
    /// <paramref name="min"/><c>…</c><paramref name="max"/> and the residual the
    /// clamp left out (<c>m / clampedM</c>).
    /// </summary>
    public static (double Margin, double Residual) SplitSpeed(this PacePreset p, double min = 0.70, double max = 1.20)
    {
        // Only the clamped part is kept in range. For Rapid with the defaults, 2.10 clamps to
        // 1.20, so the residual is 2.10 / 1.20 = 1.75.
        double margin = Math.Clamp(p.SpeedMultiplier(), min, max);
        // The margin is never zero while min is positive, so this division is always defined.
        // Margin times residual gives back the full speed.
        return (margin, p.SpeedMultiplier() / margin);
    }

    /// <summary>Parse a stored value, falling back to Normal.</summary>
    public static PacePreset Parse(string? name)
        => Enum.TryParse(name, ignoreCase: true, out PacePreset p) && Enum.IsDefined(p)
            ? p : PacePreset.Normal;
}
