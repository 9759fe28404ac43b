/*
 * Stores a playback position for each content key and saves the whole dictionary under
 * "resume_v1". Track is meant for frequent progress calls and saves at most once per ten seconds.
 * Commit, and the removal of a finished item, save at once. Both paths share the _lastWrite
 * timestamp.
 */
using System.Text.Json;

namespace ValsaRix.Persistence;

public sealed record ResumeEntry(string ContentId, double Position, double Duration, DateTimeOffset UpdatedAt);

public sealed class ResumeStore
{
    private const string Key = "resume_v1";
    private static readonly TimeSpan Throttle = TimeSpan.FromSeconds(10);
    private readonly LocalStore _store;
    private readonly Dictionary<string, ResumeEntry> _entries;
    private DateTimeOffset _lastWrite = DateTimeOffset.MinValue;
    public ResumeStore(LocalStore store)
    {
        _store = store;
        _entries = _store.GetJson<Dictionary<string, ResumeEntry>>(Key) ?? new();
    }
    public static string MovieKey(string movieId) => $"movie:{movieId}";
    /// <summary>
    /// For example, seriesId "abc", season 1, episode 3 gives "series:abc:s1:e3".
    /// </summary>
    public static string EpisodeKey(string seriesId, int season, int episode) => $"series:{seriesId}:s{season}:e{episode}";
    public ResumeEntry? Get(string key) => _entries.TryGetValue(key, out var e) ? e : null;
    /// <summary>
    /// Returns the newest entries first, keeping at most limit of them.
    /// </summary>
    public IReadOnlyList<ResumeEntry> Recent(int limit = 20) => _entries.Values.OrderByDescending(e => e.UpdatedAt).Take(limit).ToList();
    public void Track(string key, double position, double duration)
    {
        // The last 15 seconds count as finished: with duration 3600, position 3590 is at least
        // 3585, so the entry is dropped; a duration of zero or less never drops it.
        if (duration > 0 && position >= duration - 15) { _entries.Remove(key); Flush(true); return; }
        _entries[key] = new ResumeEntry(key, Math.Max(0, position), duration, DateTimeOffset.UtcNow);
        Flush(false);
    }
    public void Commit(string key, double position, double duration)
    {
        _entries[key] = new ResumeEntry(key, Math.Max(0, position), duration, DateTimeOffset.UtcNow);
        Flush(true);
    }
    private void Flush(bool force)
    {
        var now = DateTimeOffset.UtcNow;
        // A throttled call leaves memory ahead of the file until the next forced or unthrottled
        // save.
        if (!force && now - _lastWrite < Throttle) return;
        _lastWrite = now;
        _store.SetJson(Key, _entries);
    }
}
