namespace RalmeRex.Core.Security;

/// <summary>
/// Rejects a request id a second time inside the replay window. An
/// attacker who captures one signed POST otherwise resends it any number
/// of times within the freshness window — the signature, origin binding,
/// and cert checks all still pass — and gets a print every time.
/// Process-local.
/// </summary>
public sealed class NonceCache
{
    /// <summary>
    /// The replay window. Entries are pruned only once they are older than twice this span.
    /// </summary>
    private readonly TimeSpan _window;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Maps each nonce to the time it was first seen. Keys are Ordinal, so nonces differing only in
    /// case count as distinct.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _seen;
    /// <summary>
    /// One lock guards both the pruning and the insert, so two concurrent calls with the same nonce
    /// cannot both get true.
    /// </summary>
    private readonly Lock _gate;

    public NonceCache(TimeSpan window, TimeProvider? clock = null)
    {
        _window = window;
        _clock = clock ?? TimeProvider.System;
        _seen = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        _gate = new Lock();
    }

    /// <summary>
    /// True the first time a nonce is seen. Nonces older than twice the
    /// window are pruned once the table grows past the floor.
    /// </summary>
    public bool TryUse(string nonce)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        using Lock.Scope scope = _gate.EnterScope();
        // Pruning is skipped until the table holds more than Floor entries, so small tables are
        // never scanned. Until a nonce is pruned, it is still rejected even after the window has
        // passed.
        if (_seen.Count > Floor)
        {
            // The keys are copied with ToList before removal, because removing from a Dictionary
            // while enumerating it throws.
            foreach (string stale in _seen
                .Where(kv => now - kv.Value > _window * 2)
                .Select(kv => kv.Key)
                .ToList())
                _seen.Remove(stale);
        }
        // TryAdd is false for a nonce already present, and that duplicate keeps its original
        // timestamp.
        return _seen.TryAdd(nonce, now);
    }

    private const int Floor = 4096;
}
