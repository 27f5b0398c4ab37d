namespace Catalog.ModuleIpc;

/// <summary>
/// Bounded set of recently-seen nonces. <see cref="TryAccept"/> returns false
/// on the second occurrence within the TTL — that's the replay defence. Time
/// source is injectable for tests; production wires <see cref="TimeProvider.System"/>.
/// </summary>
public sealed class NonceWindow
{
    private readonly TimeSpan _ttl;
    private readonly int _maxEntries;
    private readonly TimeProvider _time;
    private readonly Dictionary<string, DateTimeOffset> _seen = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    public NonceWindow(TimeSpan ttl, int maxEntries, TimeProvider time)
    {
        if (ttl <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(ttl));
        if (maxEntries <= 0)       throw new ArgumentOutOfRangeException(nameof(maxEntries));
        _ttl = ttl;
        _maxEntries = maxEntries;
        _time = time;
    }

    /// <summary>
    /// True if the nonce is new AND has been recorded. False if it was seen
    /// recently (replay) OR the input is empty. Evicts expired entries lazily.
    /// </summary>
    public bool TryAccept(string nonce)
    {
        if (string.IsNullOrEmpty(nonce)) return false;
        lock (_lock)
        {
            var now = _time.GetUtcNow();
            EvictExpiredLocked(now);
            // An expired nonce has already been evicted above, so the same nonce is accepted again
            // once more than the TTL has passed.
            if (_seen.ContainsKey(nonce)) return false;
            // When the set is full, finding the oldest entry is a linear scan, O(maxEntries) per
            // accept.
            if (_seen.Count >= _maxEntries)
            {
                // Drop oldest to bound memory; minor accepted false-positive on the
                // dropped nonce (it'd be treated as fresh on next use) — bounded by
                // maxEntries / (requests per ttl).
                string? oldestKey = null;
                var oldestAt = DateTimeOffset.MaxValue;
                foreach (var (k, v) in _seen)
                {
                    if (v < oldestAt) { oldestAt = v; oldestKey = k; }
                }
                if (oldestKey != null) _seen.Remove(oldestKey);
            }
            _seen[nonce] = now;
            return true;
        }
    }

    private void EvictExpiredLocked(DateTimeOffset now)
    {
        if (_seen.Count == 0) return;
        List<string>? toRemove = null;
        foreach (var (k, v) in _seen)
        {
            // The comparison is strict, so an entry exactly one TTL old is still treated as seen.
            if (now - v > _ttl) (toRemove ??= new()).Add(k);
        }
        if (toRemove != null)
        {
            foreach (var k in toRemove) _seen.Remove(k);
        }
    }
}
