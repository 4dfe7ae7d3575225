using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Helpers;

/// <summary>
/// Keeps each entry until it has been neither read nor written for the timeout. Expired entries
/// are swept on write. Safe to use from several threads at once.
/// </summary>
public class LruCache<TKey, TValue>
{
    private readonly TimeSpan _timeoutAfterLastAccess;
    // A null key never reaches the dictionary: it reads as missing.
#pragma warning disable CS8714
    private readonly Dictionary<TKey, Entry> _entries = new();
#pragma warning restore CS8714
    private readonly object _syncRoot = new();

    public LruCache(TimeSpan timeoutAfterLastAccess)
    {
        _timeoutAfterLastAccess = timeoutAfterLastAccess;
    }

    public TValue this[TKey key]
    {
        set
        {
            lock (_syncRoot)
            {
                foreach (var expiredKey in _entries.Where(pair => IsExpired(pair.Value)).Select(pair => pair.Key).ToList())
                    _entries.Remove(expiredKey);
                _entries[key] = new Entry(value, Stopwatch.GetTimestamp());
            }
        }
    }

    /// <summary>
    /// A null key reads as missing.
    /// </summary>
    public TValue? GetValueOrDefault(TKey key)
    {
        if (key is null)
            return default;
        lock (_syncRoot)
        {
            if (!_entries.TryGetValue(key, out var entry))
                return default;
            if (IsExpired(entry))
            {
                _entries.Remove(key);
                return default;
            }
            _entries[key] = entry with { LastAccess = Stopwatch.GetTimestamp() };
            return entry.Value;
        }
    }

    private bool IsExpired(Entry entry) => Stopwatch.GetElapsedTime(entry.LastAccess) > _timeoutAfterLastAccess;

    private readonly record struct Entry(TValue Value, long LastAccess);
}
