using ValsaRix.Diagnostics;
using ValsaRix.Persistence;

namespace ValsaRix.Player;

public enum PlaybackState { Idle, Connecting, Buffering, Playing, Paused, Ended, Failed }

/// <summary>Reproducción de la app: crea y libera los motores a través de EngineCoordinator, sigue
/// sus eventos, guarda las posiciones de reanudación y aplica volumen y geometría.</summary>
public sealed class PlaybackController
{
    private readonly EngineCoordinator _coordinator;
    private readonly ResumeStore _resume;
    private readonly DiagnosticsLog _log;
    private readonly object _sync = new();
    private IPlaybackEngine? _engine;
    private StreamKind _kind;
    private string? _resumeKey;
    private double _surfaceWidth;
    private double _surfaceHeight;

    public PlaybackController(EngineCoordinator coordinator, ResumeStore resume, DiagnosticsLog log)
    {
        _coordinator = coordinator;
        _resume = resume;
        _log = log;
    }

    /// <summary>Raised after every change, from any thread.</summary>
    public event Action? Changed;

    public PlaybackState State { get; private set; }
    public bool HasFirstFrame { get; private set; }
    /// <summary>True from the start until the first frame; false once Failed or Idle.</summary>
    public bool OverlayVisible { get; private set; }
    public double Position { get; private set; }
    public double Duration { get; private set; }
    public uint VideoWidth { get; private set; }
    public uint VideoHeight { get; private set; }
    /// <summary>By lines of video: 2160 gives "4K", 1080 "FHD", 720 "HD", fewer "SD"; unknown "".</summary>
    public string QualityTier => VideoHeight >= 2160 ? "4K" : VideoHeight >= 1080 ? "FHD" : VideoHeight >= 720 ? "HD" : VideoHeight > 0 ? "SD" : "";
    /// <summary>0..1, kept across sessions.</summary>
    public double Volume { get; private set; } = 1.0;
    public bool Muted { get; private set; }
    public GeometryController Geometry { get; } = new();
    public LibVlcPlaybackEngine? VlcEngine => _engine as LibVlcPlaybackEngine;
#if WINDOWS
    public Windows.Media.Playback.MediaPlayer? MediaPlayer => (_engine as NativePlaybackEngine)?.MediaPlayer;
#endif

    public async Task StartAsync(StreamTarget target, string? resumeKey, IntPtr hVideo = default)
    {
        // The coordinator releases the previous engine before the new one is created.
        var engine = await _coordinator.AcquireAsync(session => CreateEngine(session, target)).ConfigureAwait(false);
        lock (_sync)
        {
            _engine = engine;
            _kind = target.Kind;
            _resumeKey = resumeKey;
            State = PlaybackState.Connecting;
            HasFirstFrame = false;
            OverlayVisible = true;
            VideoWidth = VideoHeight = 0;
            Position = target.StartPositionSeconds;
            Duration = 0;
            Geometry.ResetForNewSession();
        }
        engine.Event += OnEngineEvent;
        if (engine is LibVlcPlaybackEngine vlc) vlc.VideoHandle = hVideo;
        ApplyVolume();
        _log.Add("PLAYBACK_START", $"session={engine.Session} engine={engine.EngineName} kind={target.Kind} resume={resumeKey is not null}");
        Changed?.Invoke();
        engine.Open(target);
    }

    private IPlaybackEngine CreateEngine(PlayerSessionId session, StreamTarget target)
    {
#if WINDOWS
        // HLS plays on Windows' own MediaPlayer; everything else on LibVLC.
        if (Uri.TryCreate(target.ResolvedUrl, UriKind.Absolute, out var uri) &&
            uri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
            return new NativePlaybackEngine(session, _log);
#endif
        return new LibVlcPlaybackEngine(session, _log);
    }

    private void OnEngineEvent(EngineEvent e)
    {
        lock (_sync)
        {
            // Events of an engine that is no longer current are dropped.
            if (_engine is null || e.Session != _engine.Session) return;
            switch (e)
            {
                case EngineEvent.Connecting:
                    State = PlaybackState.Connecting;
                    break;
                case EngineEvent.Buffering:
                    if (!HasFirstFrame) State = PlaybackState.Buffering;
                    break;
                case EngineEvent.FirstFrame:
                    HasFirstFrame = true;
                    OverlayVisible = false;
                    break;
                case EngineEvent.PlayingConfirmed:
                    State = PlaybackState.Playing;
                    break;
                case EngineEvent.Paused:
                    State = PlaybackState.Paused;
                    break;
                case EngineEvent.Progress p:
                    Position = p.Position;
                    Duration = p.Duration;
                    if (_resumeKey is not null) _resume.Track(_resumeKey, p.Position, p.Duration);
                    break;
                case EngineEvent.VideoDimensions d:
                    VideoWidth = d.Width;
                    VideoHeight = d.Height;
                    break;
                case EngineEvent.Failed:
                    State = PlaybackState.Failed;
                    OverlayVisible = false;
                    break;
                case EngineEvent.Ended:
                    State = PlaybackState.Ended;
                    // Tracked at the duration, which removes the entry: the stream was watched to the end.
                    if (_resumeKey is not null) _resume.Track(_resumeKey, Duration, Duration);
                    break;
            }
        }
        // The scale is set off the engine's event thread, which LibVLC must not be called back on.
        if (e is EngineEvent.VideoDimensions) _ = Task.Run(ApplyGeometry);
        Changed?.Invoke();
    }

    public void TogglePause()
    {
        var engine = _engine;
        if (engine is null) return;
        if (State == PlaybackState.Paused) engine.Play(); else engine.Pause();
    }

    /// <summary>Not for live; clamped to 0..Duration.</summary>
    public void SeekTo(double seconds)
    {
        var engine = _engine;
        if (engine is null || _kind == StreamKind.Live) return;
        var target = Math.Clamp(seconds, 0, Math.Max(0, Duration));
        engine.Seek(target);
        Position = target;
        _log.Add("PLAYBACK_SEEK", $"session={engine.Session} target={(int)target}s");
        Changed?.Invoke();
    }

    public void SeekRelative(double delta) => SeekTo(Position + delta);

    public void ChangeVolume(double delta)
    {
        // Rounded to hundredths so repeated steps of 0.10 land on whole percentages.
        Volume = Math.Round(Math.Clamp(Volume + delta, 0, 1), 2);
        ApplyVolume();
        Changed?.Invoke();
    }

    public void ToggleMute()
    {
        Muted = !Muted;
        ApplyVolume();
        Changed?.Invoke();
    }

    /// <summary>The engine gets 0 while muted.</summary>
    private void ApplyVolume() => _engine?.SetVolume(Muted ? 0 : Volume);

    public void CycleGeometry()
    {
        var mode = Geometry.Next();
        _log.Add("PLAYBACK_GEOMETRY", $"mode={mode}");
        ApplyGeometry();
        Changed?.Invoke();
    }

    /// <summary>The video area in physical pixels.</summary>
    public void SetSurfaceSize(double width, double height)
    {
        _surfaceWidth = width;
        _surfaceHeight = height;
        ApplyGeometry();
    }

    /// <summary>VLC draws the video at drawn width / video width; 0 (fit the window) while a size is unknown.</summary>
    private void ApplyGeometry()
    {
        var player = VlcEngine?.VlcMediaPlayer;
        if (player is null) return;
        var videoWidth = VideoWidth;
        var videoHeight = VideoHeight;
        var scale = videoWidth > 0 && videoHeight > 0
            ? Geometry.Compute(videoWidth, videoHeight, _surfaceWidth, _surfaceHeight).Width / videoWidth
            : 0;
        try { player.Scale = (float)scale; }
        catch (Exception ex) { _log.Add("ERROR", "vlc_scale reason=" + DiagnosticsLog.Sanitize(ex.Message)); }
    }

    /// <summary>Commits the resume position unless the stream ended, releases the engine and returns to Idle.</summary>
    public async Task StopCurrentAsync()
    {
        lock (_sync)
        {
            if (_engine is null) return;
            if (_resumeKey is not null && State != PlaybackState.Ended) _resume.Commit(_resumeKey, Position, Duration);
            _log.Add("PLAYBACK_STOP", $"session={_engine.Session} state={State} position={(int)Position}s");
            _engine = null;
            _resumeKey = null;
            State = PlaybackState.Idle;
            HasFirstFrame = false;
            OverlayVisible = false;
        }
        await _coordinator.ReleaseAsync().ConfigureAwait(false);
        Changed?.Invoke();
    }

    /// <summary>When the player or the app closes.</summary>
    public Task ExitAsync() => StopCurrentAsync();
}
