/*
 * Plays a stream target through LibVLC and turns LibVLC player callbacks into EngineEvent
 * notifications for one session. Open resets per-source state, queues alternate URLs and hands the
 * main URL to TryOpenUrl. For live streams a watchdog then waits for OnPlaying. A timeout or a
 * LibVLC error sends TryFallbackOrFail to the next queued URL, and once the queue is empty
 * ReportFailure raises Failed at most once per Open. ReleaseAsync sets _released once, which turns
 * every public method and callback into a no-op; the native player, media and LibVLC instance are
 * then torn down on a pool thread.
 */
using ValsaRix.Diagnostics;
using LibVLCSharp.Shared;

namespace ValsaRix.Player;

/// <summary>Motor LibVLC para TS MPEG, NAS y contenido resiliente.</summary>
public sealed class LibVlcPlaybackEngine : IPlaybackEngine
{
    /// <summary>
    /// How long a live source has to reach Playing before WatchOpenAsync moves on to the next
    /// alternate; non-live targets never start a watchdog.
    /// </summary>
    private static readonly TimeSpan LiveOpenTimeout = TimeSpan.FromSeconds(12);
    private readonly DiagnosticsLog _log;
    private readonly LibVLC _libVlc;
    private MediaPlayer? _player;
    private Media? _media;
    private CancellationTokenSource? _openWatchdogCts;
    private bool _firstFrameReported;
    private bool _videoDimensionsReported;
    private StreamKind _currentKind;
    /// <summary>
    /// 1 for the target's own URL, incremented for each alternate tried; it only appears in log
    /// entries.
    /// </summary>
    private int _sourceAttempt;
    /// <summary>
    /// Both flags are ints so that Interlocked.Exchange can flip them from 0 to 1 exactly once;
    /// _released is also read with Volatile.Read from LibVLC and pool threads.
    /// </summary>
    private int _released;
    private int _failureReported;
    /// <summary>
    /// Filled only by Open and drained front to back by TryFallbackOrFail.
    /// </summary>
    private readonly Queue<string> _alternateUrls = new();
    /// <summary>
    /// Kept in the range 0..1 so it can be reapplied to each new Media and again on every Playing
    /// callback.
    /// </summary>
    private double _requestedVolume = 1.0;

    public PlayerSessionId Session { get; }
    public string EngineName => "LibVLC";
    public MediaPlayer? VlcMediaPlayer => _player;

    /// <summary>Ventana de salida requerida por LibVLC; WinUI no actualiza XAML hasta liberarlo.</summary>
    public IntPtr VideoHandle
    {
        // Write-only; ignored once the player is gone after release, and a LibVLC failure is
        // logged rather than thrown to the caller.
        set
        {
            var player = _player;
            if (player is null) return;
            try
            {
                player.Hwnd = value;
            }
            catch (Exception ex)
            {
                _log.Add("ERROR", $"session={Session} vlc_hwnd reason={DiagnosticsLog.Sanitize(ex.Message)}");
            }
        }
    }

    public event Action<EngineEvent>? Event;

    public LibVlcPlaybackEngine(PlayerSessionId session, DiagnosticsLog log)
    {
        Session = session;
        _log = log;
        // Loads the native LibVLC libraries, which must happen before the LibVLC instance below is
        // created.
        Core.Initialize();
        _libVlc = new LibVLC(
            "--no-video-title-show",
            // TS/MPEG live needs a more generous buffer than HLS. The low initial
            // caches helped NAS files, but made HD/SD TS sources stall after the
            // first frame for several seconds under provider jitter.
            "--network-caching=800",
            "--file-caching=800",
            "--live-caching=800");
        // Volume 100 is only a starting value; ApplyRequestedVolume overwrites it on every open.
        _player = new MediaPlayer(_libVlc) { Mute = false, Volume = 100 };

        // ReleaseAsync detaches exactly this set of handlers, so any handler added here needs a
        // matching removal there.
        _player.Opening += OnOpening;
        _player.Buffering += OnBuffering;
        _player.Playing += OnPlaying;
        _player.Paused += OnPaused;
        _player.EndReached += OnEnded;
        _player.EncounteredError += OnError;
        _player.TimeChanged += OnTimeChanged;
        _player.LengthChanged += OnLengthChanged;
    }

    public void Open(StreamTarget target)
    {
        if (_player is null || Volatile.Read(ref _released) != 0) return;
        _currentKind = target.Kind;
        _firstFrameReported = false;
        _videoDimensionsReported = false;
        _failureReported = 0;
        _sourceAttempt = 1;
        CancelOpenWatchdog();
        _alternateUrls.Clear();
        if (target.AlternateUrls is { } alternateUrls)
            foreach (var url in alternateUrls)
                if (!string.IsNullOrWhiteSpace(url) &&
                    !string.Equals(url, target.ResolvedUrl, StringComparison.OrdinalIgnoreCase))
                    _alternateUrls.Enqueue(url);
        _log.Add("VLC_OPEN", $"session={Session} kind={target.Kind} attempt=1 alternates={_alternateUrls.Count}");
        Event?.Invoke(new EngineEvent.Connecting(Session));
        // A synchronous open failure goes straight to fallback or failure, and the watchdog is
        // only started when the first open succeeded.
        if (!TryOpenUrl(target.ResolvedUrl, target.StartPositionSeconds))
        {
            TryFallbackOrFail("LibVLC no pudo iniciar la reproducción.");
            return;
        }
        StartOpenWatchdog();
    }

    /// <summary>
    /// Returns false instead of throwing, so a malformed URL that makes new Uri throw counts as a
    /// failed attempt. The previous Media is dropped before the new one is attached.
    /// </summary>
    private bool TryOpenUrl(string url, double startPositionSeconds = 0)
    {
        var player = _player;
        if (player is null || Volatile.Read(ref _released) != 0) return false;
        try
        {
            // El motor se recrea por canal. Soltar Media en VideoView.Unloaded
            // deja el decodificador sin handle activo y WinUI aborta durante
            // AcceleratedLayoutSite::LayoutDetached cuando ya no existe HWND.
            var oldMedia = _media;
            _media = null;
            if (oldMedia is not null)
            {
                try { oldMedia.Dispose(); }
                catch { /* Media puede seguir siendo referenciado por MediaPlayer. */ }
            }

            var media = new Media(_libVlc, new Uri(url), Array.Empty<string>());
            _media = media;
            player.Media = media;
            _videoDimensionsReported = false;
            ApplyRequestedVolume(player);
            // Play returning false is treated like an exception: the caller moves to the next
            // alternate or reports failure.
            if (!player.Play())
            {
                _log.Add("ERROR", $"session={Session} vlc_play_returned_false attempt={_sourceAttempt}");
                return false;
            }
            // A resume position applies only to non-live content above 1 s; the cast truncates, so
            // 90.5 s becomes Time = 90500 ms.
            if (_currentKind != StreamKind.Live && startPositionSeconds > 1)
                player.Time = (long)(startPositionSeconds * 1000);
            return true;
        }
        catch (Exception ex)
        {
            _log.Add("ERROR", $"session={Session} vlc_open attempt={_sourceAttempt} reason={DiagnosticsLog.Sanitize(ex.Message)}");
            return false;
        }
    }

    /// <summary>
    /// Any earlier watchdog is cancelled first, so at most one is pending at a time.
    /// </summary>
    private void StartOpenWatchdog()
    {
        CancelOpenWatchdog();
        if (_currentKind != StreamKind.Live) return;
        var cts = new CancellationTokenSource();
        _openWatchdogCts = cts;
        // Not awaited; WatchOpenAsync catches its own exceptions.
        _ = WatchOpenAsync(cts.Token);
    }

    private async Task WatchOpenAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(LiveOpenTimeout, ct).ConfigureAwait(false);
            // A cancelled token, a released engine or an already reported first frame means this
            // attempt is alive or superseded, so the timeout is ignored.
            if (ct.IsCancellationRequested || Volatile.Read(ref _released) != 0 || _firstFrameReported)
                return;
            _log.Add("LIVE_TIMEOUT", $"session={Session} attempt={_sourceAttempt}");
            TryFallbackOrFail("La señal de origen no respondió a tiempo.");
        }
        catch (OperationCanceledException) { /* watchdog sustituido */ }
        catch (Exception ex)
        {
            _log.Add("ERROR", $"session={Session} watchdog reason={DiagnosticsLog.Sanitize(ex.Message)}");
        }
    }

    /// <summary>
    /// Recurses when the next alternate also fails to open, so the recursion depth is bounded by
    /// the queue length. Non-live streams, or an empty queue, end in ReportFailure.
    /// </summary>
    private void TryFallbackOrFail(string reason)
    {
        if (Volatile.Read(ref _released) != 0) return;
        CancelOpenWatchdog();

        if (_currentKind == StreamKind.Live && _alternateUrls.Count > 0)
        {
            var next = _alternateUrls.Dequeue();
            _sourceAttempt++;
            _firstFrameReported = false;
            _videoDimensionsReported = false;
            _log.Add("LIVE_FALLBACK", $"session={Session} attempt={_sourceAttempt} remaining={_alternateUrls.Count}");
            Event?.Invoke(new EngineEvent.Connecting(Session));
            if (TryOpenUrl(next))
            {
                StartOpenWatchdog();
                return;
            }
            TryFallbackOrFail(reason);
            return;
        }

        ReportFailure(reason);
    }

    private void ReportFailure(string reason)
    {
        // The first caller after Open wins; later timeouts or errors for the same target add no
        // second Failed event.
        if (Interlocked.Exchange(ref _failureReported, 1) != 0) return;
        CancelOpenWatchdog();
        var safe = DiagnosticsLog.Sanitize(reason);
        _log.Add("ERROR", $"session={Session} reason={safe}");
        Event?.Invoke(new EngineEvent.Failed(Session, safe));
    }

    public void Play()
    {
        if (Volatile.Read(ref _released) != 0) return;
        try { _player?.Play(); } catch { /* motor no liberado */ }
    }

    public void Pause()
    {
        if (Volatile.Read(ref _released) != 0) return;
        try { _player?.Pause(); } catch { /* motor no liberado */ }
    }

    public void Seek(double seconds)
    {
        var player = _player;
        if (player is null || Volatile.Read(ref _released) != 0) return;
        // Seeking is ignored for live streams, and negative targets clamp to 0; for example,
        // 12.3456 s becomes 12345 ms.
        if (_currentKind == StreamKind.Live) return;
        try { player.Time = (long)(Math.Max(0, seconds) * 1000); }
        catch (Exception ex) { _log.Add("ERROR", $"session={Session} seek reason={DiagnosticsLog.Sanitize(ex.Message)}"); }
    }

    public void SetVolume(double volume)
    {
        // Stored before the player check so the value is still applied by the next TryOpenUrl or
        // OnPlaying.
        _requestedVolume = Math.Clamp(volume, 0, 1);
        var player = _player;
        if (player is null || Volatile.Read(ref _released) != 0) return;
        ApplyRequestedVolume(player);
    }

    private void ApplyRequestedVolume(MediaPlayer player)
    {
        try
        {
            // Scaled to LibVLC's 0..100 range with truncation: 0.35 gives 35 and 0.999 gives 99. A
            // level of 0 also sets Mute.
            var level = (int)Math.Clamp(_requestedVolume * 100, 0, 100);
            player.Mute = level == 0;
            player.Volume = level;
            _log.Add("VLC_AUDIO", $"session={Session} level={level} muted={level == 0}");
        }
        catch (Exception ex)
        {
            _log.Add("ERROR", $"session={Session} vlc_audio reason={DiagnosticsLog.Sanitize(ex.Message)}");
        }
    }

    private void OnOpening(object? sender, EventArgs e)
    {
        if (Volatile.Read(ref _released) != 0) return;
        Event?.Invoke(new EngineEvent.Connecting(Session));
    }

    private void OnBuffering(object? sender, MediaPlayerBufferingEventArgs e)
    {
        if (Volatile.Read(ref _released) != 0) return;
        Event?.Invoke(new EngineEvent.Buffering(Session));
    }

    /// <summary>
    /// Every Playing callback cancels the watchdog and reapplies the volume. FirstFrame is raised
    /// once per source, while PlayingConfirmed is raised on every callback, including after a
    /// pause.
    /// </summary>
    private void OnPlaying(object? sender, EventArgs e)
    {
        if (Volatile.Read(ref _released) != 0) return;
        CancelOpenWatchdog();
        var player = _player;
        if (player is not null) ApplyRequestedVolume(player);
        if (!_firstFrameReported)
        {
            _firstFrameReported = true;
            _log.Add("VLC_FIRST_FRAME", $"session={Session} attempt={_sourceAttempt}");
            Event?.Invoke(new EngineEvent.FirstFrame(Session));
        }
        ReportVideoDimensions();
        Event?.Invoke(new EngineEvent.PlayingConfirmed(Session));
    }

    /// <summary>
    /// Reported once per source. Until track 0 returns a nonzero size, the method is retried from
    /// each TimeChanged callback.
    /// </summary>
    private void ReportVideoDimensions()
    {
        if (_videoDimensionsReported || Volatile.Read(ref _released) != 0) return;
        var player = _player;
        if (player is null) return;
        try
        {
            uint width = 0;
            uint height = 0;
            if (!player.Size(0, ref width, ref height) || width == 0 || height == 0)
                return;
            _videoDimensionsReported = true;
            _log.Add("VIDEO_DIMENSIONS", $"session={Session} width={width} height={height}");
            Event?.Invoke(new EngineEvent.VideoDimensions(Session, width, height));
        }
        catch (Exception ex)
        {
            _log.Add("VIDEO_DIMENSIONS_ERROR", $"session={Session} reason={DiagnosticsLog.Sanitize(ex.Message)}");
        }
    }

    private void OnPaused(object? sender, EventArgs e)
    {
        if (Volatile.Read(ref _released) != 0) return;
        Event?.Invoke(new EngineEvent.Paused(Session));
    }

    private void OnEnded(object? sender, EventArgs e)
    {
        if (Volatile.Read(ref _released) != 0) return;
        CancelOpenWatchdog();
        Event?.Invoke(new EngineEvent.Ended(Session));
    }

    private void OnError(object? sender, EventArgs e)
    {
        if (Volatile.Read(ref _released) != 0) return;
        _log.Add("VLC_ERROR", $"session={Session} attempt={_sourceAttempt}");
        // For live streams, an error after the first frame also switches to the next alternate.
        // This runs on LibVLC's own event thread, where opening the next Media would wait for that
        // same thread, so the fallback is handed to the thread pool.
        ThreadPool.QueueUserWorkItem(_ => TryFallbackOrFail("Error de reproducción de la señal de origen."));
    }

    /// <summary>
    /// LibVLC times are in milliseconds, so Time 61500 becomes position 61.5. Duration is 0 while
    /// Length is not positive.
    /// </summary>
    private void OnTimeChanged(object? sender, MediaPlayerTimeChangedEventArgs e)
    {
        var player = _player;
        if (player is null || Volatile.Read(ref _released) != 0) return;
        ReportVideoDimensions();
        var position = Math.Max(0, e.Time / 1000.0);
        var duration = player.Length > 0 ? player.Length / 1000.0 : 0;
        Event?.Invoke(new EngineEvent.Progress(Session, position, duration));
    }

    private void OnLengthChanged(object? sender, MediaPlayerLengthChangedEventArgs e)
    {
        var player = _player;
        if (player is null || Volatile.Read(ref _released) != 0) return;
        Event?.Invoke(new EngineEvent.Progress(Session, Math.Max(0, player.Time / 1000.0), Math.Max(0, e.Length / 1000.0)));
    }

    /// <summary>
    /// Interlocked.Exchange lets the watchdog, event and caller threads race here, and only one of
    /// them cancels and disposes a given source.
    /// </summary>
    private void CancelOpenWatchdog()
    {
        var cts = Interlocked.Exchange(ref _openWatchdogCts, null);
        if (cts is null) return;
        try { cts.Cancel(); }
        catch { }
        try { cts.Dispose(); }
        catch { }
    }

    /// <summary>
    /// Idempotent. The synchronous part clears Event and detaches the handlers before returning, so
    /// no engine events follow. The pool thread then clears Hwnd, stops, detaches Media, and
    /// disposes the player, the media and LibVLC in that order. Each step is wrapped separately so
    /// that one failure does not skip the rest.
    /// </summary>
    public Task ReleaseAsync()
    {
        if (Interlocked.Exchange(ref _released, 1) != 0)
            return Task.CompletedTask;
        CancelOpenWatchdog();
        Event = null;
        var player = _player;
        var media = _media;
        _player = null;
        _media = null;

        if (player is not null)
        {
            player.Opening -= OnOpening;
            player.Buffering -= OnBuffering;
            player.Playing -= OnPlaying;
            player.Paused -= OnPaused;
            player.EndReached -= OnEnded;
            player.EncounteredError -= OnError;
            player.TimeChanged -= OnTimeChanged;
            player.LengthChanged -= OnLengthChanged;
        }

        return Task.Run(() =>
        {
            try
            {
                if (player is not null)
                {
                    try { player.Hwnd = IntPtr.Zero; } catch { }
                    // Stop() invalida el vídeo; no debe hacerse tras destruir el SwapChainPanel.
                    try { player.Stop(); }
                    catch (Exception ex) { _log.Add("ERROR", $"session={Session} vlc_stop reason={DiagnosticsLog.Sanitize(ex.Message)}"); }
                    try { player.Media = null; } catch { }
                    try { player.Dispose(); }
                    catch (Exception ex) { _log.Add("ERROR", $"session={Session} vlc_player_dispose reason={DiagnosticsLog.Sanitize(ex.Message)}"); }
                }

                try { media?.Dispose(); } catch { }

                try { _libVlc.Dispose(); }
                catch (Exception ex) { _log.Add("ERROR", $"session={Session} libvlc_dispose reason={DiagnosticsLog.Sanitize(ex.Message)}"); }

                _log.Add("VLC_RELEASE", $"session={Session} completed");
            }
            catch (Exception ex)
            {
                _log.Add("ERROR", $"session={Session} vlc_release reason={DiagnosticsLog.Sanitize(ex.Message)}");
            }
        });
    }

    /// <summary>
    /// Awaits the same one-shot release, so a later DisposeAsync after ReleaseAsync completes
    /// immediately.
    /// </summary>
    public async ValueTask DisposeAsync() => await ReleaseAsync().ConfigureAwait(false);
}
