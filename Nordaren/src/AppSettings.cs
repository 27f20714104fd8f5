using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Nordaren.Core;

namespace Nordaren;

sealed record AppVoiceRule(string AppId, string AppName, string VoiceId);

/// <summary>
/// The user's settings, saved in %AppData%\Nordaren\settings.json. Old files miss the newer keys: new defaults apply.
/// Developer builds may enable diagnostics. Release builds turn Diagnostics off.
/// HoldKeyEnabled/ShortcutEnabled mirror the In-app reading card, HoldKeyMods the modifier checkboxes;
/// HoldKeyCode persists the captured Custom key; ReadHotkey/ SaveHotkey persist the reading shortcuts.
/// PauseHotkey/ StopHotkey are null when unassigned, the default.
/// </summary>
sealed class AppSettings {
	/// <summary>
	/// While this is false, DiagnosticsEnabled always reads false, whatever the file holds.
	/// </summary>
	public static bool DeveloperBuild { get; } = false;
	private bool _diagnostics;

	public string VoiceId { get; set; }
	public string HoldKey { get; set; }
	public int? HoldKeyCode { get; set; }
	public int HoldKeyMods { get; set; }
	/// <summary>
	/// Only the low four bits count as modifiers. Any other bits stored in HoldKeyMods are ignored.
	/// </summary>
	[JsonIgnore] public KeyMods HoldKeyModifiers => (KeyMods)(HoldKeyMods & 15);
	[JsonIgnore] public HoldKeyChoice HoldKeyValue {
		// An unparsable name, or a choice the checks refuse, reads as the hook's default choice.
		// The stored string is left as it is.
		get => Enum.TryParse<HoldKeyChoice>(HoldKey, out var c) && Valid(c) ? c : HoldKeyHook.DefaultChoice;
		set => HoldKey = value.ToString();
	}

	bool Valid(HoldKeyChoice c) {
		// A refusal of the modifiers alone makes every choice invalid, before the key itself is
		// checked.
		bool ok = ReadingKeys.WindowsRefusal(HoldKeyModifiers) is null;
		return ok && (c switch {
			HoldKeyChoice.F6 => ReadingKeys.Refusal(ReadingKeys.F6, HoldKeyModifiers, false) is null,
			HoldKeyChoice.Custom => HoldKeyCode is int k && ReadingKeys.Refusal(k, HoldKeyModifiers, false) is null,
			_ => ReadingKeys.Refusal(192, HoldKeyModifiers, true) is null
		});
	}
	/// <summary>The modifiers in use: refused (OS reservation) ones drop to none, same as reading and the UI.</summary>
	[JsonIgnore] public KeyMods HoldKeyModsInUse => Enum.TryParse<HoldKeyChoice>(HoldKey, out var c) && Valid(c) ? HoldKeyModifiers : KeyMods.None;
	/// <summary>What the Hold button is called: "`", "F6" or the captured key, like the reading buttons.</summary>
	[JsonIgnore] public string HoldKeyLabel => ReadingKeys.Label(HoldKeyModsInUse, HoldKeyHook.Label(HoldKeyValue, HoldKeyCode));
	[JsonIgnore] public bool IsNewInstall { get; private set; }
	public string Pace { get; set; } = "Normal";
	public bool HoldKeyEnabled { get; set; } = true;
	public bool ShortcutEnabled { get; set; } = true;
	public bool VolumeReset { get; set; }
	public bool InstantStart { get; set; } = true;
	public bool CleanUpSymbols { get; set; } = true;
	public bool LightUpWords { get; set; }
	public bool ShadeSentence { get; set; }
	public bool WelcomeShown { get; set; }
	public string ReadHotkey { get; set; } = HotkeyCombo.ReadPresets[0].Label;
	public string SaveHotkey { get; set; } = HotkeyCombo.SavePresets[0].Label;
	public string PauseHotkey { get; set; }
	public string StopHotkey { get; set; }
	public bool ShowPlayer { get; set; }
	public List<string> Exclusions { get; set; } = [];
	public List<PronunciationRule> Pronunciations { get; set; } = [];
	public List<PronunciationRule> SharedPronunciations { get; set; } = [];
	public bool UseSharedPronunciations { get; set; } = true;
	/// <summary>
	/// The setter always stores the value, but the getter reports it only in a developer build.
	/// </summary>
	public bool DiagnosticsEnabled { get => _diagnostics && DeveloperBuild; set => _diagnostics = value; }
	public DateTime? SharedPronunciationsAt { get; set; }
	public List<AppVoiceRule> AppVoices { get; set; } = [];
	public bool SharePronunciations { get; set; }
	public bool PremiumEnabled { get; set; }
	public string PremiumVoiceId { get; set; }
	public string PremiumVoiceName { get; set; }
	public bool? SubActive { get; set; }
	public DateTime? SubLastActive { get; set; }
	public DateTime? SubCheckedAt { get; set; }
	public bool PaymentDue { get; set; }
	public bool FreeMinutesAutoStarted { get; set; }
	public bool EverBoughtHours { get; set; }
	public List<int> FreeMinutesNoticed { get; set; } = [];
	public int HoursEpoch { get; set; }
	public bool ShareUsageStats { get; set; }
	public bool ShareListening { get; set; } = true;
	public List<string> FunnelPending { get; set; } = [];
	public List<string> FunnelSent { get; set; } = [];
	/// <summary>
	/// A file without this key gets a new id on every load until the settings are saved.
	/// </summary>
	public string ListeningId { get; set; } = Guid.NewGuid().ToString("N");
	public string InstallId { get; set; } = Guid.NewGuid().ToString("N");
	public string FirstReadingDay { get; set; }
	public int ReadingsDone { get; set; }
	public bool ReviewAsked { get; set; }
	/// <summary>The locked voice a premium-only-voice notice last named: re-raised only when another voice is named, never back to back.</summary>
	public string PremiumWarnedFor { get; set; }

	[JsonIgnore] public PacePreset PaceValue { get => PacePresets.Parse(Pace); set => Pace = value.ToString(); }

	/// <summary>The voice for an app (matched case-insensitively), or <see cref="VoiceId"/> if none is assigned.</summary>
	public string VoiceFor(string appId)
		=> AppVoices.FirstOrDefault(r => string.Equals(r.AppId, appId, StringComparison.OrdinalIgnoreCase))?.VoiceId ?? VoiceId;

	internal static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nordaren");
	private static string FilePath => Path.Combine(Folder, "settings.json");
	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

	public static AppSettings Load() {
		try {
			if (File.Exists(FilePath)) {
				// A file holding JSON null yields defaults, and these are not flagged as a new
				// install.
				var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
				loaded.MoveRetiredVoice();
				return loaded;
			}
		} catch (Exception e) { Log.Error("settings load", e); }
		// Reached when the file is missing or failed to load. Only a missing file is written with
		// the defaults; one that failed to load is kept for the next start, and IsNewInstall stays
		// false for it.
		var fresh = new AppSettings { IsNewInstall = !File.Exists(FilePath) };
		if (fresh.IsNewInstall) fresh.Save();
		return fresh;
	}

	/// <summary>
	/// Moves a locked voice that was turned off to its replacement and saves.
	/// </summary>
	internal bool MoveRetiredVoice() {
		// Only a voice that has a replacement is moved. Otherwise nothing changes and nothing is
		// saved.
		if (RetiredVoices.Replacement(PremiumVoiceId) is not (var id, var name)) return false;
		PremiumVoiceId = id;
		PremiumVoiceName = name;
		Save();
		Log.Info("premium voice: moved a retired voice to its replacement");
		return true;
	}

	public void Save() {
		try {
			Directory.CreateDirectory(Folder);
			// Writing to a temporary file and then moving it over the real one means a failed
			// write leaves the previous settings intact.
			var path = FilePath + ".tmp";
			File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
			File.Move(path, FilePath, true);
		} catch (Exception e) {
			// Save failures are logged and swallowed, so the in-memory settings stay in use for
			// the rest of the session.
			Log.Error("settings save", e);
		}
	}
}
