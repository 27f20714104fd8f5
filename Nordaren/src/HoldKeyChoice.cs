namespace Nordaren;

/// <summary>
/// Which key is held to read. The names are saved in settings.json, so they never change.
/// </summary>
internal enum HoldKeyChoice
{
    BelowEsc,
    F6,
    /// <summary>A key of the person's choosing, kept in <see cref="AppSettings.HoldKeyCode"/>.</summary>
    Custom,
}
