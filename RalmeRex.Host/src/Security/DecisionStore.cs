/*
 * Stores trust decisions keyed by origin and fingerprint in a JSON file. The file is read once
 * into memory, and the whole file is rewritten after each change. Every public method holds one
 * lock, so reads and writes of the cached list and the file do not interleave.
 */
using System.Text.Json;
using RalmeRex.Core.Security;

namespace RalmeRex.Host.Security;

/// <summary>
/// Remembered trust decisions, on disk. A decision is recorded against both the origin and the
/// server's leaf fingerprint, so a changed certificate does not match an earlier decision.
/// </summary>
public sealed class DecisionStore : IDecisionStore
{
    private readonly string _path;
    private readonly Lock _gate = new();
    private List<Entry>? _entries;

    public DecisionStore(string path) => _path = path;

    public bool? Find(string origin, string fingerprint)
    {
        // Returns null when no decision matches, which is distinct from a stored false.
        lock (_gate) return Load().FirstOrDefault(e => e.Origin == origin && e.Fingerprint == fingerprint)?.Allow;
    }

    public void Remember(string origin, string fingerprint, bool allow)
    {
        lock (_gate)
        {
            var entries = Load();
            // Any earlier entry for the same pair is dropped before the new one, stamped with the
            // current UTC time, is added.
            entries.RemoveAll(e => e.Origin == origin && e.Fingerprint == fingerprint);
            entries.Add(new Entry(origin, fingerprint, allow, DateTimeOffset.UtcNow));
            Save(entries);
        }
    }

    /// <summary>
    /// Returns a copy, so callers cannot change the cached list.
    /// </summary>
    public IReadOnlyList<Entry> All() { lock (_gate) return Load().ToList(); }

    public void Clear() { lock (_gate) Save([]); }

    public void Forget(string origin, string fingerprint)
    {
        lock (_gate)
        {
            var entries = Load();
            if (entries.RemoveAll(e => e.Origin == origin && e.Fingerprint == fingerprint) > 0) Save(entries);
        }
    }

    private List<Entry> Load()
    {
        if (_entries is not null) return _entries;
        try
        {
            // A missing file, or one that holds JSON null, gives an empty list. Malformed JSON is
            // also read as empty and is overwritten at the next save.
            _entries = File.Exists(_path)
                ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(_path)) ?? []
                : [];
        }
        catch (JsonException) { _entries = []; }
        return _entries;
    }

    private void Save(List<Entry> entries)
    {
        _entries = entries;
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(entries, Indented));
        File.Move(tmp, _path, overwrite: true);
    }

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public sealed record Entry(string Origin, string Fingerprint, bool Allow, DateTimeOffset DecidedAt);
}
