/*
 * Keeps favorites as "kind:id" strings in an in-memory set that is saved to the local store on
 * every toggle, and sends each toggle to the server in the background. When the server call gives
 * back null, the key goes into a pending list that is saved under its own key. SyncPendingAsync
 * later resends each pending key with the set's current state, not the state at the time of the
 * toggle. A key leaves the pending list only after the server returns a result.
 */
using System.Text.Json;
using ValsaRix.Identity;
using ValsaRix.Networking;

namespace ValsaRix.Persistence;

public sealed class FavoritesStore
{
    private const string Key = "favorites_v1";
    private const string PendingKey = "favorites_pending_v1";
    private readonly LocalStore _store;
    private readonly ApiClient _api;
    private readonly InstallationIdentity _identity;
    private readonly HashSet<string> _favorites;
    private readonly List<string> _pending;
    public FavoritesStore(LocalStore store, ApiClient api, InstallationIdentity identity)
    {
        _store = store; _api = api; _identity = identity;
        _favorites = new(_store.GetJson<List<string>>(Key) ?? []);
        _pending = _store.GetJson<List<string>>(PendingKey) ?? [];
    }
    private static string Compose(string kind, string id) => $"{kind}:{id}";
    public bool IsFavorite(string kind, string id) => _favorites.Contains(Compose(kind, id));
    /// <summary>
    /// Filters by the "kind:" prefix and strips it, so for kind "movie" the key "movie:42" yields
    /// "42"; the ordinal comparison makes the kind case-sensitive.
    /// </summary>
    public IReadOnlyList<string> All(string kind) => _favorites.Where(k => k.StartsWith(kind + ":", StringComparison.Ordinal)).Select(k => k[(kind.Length + 1)..]).ToList();
    public bool Toggle(string kind, string id)
    {
        var key = Compose(kind, id); var favorite = !_favorites.Contains(key);
        // The lock keeps the pending sync, on a pool thread, from reading the set mid-change.
        lock (_favorites) { if (favorite) _favorites.Add(key); else _favorites.Remove(key); }
        _store.SetJson(Key, _favorites.ToList());
        // Not awaited, so Toggle returns at once; a null reply counts as a failure and queues the
        // key, and a non-null reply is disposed.
        _ = Task.Run(async () => { var doc = await _api.ToggleFavoriteAsync(_identity.InstallationId, kind, id, favorite).ConfigureAwait(false); if (doc is null) QueuePending(key); else doc.Dispose(); });
        return favorite;
    }
    /// <summary>
    /// Each key is held at most once, and the list is saved on every add so queued keys outlive a
    /// restart.
    /// </summary>
    private void QueuePending(string key) { lock (_pending) { if (!_pending.Contains(key)) _pending.Add(key); _store.SetJson(PendingKey, _pending); } }
    public async Task SyncPendingAsync(CancellationToken ct = default)
    {
        // Copies the list under the lock because background toggles may queue keys while this loop
        // awaits.
        List<string> snapshot; lock (_pending) snapshot = _pending.ToList(); if (snapshot.Count == 0) return;
        foreach (var key in snapshot)
        {
            // A count of 2 keeps colons inside the id, so "series:a:b" splits into "series" and
            // "a:b".
            var parts = key.Split(':', 2); if (parts.Length != 2) continue;
            bool favorite; lock (_favorites) favorite = _favorites.Contains(key);
            var doc = await _api.ToggleFavoriteAsync(_identity.InstallationId, parts[0], parts[1], favorite, ct).ConfigureAwait(false);
            if (doc is null) continue; doc.Dispose(); lock (_pending) { _pending.Remove(key); _store.SetJson(PendingKey, _pending); }
        }
    }
}
