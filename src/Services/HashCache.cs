using System.Collections.Concurrent;
using System.Text.Json;

namespace Patcher.Services;

/// <summary>
/// Remembers each file's SHA-256 together with its size and last-write time, so an
/// unchanged file doesn't have to be hashed again.
///
/// Not a trust anchor: a file swapped without changing its size or timestamp is not
/// caught here.
/// </summary>
internal sealed class HashCache
{
    private const string FileName = "patch-hashcache.json";

    /// <summary>
    /// A ConcurrentDictionary lets Get and Put run from several threads at once.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries;
    private readonly string _path;
    /// <summary>
    /// This is 1 after any Put since the last Save, otherwise 0.
    /// </summary>
    private int _changed;

    private HashCache(string path, ConcurrentDictionary<string, Entry> entries)
    {
        _path = path;
        _entries = entries;
    }

    public static HashCache Load(string gameRoot)
    {
        var path = Path.Combine(gameRoot, FileName);
        try
        {
            if (File.Exists(path))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path));
                if (loaded is not null)
                    return new HashCache(path, new(loaded, StringComparer.OrdinalIgnoreCase));
            }
        }
        catch (Exception ex)
        {
            // An unreadable cache just means every file is hashed again.
            ErrorLogger.Log("Couldn't read the local hash cache; rebuilding it.", ex);
        }
        return new HashCache(path, new(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the cached hash only when this file still has the size and
    /// timestamp it had when that hash was recorded. Anything else is a miss,
    /// and the caller hashes normally.
    /// </summary>
    public string? Get(string relativePath, long size, DateTime lastWriteUtc)
    {
        // Ticks must match exactly, so a timestamp that changed by even one tick is a miss. An
        // entry with an empty hash is also a miss.
        if (_entries.TryGetValue(relativePath, out var entry) &&
            entry.Size == size &&
            entry.MtimeUtcTicks == lastWriteUtc.Ticks &&
            !string.IsNullOrEmpty(entry.Sha256))
        {
            return entry.Sha256;
        }
        return null;
    }

    public void Put(string relativePath, long size, DateTime lastWriteUtc, string sha256)
    {
        _entries[relativePath] = new Entry
        {
            Size = size,
            MtimeUtcTicks = lastWriteUtc.Ticks,
            Sha256 = sha256,
        };
        Interlocked.Exchange(ref _changed, 1);
    }

    public void Save()
    {
        // This clears the flag atomically, and a Put during the write sets it again. If the write
        // then fails, the flag stays cleared until the next Put.
        if (Interlocked.CompareExchange(ref _changed, 0, 1) != 1)
            return;
        try
        {
            // The write goes to a temp file that is then moved over the cache, so a failed write
            // leaves the previous cache file in place.
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(
                new Dictionary<string, Entry>(_entries),
                new JsonSerializerOptions { WriteIndented = false }));
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't write the local hash cache.", ex);  // supplemental only; must never break a run
        }
    }

    internal sealed class Entry
    {
        public long Size { get; set; }
        public long MtimeUtcTicks { get; set; }
        public string Sha256 { get; set; } = "";
    }
}
