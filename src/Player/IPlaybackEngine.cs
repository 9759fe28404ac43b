namespace ValsaRix.Player;

/// <summary>Motor de reproducción de una sola sesión; EngineCoordinator lo crea y lo libera.</summary>
public interface IPlaybackEngine : IAsyncDisposable
{
    PlayerSessionId Session { get; }
    string EngineName { get; }
    event Action<EngineEvent>? Event;
    void Open(StreamTarget target);
    void Play();
    void Pause();
    void Seek(double seconds);
    /// <summary>Nivel de 0 a 1.</summary>
    void SetVolume(double volume);
    Task ReleaseAsync();
}
