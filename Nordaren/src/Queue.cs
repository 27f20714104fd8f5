using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Threading;
using Nordaren.Core;

namespace Nordaren;

/// <summary>Text set aside to listen to later. Saved to disk, so it survives a restart.</summary>
internal sealed record QueueItem(
    Guid Id,
    DateTime Date,
    string AppName,          // what it was copied from
    string AppId,
    string Text,
    bool Listened = false)
{
    public int Words => ListeningStats.CountWords(Text);

    public string Preview
    {
        get
        {
            // A null separator array splits on any whitespace, so line breaks and runs of spaces
            // collapse to single spaces.
            var flat = string.Join(' ', Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            // Longer text is cut to 140 characters plus an ellipsis.
            return flat.Length <= 140 ? flat : flat[..140] + "…";
        }
    }
}

internal sealed class QueueStore
{
    readonly string _path;
    List<QueueItem> _items = new();

    public event Action? Changed;

    private QueueStore(string path) { _path = path; }

    public IReadOnlyList<QueueItem> Items => _items;
    /// <summary>
    /// A fresh list on every read; changes to it do not touch the store.
    /// </summary>
    public List<QueueItem> Unlistened => _items.Where(i => !i.Listened).ToList();

    public static QueueStore Load()
    {
        var store = new QueueStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nordaren", "queue.json"));
        try
        {
            if (File.Exists(store._path))
                store._items = JsonSerializer.Deserialize<List<QueueItem>>(File.ReadAllText(store._path)) ?? new();
        }
        catch (Exception ex) { Log.Error("queue load", ex); }
        return store;
    }

    /// <summary>A queue with no file behind it; changes to it are never saved.</summary>
    internal static QueueStore InMemory(IEnumerable<QueueItem> items)
    {
        // A null path is what makes Save skip the disk.
        var store = new QueueStore(null!) { _items = new() };
        store._items.AddRange(items);
        return store;
    }

    /// <summary>Putting the same thing there twice leaves one copy, which goes to the end.</summary>
    public void Add(QueueItem item)
    {
        // Matching is on exact text, so the same text with another id still replaces the earlier
        // entry.
        _items.RemoveAll(i => i.Text == item.Text);
        _items.Add(item);
        Save();
    }

    public void Remove(Guid id) { _items.RemoveAll(i => i.Id == id); Save(); }
    public void ClearListened() { _items.RemoveAll(i => i.Listened); Save(); }

    /// <summary>Marks an item listened to. Returns nothing: a caller reads the next unlistened item itself.</summary>
    public void MarkListened(Guid id)
    {
        var i = _items.FindIndex(x => x.Id == id);
        if (i < 0) return;
        _items[i] = _items[i] with { Listened = true };
        Save();
    }

    /// <summary>The item after this one that has not been heard, for when this one has.</summary>
    public QueueItem? Next(Guid id)
    {
        var i = _items.FindIndex(x => x.Id == id);
        // An unknown id falls back to the first unlistened item; a known one only searches after
        // it, so none is returned when the rest have all been heard.
        return i < 0 ? Unlistened.FirstOrDefault() : _items.Skip(i + 1).FirstOrDefault(x => !x.Listened);
    }

    void Save()
    {
        // Listeners are told before the write, so they see the change even when saving fails.
        Changed?.Invoke();
        if (_path == null) return;   // held in memory only

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            // Written to a temporary file and then moved over the old one, so a crash mid-write
            // leaves the previous queue intact.
            File.WriteAllText(tmp, JsonSerializer.Serialize(_items));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) { Log.Error("queue save", ex); }
    }
}
