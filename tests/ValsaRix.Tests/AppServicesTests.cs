using System.Net;
using System.Net.Sockets;
using ApiServer;
using ValsaRix.Activation;
using ValsaRix.App;
using Xunit;

namespace ValsaRix.Tests;

[Collection("stand-in")]
public class AppServicesTests(StandInFixture standIn)
{
    /// <summary>
    /// Each call creates a new, empty, uniquely named folder, so every AppServices built on it
    /// starts with no stored installation.
    /// </summary>
    private static string NewFolder() => Directory.CreateTempSubdirectory("valsarix-").FullName;

    [Fact]
    public async Task A_new_installation_is_pending_and_a_wrong_code_is_refused_with_the_server_text()
    {
        var services = new AppServices(NewFolder());
        Assert.Equal(ActivationState.Pending, (await services.Activation.BootstrapAsync(default)).State);

        var refused = await services.Activation.ActivateWithCodeAsync("NO-EXISTE");
        Assert.Equal(new ActivationResult(ActivationState.Pending, "Código de activación no válido."), refused);
        Assert.Equal(ActivationState.Pending, services.Activation.State);
        Assert.Null(services.Api.SessionToken);
    }

    [Fact]
    public async Task Credentials_activate_and_a_second_start_opens_the_session_from_the_stored_secret()
    {
        var folder = NewFolder();
        var services = new AppServices(folder);
        await services.Activation.BootstrapAsync(default);
        var (user, pass, _) = standIn.AddAccount();

        var result = await services.Activation.ActivateWithCredentialsAsync(user, pass);
        Assert.Equal(ActivationState.Active, result.State);
        Assert.False(string.IsNullOrWhiteSpace(services.Api.SessionToken));
        Assert.NotEmpty(await services.Catalog.CategoriesAsync("live"));

        var restarted = new AppServices(folder);
        Assert.Equal(services.Identity.InstallationId, restarted.Identity.InstallationId);
        Assert.Equal(ActivationState.Active, (await restarted.Activation.BootstrapAsync(default)).State);
        Assert.NotEmpty(await restarted.Catalog.CategoriesAsync("vod"));
    }

    [Fact]
    public async Task An_expired_account_stays_out()
    {
        var services = new AppServices(NewFolder());
        await services.Activation.BootstrapAsync(default);
        var (_, _, code) = standIn.AddAccount(expiresAt: DateTimeOffset.UtcNow.AddDays(-1));

        Assert.Equal(ActivationState.Expired, (await services.Activation.ActivateWithCodeAsync(code)).State);
        Assert.Null(services.Api.SessionToken);
        Assert.Empty(await services.Catalog.CategoriesAsync("live"));
        Assert.Equal(ActivationState.Expired, (await services.Activation.BootstrapAsync(default)).State);
    }

    [Fact]
    public async Task With_the_stand_in_stopped_bootstrap_is_offline()
    {
        // Starting a throwaway server on port 0 and disposing it gives a real address that nothing
        // serves any more.
        var stopped = StandInServer.Build(["--urls", "http://127.0.0.1:0"], new StandInState());
        await stopped.StartAsync();
        var address = stopped.Urls.First();
        await stopped.DisposeAsync();
        // This must be set before the AppServices below is built; finally restores the fixture's
        // base for later tests.
        Environment.SetEnvironmentVariable("VALSARIX_API_BASE", address + "/api/public");
        try
        {
            var services = new AppServices(NewFolder());
            Assert.Equal(ActivationState.Offline, (await services.Activation.BootstrapAsync(default)).State);
        }
        finally { Environment.SetEnvironmentVariable("VALSARIX_API_BASE", standIn.ApiBase); }
    }

    [Fact]
    public async Task Images_come_from_the_server_then_the_cache_and_cancel_answers_null()
    {
        var images = new AppServices(NewFolder()).Images;
        // Media is served beside the API, so the poster URL is the API base with /api/public
        // swapped for the media path.
        var poster = standIn.ApiBase.Replace("/api/public", "/media/poster.png");
        var bytes = await images.GetAsync(poster);
        Assert.Equal(await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "media", "poster.png")), bytes);
        // Same-instance equality shows that the second call was served from the cache, not
        // downloaded again.
        Assert.Same(bytes, await images.GetAsync(poster));

        // A server that accepts the connection and never answers keeps the download pending.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // The listener's backlog accepts the connection but nothing ever reads or replies, so the
        // request hangs. The 200 ms delay lets it get under way before CancelPending cancels it.
        var pending = images.GetAsync($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/slow.png");
        await Task.Delay(200);
        images.CancelPending();
        Assert.Null(await pending);

        // A video file downloads like an image. Text that is not a URL and a file the server lacks
        // both answer null.
        Assert.NotNull(await images.GetAsync(poster.Replace("poster.png", "clip.mp4")));
        Assert.Null(await images.GetAsync("no es una url"));
        Assert.Null(await images.GetAsync(poster.Replace("poster.png", "missing.png")));
    }
}
