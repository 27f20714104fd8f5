/*
 * Keeps one device's listening totals, a recent-history list and other devices' shared listening
 * in a single Saved object read from a JSON file in the roaming app data folder. Every change
 * writes the whole object back and then raises Changed; the instance made by InMemory keeps data
 * only in memory. A missing or unreadable file gives an empty store.
 */
using System.IO;
using System.Text.Json;
using Nordaren.Core;

namespace Nordaren;

/// Listening statistics and recent history, kept in a JSON file.
internal sealed class StatsStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nordaren", "stats.json");

    private readonly Saved _saved;
    private readonly bool _inMemory;

    /// This device's own listening.
    public ListeningStats Stats => _saved.Stats;

    /// This device's listening together with the other devices'.
    public ListeningStats Shown => _saved.Stats.With(_saved.Others);

    public SharedListening? Others => _saved.Others;

    public void SetOthers(SharedListening others)
    {
        _saved.Others = others;
        Save();
        Changed?.Invoke();
    }

    public IReadOnlyList<ListenEntry> Recent => _saved.Recent;

    /// Raised after every change.
    public event Action? Changed;

    private StatsStore(Saved saved, bool inMemory = false)
    {
        _saved = saved;
        _inMemory = inMemory;
    }

    internal static StatsStore InMemory(ListeningStats stats, List<ListenEntry> recent) =>
        new(new Saved { Stats = stats, Recent = recent }, inMemory: true);

    public static StatsStore Load()
    {
        try
        {
            // A file holding JSON null deserializes to null and, like a thrown error, leads to an
            // empty store.
            if (File.Exists(FilePath)
                && JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath)) is { } saved)
            {
                return new StatsStore(saved);
            }
        }
        catch (Exception ex)
        {
            Log.Error("stats load", ex);
        }

        return new StatsStore(new Saved());
    }

    public void Add(ListenEntry e)
    {
        // Entries without a positive word count are dropped before anything is recorded, saved or
        // announced.
        if (e.Words <= 0)
        {
            return;
        }

        _saved.Stats.Record(e.Words, e.Seconds, e.Date);

        // Newest first; only the latest 200 are kept.
        _saved.Recent.Insert(0, e);

        if (_saved.Recent.Count > 200)
        {
            // With 201 entries, this removes one item from index 200, which is the oldest.
            _saved.Recent.RemoveRange(200, _saved.Recent.Count - 200);
        }

        Save();
        Changed?.Invoke();
    }

    public void ClearHistory()
    {
        // Only the history is cleared; the totals in Stats are kept.
        _saved.Recent.Clear();
        Save();
        Changed?.Invoke();
    }

    private void Save()
    {
        if (_inMemory)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);

            var tmp = FilePath + ".tmp";

            // Replace after the temporary file has been written: power-off or disk failure
            // in between leaves the previous statistics data file intact.
            File.WriteAllText(tmp, JsonSerializer.Serialize(_saved));
            // Overwrite is needed because the file already exists after the first save.
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            // A failed save is only logged; the data in memory stays as it was.
            Log.Error("stats save", ex);
        }
    }

    /// <summary>
    /// Public setters let JsonSerializer fill these when loading.
    /// </summary>
    private sealed class Saved
    {
        public SharedListening? Others { get; set; }
        public ListeningStats Stats { get; set; } = new();
        public List<ListenEntry> Recent { get; set; } = [];
    }
}
