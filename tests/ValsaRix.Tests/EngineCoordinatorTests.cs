/*
 * Checks that EngineCoordinator keeps at most one LibVLC engine alive. Acquiring a second engine
 * releases the first and logs VLC_RELEASE with the first engine's session, and ReleaseAsync brings
 * both the engine count and the connection count to zero.
 */
using ValsaRix.Diagnostics;
using ValsaRix.Player;
using Xunit;

namespace ValsaRix.Tests;

public class EngineCoordinatorTests
{
    [Fact]
    public async Task Only_one_real_engine_lives_at_a_time()
    {
        var log = new DiagnosticsLog();
        var coordinator = new EngineCoordinator(log);

        var first = await coordinator.AcquireAsync(s => new LibVlcPlaybackEngine(s, log));
        Assert.Equal(1, coordinator.ActiveEngineCount);
        Assert.Equal(1, coordinator.ActiveConnectionCount);

        var second = await coordinator.AcquireAsync(s => new LibVlcPlaybackEngine(s, log));
        Assert.NotEqual(first.Session, second.Session);
        Assert.Same(second, coordinator.Active);
        Assert.Equal(1, coordinator.ActiveEngineCount);
        Assert.Contains(log.Snapshot(), e => e.Type == "VLC_RELEASE" && e.Detail.Contains($"session={first.Session}"));

        await coordinator.ReleaseAsync();
        Assert.Null(coordinator.Active);
        Assert.Equal(0, coordinator.ActiveEngineCount);
        Assert.Equal(0, coordinator.ActiveConnectionCount);
    }
}
