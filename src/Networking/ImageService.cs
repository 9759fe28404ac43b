using ValsaRix.Diagnostics;

namespace ValsaRix.Networking;

/// <summary>Descarga de carátulas y logos: caché en memoria acotada por URL y pocas descargas a la
/// vez. Nunca lanza a la UI: un fallo o una cancelación devuelven <c>null</c>.</summary>
public sealed class ImageService
{
    private const int CacheLimit = 300;
    private const int MaxDownloads = 4;
    private readonly DiagnosticsLog _log;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly SemaphoreSlim _downloads = new(MaxDownloads, MaxDownloads);
    private readonly Dictionary<string, byte[]> _cache = new();
    private readonly Queue<string> _cacheOrder = new();
    private readonly object _lock = new();
    private CancellationTokenSource _pending = new();

    public ImageService(DiagnosticsLog log)
    {
        _log = log;
    }

    public async Task<byte[]?> GetAsync(string url, CancellationToken ct = default)
    {
        CancellationToken pending;
        lock (_lock)
        {
            if (_cache.TryGetValue(url, out var cached)) return cached;
            pending = _pending.Token;
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, pending);
        try
        {
            await _downloads.WaitAsync(linked.Token).ConfigureAwait(false);
            try
            {
                var bytes = await _http.GetByteArrayAsync(url, linked.Token).ConfigureAwait(false);
                lock (_lock)
                {
                    // Oldest URLs leave first once the cache is full.
                    if (_cache.TryAdd(url, bytes)) _cacheOrder.Enqueue(url);
                    while (_cacheOrder.Count > CacheLimit) _cache.Remove(_cacheOrder.Dequeue());
                }
                return bytes;
            }
            finally { _downloads.Release(); }
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested) { return null; }
        catch (Exception ex)
        {
            _log.Add("IMAGE_ERROR", $"url={url} reason={ex.Message}");
            return null;
        }
    }

    /// <summary>Cancela toda descarga en cola o en curso; las llamadas siguientes funcionan de nuevo.</summary>
    public void CancelPending()
    {
        CancellationTokenSource old;
        lock (_lock)
        {
            old = _pending;
            _pending = new CancellationTokenSource();
        }
        // Not disposed: a download may still be linking to its token.
        old.Cancel();
    }
}
