using System.Linq;
using Windows.Media.SpeechSynthesis;

namespace Nordaren;

/// <summary>OneCore voices, sorted by language and name.</summary>
internal static class WindowsVoices
{
    private static (IReadOnlyList<VoiceInformation> All, VoiceInformation Default)? _known;

    /// <summary>
    /// Loads on first use and again after Forget or after any failed load, since a failed load
    /// leaves the cache empty.
    /// </summary>
    private static (IReadOnlyList<VoiceInformation> All, VoiceInformation Default) Known => _known ?? Load();

    /// <summary>Only a successful load is kept, so a failed one is tried again next time.</summary>
    private static (IReadOnlyList<VoiceInformation>, VoiceInformation) Load()
    {
        try
        {
            var voices = SpeechSynthesizer.AllVoices
                .OrderBy(v => v.Language)
                .ThenBy(v => v.DisplayName)
                .ToList();
            _known = (voices, SpeechSynthesizer.DefaultVoice);
            return _known.Value;
        }
        catch (Exception ex) { Log.Error("voices", ex); return (Array.Empty<VoiceInformation>(), null!); }
    }

    /// <summary>Dropped when a voice pack lands, so new voices show up.</summary>
    public static void Forget() => _known = null;

    public static IReadOnlyList<VoiceInformation> All => Known.All;

    /// <summary>The saved voice, or the system voice if it is gone.</summary>
    public static VoiceInformation Find(string id)
    {
        var (voices, fallback) = Known;
        // An unknown or empty id falls back to the system default, which is null after a failed
        // load.
        return voices.FirstOrDefault(v => v.Id == id) ?? fallback;
    }

    /// <summary>The name alone can read the same for two voices; the language after it tells them apart.</summary>
    public static string Label(VoiceInformation v)
    {
        var name = v.DisplayName.Replace("Microsoft ", "", StringComparison.Ordinal);
        try
        {
            var lang = new System.Globalization.CultureInfo(v.Language);
            // Keeps only the part before " - ", and only once the language has parsed, so an
            // unparsable language keeps the full name.
            name = name.Split(" - ")[0];
            return name + " · " + lang.DisplayName;
        }
        catch { return name; }
    }
}
