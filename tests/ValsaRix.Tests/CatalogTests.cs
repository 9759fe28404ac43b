using ValsaRix.Catalog;
using ValsaRix.Networking;
using Xunit;

namespace ValsaRix.Tests;

[Collection("stand-in")]
public class CatalogTests(StandInFixture standIn)
{
    /// <summary>
    /// Only the api, identity and log are needed; the fourth element, the store, is discarded.
    /// </summary>
    private async Task<CatalogService> CatalogAsync()
    {
        var (api, identity, log, _) = await standIn.ActivatedClientAsync();
        return new CatalogService(api, identity, log);
    }

    [Fact]
    public async Task Categories_of_each_tab()
    {
        var catalog = await CatalogAsync();
        // Live categories are compared by display name, movie categories by id, and series
        // categories only by count.
        Assert.Equal(["Música", "Noticias y deportes"], (await catalog.CategoriesAsync("live")).Select(c => c.Name));
        Assert.Equal(["20", "21"], (await catalog.CategoriesAsync("vod")).Select(c => c.Id));
        Assert.Equal(2, (await catalog.CategoriesAsync("series")).Count);
    }

    [Fact]
    public async Task Movies_come_in_pages_of_60_newest_first()
    {
        var catalog = await CatalogAsync();
        // Pages are numbered from 1 and a null category means the whole tab. With 63 movies, page
        // 1 holds 60 with HasMore true, and page 2 holds the remaining 3 with HasMore false.
        var first = await catalog.PageAsync("vod", null, 1);
        Assert.Equal(60, first.Items.Count);
        Assert.True(first.HasMore);
        Assert.Equal(63, first.Total);
        Assert.All(first.Items, i => Assert.StartsWith("http://127.0.0.1:", i.ImageUrl));

        var second = await catalog.PageAsync("vod", null, 2);
        Assert.Equal(3, second.Items.Count);
        Assert.False(second.HasMore);
        // No id appears on both pages, so the pages do not overlap, and the first item of page 1
        // is the newest title.
        Assert.Empty(first.Items.Select(i => i.Id).Intersect(second.Items.Select(i => i.Id)));
        Assert.Equal("Fin de semana", first.Items[0].Title);
    }

    [Fact]
    public async Task Search_and_category_filter()
    {
        var catalog = await CatalogAsync();
        // The search NOCHE matches titles with "noche" in any case and at any position, as in "La
        // noche del faro". The results are sorted before comparing, so their order does not matter
        // here.
        var found = await catalog.PageAsync("vod", null, 1, "NOCHE");
        Assert.Equal(["La noche del faro", "Noche de chicas", "Noche de estreno", "Noche de tormenta"], found.Items.Select(i => i.Title).Order());
        Assert.Equal(4, found.Total);

        // Category 11 on the live tab yields only its three channels, in server order, each tagged
        // with kind live.
        var news = await catalog.PageAsync("live", "11", 1);
        Assert.Equal(["Noticias Ya", "Canal Deportes", "Mundo Noticias"], news.Items.Select(i => i.Title));
        Assert.All(news.Items, i => Assert.Equal("live", i.Kind));
    }

    [Fact]
    public async Task A_revisited_page_comes_from_memory()
    {
        var (api, identity, log, _) = await standIn.ActivatedClientAsync();
        var catalog = new CatalogService(api, identity, log);
        var page = await catalog.PageAsync("series", null, 1);
        // With the token gone, any real request would fail, so getting the very same page object
        // shows it came from memory. An empty category and an empty search hit the same cache
        // entry as null and no search.
        api.SessionToken = null;
        Assert.Same(page, await catalog.PageAsync("series", "", 1, ""));
        catalog.ClearCache();
        // After ClearCache the tokenless request reaches the server and yields an empty page
        // instead of throwing.
        Assert.Empty((await catalog.PageAsync("series", null, 1)).Items);
    }

    [Fact]
    public async Task Home_document_has_sections_totals_and_account()
    {
        var catalog = await CatalogAsync();
        // The returned JsonDocument is disposed by the using. Its root carries a home object with
        // the account, subscription, totals and sections.
        using var doc = await catalog.HomeRawAsync();
        var home = doc!.RootElement.GetProperty("home");
        Assert.StartsWith("Cliente ", home.GetProperty("account").GetProperty("client_name").GetString());
        Assert.False(home.GetProperty("subscription").GetProperty("expired").GetBoolean());
        Assert.Equal(6, home.GetProperty("totals").GetProperty("channels_total").GetInt32());
        Assert.Equal(63, home.GetProperty("totals").GetProperty("movies_total").GetInt32());
        var keys = home.GetProperty("sections").EnumerateArray().Select(s => s.GetProperty("key").GetString()).ToList();
        // Section keys keep server order and can repeat, as premieres does.
        Assert.Equal(["premieres", "featured", "premieres", "sports", "recommended"], keys);
        var firstItem = home.GetProperty("sections")[0].GetProperty("items")[0];
        Assert.Equal("vod", firstItem.GetProperty("kind").GetString());
        Assert.Equal("La noche del faro", firstItem.GetProperty("name").GetString());
    }

    [Fact]
    public async Task Series_info_lists_seasons_and_episodes_in_order()
    {
        var catalog = await CatalogAsync();
        var detail = await catalog.SeriesInfoAsync("302");
        Assert.Equal("Frontera", detail!.Name);
        Assert.Equal([1, 2, 3], detail.Seasons.Select(s => s.SeasonNumber));
        Assert.Equal([1, 2], detail.Seasons[0].Episodes.Select(e => e.EpisodeNumber!.Value));
        Assert.Equal("302101", detail.Seasons[0].Episodes[0].Id);
    }

    [Fact]
    public async Task Series_info_with_an_array_root_gives_a_series_without_seasons()
    {
        var (_, identity, log, _) = await standIn.ActivatedClientAsync();
        // The Answer handler stands in for the network, so every request gets the body [] whatever
        // path it asks for.
        var catalog = new CatalogService(new ApiClient(log, new HttpClient(new Answer("[]"))), identity, log);
        var detail = await catalog.SeriesInfoAsync("302");
        // A JSON array where an object is expected still yields a detail that carries the
        // requested id and has no seasons, not null.
        Assert.Equal("302", detail!.Id);
        Assert.Empty(detail.Seasons);
    }

    /// <summary>A server that answers every request with the same JSON body.</summary>
    private sealed class Answer(string body) : HttpMessageHandler
    {
        /// <summary>
        /// Every call builds a new 200 response with the same body and ignores the request.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(body) });
    }

    [Fact]
    public async Task Playback_resolves_a_url_with_its_alternates()
    {
        var catalog = await CatalogAsync();
        // The extra query text is passed raw, with its leading ampersand. For channel 103 the main
        // URL ends in offline.ts, and its single alternate is clip.mp4 on the media root.
        var live = await catalog.ResolvePlaybackAsync("play_live", "&id=103");
        Assert.EndsWith("/media/offline.ts", live!.Url);
        Assert.Equal([standIn.ApiBase.Replace("/api/public", "") + "/media/clip.mp4"], live.AlternateUrls);

        var episode = await catalog.ResolvePlaybackAsync("play_series", "&id=301102&container=mp4");
        Assert.Equal(("mp4", "video/mp4"), (episode!.Ext, episode.Mime));
        Assert.Empty(episode.AlternateUrls);
        using var http = new HttpClient();
        // Downloading the resolved URL shows that it really serves the file, and 76312 bytes is
        // that file's length.
        Assert.Equal(76312, (await http.GetByteArrayAsync(episode.Url)).Length);
    }

    [Fact]
    public async Task Without_the_token_content_answers_null()
    {
        var (api, identity, log, _) = await standIn.ActivatedClientAsync();
        // With the token dropped before the catalog is built, list calls give empty, detail calls
        // give null, and LastError keeps the server's session message.
        api.SessionToken = null;
        var catalog = new CatalogService(api, identity, log);
        Assert.Empty(await catalog.CategoriesAsync("live"));
        Assert.Null(await catalog.SeriesInfoAsync("301"));
        Assert.Equal("Sesión no válida.", api.LastError);
    }

    [Fact]
    public async Task A_refused_activation_keeps_the_server_text()
    {
        var (api, identity, _, _) = await standIn.ActivatedClientAsync();
        // Called directly on ApiClient, a refused code answers null and keeps the server's message
        // in LastError.
        Assert.Null(await api.ActivateWithCodeAsync(identity.InstallationId, "NOPE"));
        Assert.Equal("Código de activación no válido.", api.LastError);
    }

    [Fact]
    public async Task The_support_code_is_checked_by_the_server()
    {
        var (api, identity, _, _) = await standIn.ActivatedClientAsync();
        standIn.State.SetSupportCode("soporte-77");
        Assert.Null(await api.BenchAuthAsync(identity.InstallationId, "otro"));
        using var ok = await api.BenchAuthAsync(identity.InstallationId, " soporte-77 ");
        Assert.True(ok!.RootElement.GetProperty("ok").GetBoolean());
    }
}
