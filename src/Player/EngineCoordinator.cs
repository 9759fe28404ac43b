/*
 * Keeps at most one playback engine alive at a time, with a one-permit semaphore around both
 * acquiring and releasing. AcquireAsync tears down the current engine, checks that both counters
 * are back to zero, then builds a new engine through the caller's factory under a fresh session
 * id. ReleaseActiveCoreAsync does the teardown for both public methods and assumes the caller
 * already holds the gate. The engine and connection counters move together, and each start and
 * stop is written to the diagnostics log.
 */
using ValsaRix.Diagnostics;

namespace ValsaRix.Player;

/// <summary>Control de vida único: garantiza que nunca exista más de un motor activo ocupando recursos físicos.</summary>
public sealed class EngineCoordinator
{
    private readonly DiagnosticsLog _log;
    private IPlaybackEngine? _active;
    private int _engineCount;
    private int _connectionCount;
    /// <summary>
    /// A single permit stops an acquire and a release from interleaving their teardown and startup
    /// steps.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public EngineCoordinator(DiagnosticsLog log)
    {
        _log = log;
    }

    /// <summary>
    /// Volatile.Read lets callers outside the gate see the latest counter value.
    /// </summary>
    public int ActiveEngineCount => Volatile.Read(ref _engineCount);
    public int ActiveConnectionCount => Volatile.Read(ref _connectionCount);
    public IPlaybackEngine? Active => _active;

    /// <summary>Libera el motor activo (si lo hay) y devuelve un motor nuevo para una sesión nueva.</summary>
    public async Task<IPlaybackEngine> AcquireAsync(Func<PlayerSessionId, IPlaybackEngine> factory)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await ReleaseActiveCoreAsync().ConfigureAwait(false);

            // Teardown always decrements both counters, even when it fails, so this throws only if
            // a count stayed above zero. The factory is never called in that case.
            if (ActiveEngineCount != 0 || ActiveConnectionCount != 0)
            {
                throw new InvalidOperationException("Recursos físicos no liberados: no se autoriza una nueva sesión.");
            }

            var session = PlayerSessionId.Next();
            // If the factory throws, _active stays null, the counters are unchanged and the
            // finally still frees the gate.
            var engine = factory(session);
            _active = engine;
            Interlocked.Increment(ref _engineCount);
            Interlocked.Increment(ref _connectionCount);
            _log.Add("ENGINE_START", $"session={session} engine={engine.EngineName}");
            _log.Add("CONNECTION_COUNT", $"engines={ActiveEngineCount} connections={ActiveConnectionCount}");
            return engine;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ReleaseAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await ReleaseActiveCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ReleaseActiveCoreAsync()
    {
        var engine = _active;
        if (engine is null)
        {
            return;
        }

        // _active is cleared before any await, so Active reports null during teardown and a
        // failing engine is never released twice.
        _active = null;

        try
        {
            // Dispose runs even when release throws, so the engine's native resources are freed.
            try { await engine.ReleaseAsync().ConfigureAwait(false); }
            finally { await engine.DisposeAsync().ConfigureAwait(false); }
        }
        catch (Exception ex)
        {
            // The failure is logged and swallowed, so AcquireAsync goes on to start a new engine
            // after a failed release.
            _log.Add("ERROR", "release_failed reason=" + DiagnosticsLog.Sanitize(ex.Message));
        }
        finally
        {
            // The greater-than-zero guards keep both counters from going negative.
            if (ActiveConnectionCount > 0)
            {
                Interlocked.Decrement(ref _connectionCount);
            }

            if (ActiveEngineCount > 0)
            {
                Interlocked.Decrement(ref _engineCount);
            }

            _log.Add("ENGINE_STOP", $"session={engine.Session}");
            _log.Add("CONNECTION_COUNT", $"engines={ActiveEngineCount} connections={ActiveConnectionCount}");
        }
    }
}
