/*
 * Plays stream targets through Windows.Media.Playback.MediaPlayer and translates its player and
 * playback-session events into EngineEvent notifications. Open queues every non-blank alternate
 * URL, sets the source and starts a connection watchdog for every stream kind. If Playing has not
 * been seen when the watchdog expires, or a live source fails, TryNextSourceOrFail switches to the
 * next alternate and finally raises Failed. Events arrive on arbitrary threads, so the queue and
 * attempt counter are advanced under _sync. The _released flag, set once by ReleaseAsync, silences
 * the callbacks.
 */
using ValsaRix.Diagnostics;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media;

namespace ValsaRix.Player;

/// <summary>Motor nativo MediaPlayer para NAS/HLS. Sin ReleaseAndRecreate ni timeout duro de buffer.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.10240.0")]
public sealed class NativePlaybackEngine : IPlaybackEngine
{
    /// <summary>
    /// Per-attempt limit; each fallback restarts the full 12 seconds.
    /// </summary>
    private const int LiveConnectionTimeoutSeconds = 12;

    private readonly DiagnosticsLog _log;
    private readonly Queue<string> _alternateUrls = new();
    /// <summary>
    /// Guards the dequeue, the attempt increment and the first-frame reset together in
    /// TryNextSourceOrFail.
    /// </summary>
    private readonly object _sync = new();
    private MediaPlayer? _player;
    private CancellationTokenSource? _connectionTimeoutCts;
    private StreamKind _currentKind;
    private bool _firstFrameReported;
    private int _sourceAttempt;
    private int _released;

    public PlayerSessionId Session { get; }
    public string EngineName => "NativePlaybackEngine";

    public MediaPlayer? MediaPlayer => _player;

    public event Action<EngineEvent>? Event;

    public NativePlaybackEngine(PlayerSessionId session, DiagnosticsLog log)
    {
        Session = session;
        _log = log;
        // AutoPlay starts a source as soon as it is assigned; Open and fallback also call Play
        // explicitly.
        _player = new MediaPlayer { AutoPlay = true };
        _player.MediaOpened += OnMediaOpened;
        _player.MediaFailed += OnMediaFailed;
        _player.MediaEnded += OnMediaEnded;
        _player.PlaybackSession.PlaybackStateChanged += OnPlaybackStateChanged;
        _player.PlaybackSession.PositionChanged += OnPositionChanged;
    }

    /// <summary>
    /// Only blank alternates are dropped here, so an alternate equal to ResolvedUrl is retried as a
    /// separate attempt.
    /// </summary>
    public void Open(StreamTarget target)
    {
        var player = _player;
        if (player is null) return;

        _currentKind = target.Kind;
        _firstFrameReported = false;
        _sourceAttempt = 1;
        _alternateUrls.Clear();
        if (target.AlternateUrls is not null)
        {
            foreach (var u in target.AlternateUrls)
            {
                if (!string.IsNullOrWhiteSpace(u)) _alternateUrls.Enqueue(u);
            }
        }

        Event?.Invoke(new EngineEvent.Connecting(Session));
        _log.Add("LIVE_SOURCE_START", $"session={Session} attempt={_sourceAttempt} alternates={_alternateUrls.Count}");

        try
        {
            player.Source = MediaSource.CreateFromUri(new Uri(target.ResolvedUrl));
            // A resume position applies only to non-live content above 1 s.
            if (target.StartPositionSeconds > 1 && _currentKind != StreamKind.Live)
                player.PlaybackSession.Position = TimeSpan.FromSeconds(target.StartPositionSeconds);
            player.Play();
            StartConnectionWatchdog();
        }
        catch (Exception ex)
        {
            _log.Add("ERROR", $"session={Session} open reason={DiagnosticsLog.Sanitize(ex.Message)}");
            // An exception while opening falls back to alternates whatever the stream kind.
            TryNextSourceOrFail("open_exception");
        }
    }

    public void Play()
    {
        // Play, Pause, Seek and SetVolume swallow player errors, and they do nothing after release
        // because _player is null by then.
        try { _player?.Play(); } catch { }
    }

    public void Pause()
    {
        try { _player?.Pause(); } catch { }
    }

    public void Seek(double seconds)
    {
        var player = _player;
        if (player is null) return;
        try
        {
            player.PlaybackSession.Position = TimeSpan.FromSeconds(Math.Max(0, seconds));
        }
        catch { }
    }

    public void SetVolume(double volume)
    {
        var player = _player;
        if (player is null) return;
        // Clamped to 0..1, so 1.4 becomes 1 and -0.2 becomes 0.
        try { player.Volume = Math.Clamp(volume, 0, 1); }
        catch { }
    }

    private void StartConnectionWatchdog()
    {
        CancelConnectionWatchdog();
        var cts = new CancellationTokenSource();
        _connectionTimeoutCts = cts;
        // Captured so that a watchdog whose attempt has been superseded exits, even if its
        // cancellation raced with the delay finishing.
        var attemptForWatchdog = _sourceAttempt;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(LiveConnectionTimeoutSeconds), cts.Token);
                if (cts.IsCancellationRequested) return;
                if (_released != 0) return;
                if (_firstFrameReported) return;
                if (attemptForWatchdog != _sourceAttempt) return;
                _log.Add("LIVE_STALL", $"session={Session} attempt={attemptForWatchdog} timeout={LiveConnectionTimeoutSeconds}s");
                TryNextSourceOrFail("connection_timeout");
            }
            catch (OperationCanceledException)
            {
                // Watchdog reemplazado por un nuevo intento.
            }
            catch (Exception ex)
            {
                _log.Add("ERROR", $"session={Session} watchdog reason={DiagnosticsLog.Sanitize(ex.Message)}");
            }
        });
    }

    private void CancelConnectionWatchdog()
    {
        var cts = Interlocked.Exchange(ref _connectionTimeoutCts, null);
        if (cts is null) return;
        try { cts.Cancel(); } catch { }
        try { cts.Dispose(); } catch { }
    }

    /// <summary>
    /// Called from the watchdog, failure callbacks and Open; a failed switch recurses until the
    /// queue is empty. The Failed event carries a fixed message, while the reason appears only in
    /// the log.
    /// </summary>
    private void TryNextSourceOrFail(string reason)
    {
        if (_released != 0) return;
        string? next = null;
        lock (_sync)
        {
            if (_alternateUrls.Count > 0)
            {
                next = _alternateUrls.Dequeue();
                _sourceAttempt++;
                _firstFrameReported = false;
            }
        }

        if (!string.IsNullOrWhiteSpace(next))
        {
            _log.Add("LIVE_FALLBACK", $"session={Session} reason={reason} attempt={_sourceAttempt}");
            Event?.Invoke(new EngineEvent.Connecting(Session));
            try
            {
                var player = _player;
                if (player is null) return;
                // Pausing and clearing the old source before assigning the new one releases the
                // previous stream first.
                try { player.Pause(); } catch { }
                player.Source = null;
                player.Source = MediaSource.CreateFromUri(new Uri(next));
                player.Play();
                StartConnectionWatchdog();
            }
            catch (Exception ex)
            {
                _log.Add("ERROR", $"session={Session} fallback reason={DiagnosticsLog.Sanitize(ex.Message)}");
                TryNextSourceOrFail("fallback_exception");
            }
            return;
        }

        // This branch runs when no alternates are left; the watchdog is cancelled so a late
        // timeout cannot re-enter here.
        CancelConnectionWatchdog();
        _log.Add("LIVE_FAILED", $"session={Session} reason={reason} attempts={_sourceAttempt}");
        Event?.Invoke(new EngineEvent.Failed(Session, "No fue posible iniciar este canal."));
    }

    // --- Eventos MediaPlayer (threads arbitrarios) ---

    private void OnMediaOpened(MediaPlayer sender, object args)
    {
        _log.Add("MEDIA_OPENED", $"session={Session} attempt={_sourceAttempt}");
    }

    /// <summary>
    /// Opening and Buffering both map to Buffering. The first Playing of each attempt raises
    /// FirstFrame and stops the watchdog, and every Playing raises PlayingConfirmed. All other
    /// states are ignored.
    /// </summary>
    private void OnPlaybackStateChanged(MediaPlaybackSession sender, object args)
    {
        if (_released != 0) return;
        switch (sender.PlaybackState)
        {
            case MediaPlaybackState.Buffering:
            case MediaPlaybackState.Opening:
                Event?.Invoke(new EngineEvent.Buffering(Session));
                break;
            case MediaPlaybackState.Playing:
                if (!_firstFrameReported)
                {
                    _firstFrameReported = true;
                    CancelConnectionWatchdog();
                    _log.Add("LIVE_FIRST_FRAME", $"session={Session} attempt={_sourceAttempt}");
                    Event?.Invoke(new EngineEvent.FirstFrame(Session));
                }
                Event?.Invoke(new EngineEvent.PlayingConfirmed(Session));
                break;
            case MediaPlaybackState.Paused:
                Event?.Invoke(new EngineEvent.Paused(Session));
                break;
        }
    }

    private void OnPositionChanged(MediaPlaybackSession sender, object args)
    {
        if (_released != 0) return;
        // Errors reading Position or NaturalDuration are swallowed, so that progress update is
        // simply skipped.
        try
        {
            Event?.Invoke(new EngineEvent.Progress(
                Session,
                sender.Position.TotalSeconds,
                sender.NaturalDuration.TotalSeconds));
        }
        catch { }
    }

    /// <summary>
    /// Live sources fall back to the next alternate. Any other kind fails immediately with the
    /// sanitized error code text.
    /// </summary>
    private void OnMediaFailed(MediaPlayer sender, MediaPlayerFailedEventArgs args)
    {
        if (_released != 0) return;
        var msg = DiagnosticsLog.Sanitize(args.Error.ToString());
        _log.Add("LIVE_MEDIA_FAILED", $"session={Session} attempt={_sourceAttempt} reason={msg}");
        if (_currentKind == StreamKind.Live)
            TryNextSourceOrFail(msg);
        else
        {
            CancelConnectionWatchdog();
            Event?.Invoke(new EngineEvent.Failed(Session, msg));
        }
    }

    private void OnMediaEnded(MediaPlayer sender, object args)
    {
        // There is no _released check because ReleaseAsync detaches this handler.
        CancelConnectionWatchdog();
        Event?.Invoke(new EngineEvent.Ended(Session));
    }

    /// <summary>
    /// Idempotent. _player is nulled and the handlers are detached synchronously, so public methods
    /// and callbacks stop at once. The pool thread then pauses, clears the source and disposes the
    /// player.
    /// </summary>
    public Task ReleaseAsync()
    {
        if (Interlocked.Exchange(ref _released, 1) != 0)
            return Task.CompletedTask;

        CancelConnectionWatchdog();

        var player = _player;
        _player = null;
        _alternateUrls.Clear();
        Event = null;

        if (player is null) return Task.CompletedTask;

        player.MediaOpened -= OnMediaOpened;
        player.MediaFailed -= OnMediaFailed;
        player.MediaEnded -= OnMediaEnded;
        player.PlaybackSession.PlaybackStateChanged -= OnPlaybackStateChanged;
        player.PlaybackSession.PositionChanged -= OnPositionChanged;

        // Dispose en thread propio según patrón probado (sin ReleaseAndRecreate).
        return Task.Run(() =>
        {
            try { player.Pause(); } catch { }
            try { player.Source = null; } catch { }
            try { player.Dispose(); }
            catch (Exception ex) { _log.Add("ERROR", $"session={Session} release reason={DiagnosticsLog.Sanitize(ex.Message)}"); }
            _log.Add("NATIVE_RELEASE", $"session={Session} completed");
        });
    }

    /// <summary>
    /// Shares ReleaseAsync's one-shot guard, so disposing after an explicit release does nothing
    /// further.
    /// </summary>
    public async ValueTask DisposeAsync() => await ReleaseAsync().ConfigureAwait(false);
}
