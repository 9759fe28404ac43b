// Stand-in for the TV service's API: the catalogue read from data/catalog.json.
using System.Text.Json;

namespace ApiServer;

public sealed record Category(string Id, string Name);

public sealed record EpisodeData(string Id, string Title, int Episode, string? Container, string? Plot, string? Image, List<string>? Sources);

public sealed record SeasonData(int Season, List<EpisodeData> Episodes);

public sealed record Item(
    string Id, string Title, string CategoryId, string? Image, string? Backdrop, string? Container,
    DateTimeOffset? Added, string? Year, string? Genre, string? Rating, string? Plot,
    List<string>? Sources, List<SeasonData>? Seasons);

public sealed record Section(string Key, string Title, string ContentType, string? CategoryId, List<string> Items);

public sealed record Branding(string AppName, string PlatformName, string LogoUrl, string LogoIconUrl);

public sealed record CatalogData(
    Branding Branding, List<Category> LiveCategories, List<Category> VodCategories, List<Category> SeriesCategories,
    List<Item> Live, List<Item> Vod, List<Item> Series, List<Section> HomeSections)
{
    public const string Poster = "/media/poster.png";
    public const string Clip = "/media/clip.mp4";

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static CatalogData Load(string path) => JsonSerializer.Deserialize<CatalogData>(File.ReadAllText(path), Json)!;

    /// <summary>The list of a kind as the content call names it ("movie" is a vod).</summary>
    public List<Item>? ListOf(string kind) => kind switch
    {
        "live" => Live,
        "vod" or "movie" => Vod,
        "series" => Series,
        _ => null
    };

    public EpisodeData? FindEpisode(string id) => Series.SelectMany(s => s.Seasons ?? []).SelectMany(s => s.Episodes).FirstOrDefault(e => e.Id == id);
}
