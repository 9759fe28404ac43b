using ValsaRix.Catalog;
using ValsaRix.Diagnostics;
using ValsaRix.Persistence;
using ValsaRix.Player;
using Xunit;

namespace ValsaRix.Tests;

[Collection("stand-in")]
public class PlaybackTests(StandInFixture standIn)
{
    /// <summary>
    /// Keeps the controller together with the parts it was built from, so tests can inspect engine
    /// counts, saved positions and log entries behind it.
    /// </summary>
    private sealed record Rig(PlaybackController Playback, EngineCoordinator Coordinator, ResumeStore Resume, CatalogService Catalog, DiagnosticsLog Log);

    private async Task<Rig> RigAsync()
    {
        var (api, identity, log, store) = await standIn.ActivatedClientAsync();
        var coordinator = new EngineCoordinator(log);
        var resume = new ResumeStore(store);
        return new Rig(new PlaybackController(coordinator, resume, log), coordinator, resume, new CatalogService(api, identity, log), log);
    }

    private static async Task<StreamTarget> ResolveAsync(Rig rig, StreamKind kind, string op, string id)
    {
        var resolution = await rig.Catalog.ResolvePlaybackAsync(op, "&id=" + id);
        // The title is fixed to t and the start position to 0, while the alternates come straight
        // from the resolution.
        return new StreamTarget(kind, id, resolution!.Url, "t", 0, resolution.AlternateUrls);
    }

    private static async Task WaitUntil(Func<bool> condition, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        // Checks every 50 ms and fails the test with "timed out" once the deadline passes.
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task A_movie_plays_tracks_its_position_and_stop_commits_it()
    {
        var rig = await RigAsync();
        var key = ResumeStore.MovieKey("201");
        await rig.Playback.StartAsync(await ResolveAsync(rig, StreamKind.Movie, "play_movie", "201"), key);
        // The overlay shows as soon as playback starts, and it is hidden again once the first
        // frame arrives.
        Assert.True(rig.Playback.OverlayVisible);

        await WaitUntil(() => rig.Playback.State == PlaybackState.Playing && rig.Playback.Position > 1);
        Assert.True(rig.Playback.HasFirstFrame);
        Assert.False(rig.Playback.OverlayVisible);
        // The clip lasts 20 seconds; precision 0 rounds both values before comparing.
        Assert.Equal(20, rig.Playback.Duration, 0);
        Assert.NotNull(rig.Resume.Get(key));

        await rig.Playback.StopCurrentAsync();
        Assert.Equal(PlaybackState.Idle, rig.Playback.State);
        // Stopping writes the final position to the resume store and releases the engine and its
        // connection.
        Assert.Equal(rig.Playback.Position, rig.Resume.Get(key)!.Position);
        Assert.Equal((0, 0), (rig.Coordinator.ActiveEngineCount, rig.Coordinator.ActiveConnectionCount));
    }

    [Fact]
    public async Task Pause_seek_volume_mute_and_geometry_reach_their_states()
    {
        var rig = await RigAsync();
        await rig.Playback.StartAsync(await ResolveAsync(rig, StreamKind.Movie, "play_movie", "230"), null);
        // Geometry scales are worked out against this surface size.
        rig.Playback.SetSurfaceSize(1280, 720);
        await WaitUntil(() => rig.Playback.State == PlaybackState.Playing && rig.Playback.Duration > 0 && rig.Playback.VideoHeight > 0);
        Assert.Equal("SD", rig.Playback.QualityTier);

        rig.Playback.TogglePause();
        await WaitUntil(() => rig.Playback.State == PlaybackState.Paused);
        rig.Playback.TogglePause();
        await WaitUntil(() => rig.Playback.State == PlaybackState.Playing);

        rig.Playback.SeekRelative(+10);
        await WaitUntil(() => rig.Playback.Position >= 10);

        rig.Playback.ChangeVolume(-0.3);
        // Volume is a fraction from 0 to 1 and is logged as a percentage, so 1.0 minus 0.3 logs
        // level=70. Muting logs level=0.
        Assert.Equal(0.7, rig.Playback.Volume);
        Assert.Contains(rig.Log.Snapshot(), e => e.Type == "VLC_AUDIO" && e.Detail.EndsWith("level=70 muted=False"));
        rig.Playback.ToggleMute();
        Assert.True(rig.Playback.Muted);
        Assert.EndsWith("level=0 muted=True", rig.Log.Snapshot().Last(e => e.Type == "VLC_AUDIO").Detail);

        // 426x240 on 1280x720: Ajustar fits the height (3.0), Llenar the width, Zoom 1.15 times the fit.
        var player = rig.Playback.VlcEngine!.VlcMediaPlayer!;
        // Ajustar is the starting mode, so once the video size is known the scale settles at 720 /
        // 240 = 3.0. Each cycle then moves on: Llenar 1280 / 426 ≈ 3.005, Zoom 3.0 × 1.15 = 3.45,
        // Original 1, and back to Ajustar.
        await WaitUntil(() => Math.Abs(player.Scale - 3.0f) < 0.01);
        foreach (var (mode, scale) in new[] { (GeometryMode.Llenar, 1280f / 426), (GeometryMode.Zoom, 3.45f), (GeometryMode.Original, 1f), (GeometryMode.Ajustar, 3f) })
        {
            rig.Playback.CycleGeometry();
            Assert.Equal(mode, rig.Playback.Geometry.Mode);
            Assert.Equal(scale, player.Scale, 0.01f);
        }

        await rig.Playback.ExitAsync();
    }

    [Fact]
    public async Task A_live_channel_whose_first_source_is_dead_plays_from_its_alternate()
    {
        var rig = await RigAsync();
        await rig.Playback.StartAsync(await ResolveAsync(rig, StreamKind.Live, "play_live", "103"), null);
        await WaitUntil(() => rig.Playback.HasFirstFrame && rig.Playback.State == PlaybackState.Playing);
        // The main source is dead, so a first frame together with a LIVE_FALLBACK log entry shows
        // that the alternate took over.
        Assert.Contains(rig.Log.Snapshot(), e => e.Type == "LIVE_FALLBACK");
        await rig.Playback.ExitAsync();
    }

    [Fact]
    public async Task A_dead_source_without_alternate_ends_failed_with_the_overlay_hidden()
    {
        var rig = await RigAsync();
        var dead = await ResolveAsync(rig, StreamKind.Live, "play_live", "103");
        // With the alternates removed nothing can take over, so playback must reach Failed with no
        // first frame and the overlay cleared.
        await rig.Playback.StartAsync(dead with { AlternateUrls = null }, null);
        await WaitUntil(() => rig.Playback.State == PlaybackState.Failed);
        Assert.False(rig.Playback.OverlayVisible);
        Assert.False(rig.Playback.HasFirstFrame);
        await rig.Playback.StopCurrentAsync();
        // Stopping after a failure still releases the engine.
        Assert.Equal(0, rig.Coordinator.ActiveEngineCount);
    }
}
