using ValsaRix.App;
using Xunit;

namespace ValsaRix.Tests;

[Collection("stand-in")]
public class FavoritesTests(StandInFixture standIn)
{
    private async Task<AppServices> ActiveServicesAsync(string folder)
    {
        var services = new AppServices(folder);
        await services.Activation.BootstrapAsync(default);
        // A folder that already holds an active device gets a token from bootstrap. Only otherwise
        // is a new account added and used, so the restart keeps the first account.
        if (services.Api.SessionToken is null)
        {
            var (user, pass, _) = standIn.AddAccount();
            await services.Activation.ActivateWithCredentialsAsync(user, pass);
        }
        return services;
    }

    /// <summary>The favorites tab's first page, once it holds the expected items.</summary>
    private static async Task<List<(string Kind, string Id)>> FavoritesTabAsync(AppServices services, int expected)
    {
        // Polls every 50 ms for up to 10 seconds, and on timeout returns what it last saw so the
        // caller's assertion shows the difference. Sorting keeps the comparison independent of
        // server order.
        for (var until = DateTime.UtcNow.AddSeconds(10); ; await Task.Delay(50))
        {
            var items = (await services.Catalog.PageAsync("favorites", null, 1)).Items.Select(i => (i.Kind, i.Id)).Order().ToList();
            if (items.Count == expected || DateTime.UtcNow > until) return items;
        }
    }

    [Fact]
    public async Task Marked_items_show_on_the_favorites_tab_with_their_own_kinds_until_unmarked()
    {
        var services = await ActiveServicesAsync(Directory.CreateTempSubdirectory("valsarix-").FullName);
        Assert.True(services.Favorites.Toggle("vod", "201"));
        Assert.True(services.Favorites.Toggle("live", "101"));
        Assert.Equal([("live", "101"), ("vod", "201")], await FavoritesTabAsync(services, 2));
        Assert.True(services.Favorites.IsFavorite("vod", "201"));

        Assert.False(services.Favorites.Toggle("vod", "201"));
        Assert.False(services.Favorites.Toggle("live", "101"));
        Assert.Empty(await FavoritesTabAsync(services, 0));
        Assert.False(services.Favorites.IsFavorite("live", "101"));
    }

    [Fact]
    public async Task A_toggle_made_while_the_server_is_down_is_delivered_at_the_next_start()
    {
        var folder = Directory.CreateTempSubdirectory("valsarix-").FullName;
        await ActiveServicesAsync(folder);

        // Nothing answers on localhost port 1, so the background favorites call fails and logs an
        // ERROR entry, which the loop below waits for.
        Environment.SetEnvironmentVariable("VALSARIX_API_BASE", "http://localhost:1/api/public");
        try
        {
            var offline = new AppServices(folder);
            Assert.True(offline.Favorites.Toggle("series", "301"));
            for (var until = DateTime.UtcNow.AddSeconds(10); !offline.Log.Snapshot().Any(e => e.Type == "ERROR"); await Task.Delay(50))
                Assert.True(DateTime.UtcNow < until, "the offline toggle never failed");
            // The extra pause gives the failed toggle time to be recorded for retry before the
            // variable is restored and the folder is reused.
            await Task.Delay(200);
        }
        finally { Environment.SetEnvironmentVariable("VALSARIX_API_BASE", standIn.ApiBase); }

        // As MainWindow starts: bootstrap, then the queued retries.
        var restarted = await ActiveServicesAsync(folder);
        // Right after bootstrap the server still lists no favorites, so the queued toggle is not
        // sent by start-up alone.
        Assert.Empty((await restarted.Catalog.PageAsync("favorites", null, 1)).Items);
        await restarted.Favorites.SyncPendingAsync();
        Assert.Equal([("series", "301")], await FavoritesTabAsync(restarted, 1));
    }
}
