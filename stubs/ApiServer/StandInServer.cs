// Stand-in for the TV service's API: the calls under /api/public/device/ that the app makes, and
// the media and images it points at, served from this folder with byte ranges.
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

namespace ApiServer;

public static class StandInServer
{
    public sealed record RegisterRequest(string? InstallationId, string? DeviceSecret, string? Platform, string? FriendlyCode, string? AppVersion, int? PlanVersion);
    public sealed record SessionRequest(string? InstallationId, string? DeviceSecret);
    public sealed record ActivateRequest(string? InstallationId, string? Mode, string? Code, string? User, string? Pass);
    public sealed record BenchAuthRequest(string? InstallationId, string? Code);
    public sealed record FavoriteRequest(string? InstallationId, string? Kind, string? ContentId, string? Action);

    /// <summary>A listed item as content, favorites and search answer it.</summary>
    public sealed record Row(string Id, string Title, string? Image, string? CategoryId, string? Container, string Kind, [property: JsonIgnore] DateTimeOffset? Added);

    public static WebApplication Build(string[] args, StandInState state)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        var catalog = CatalogData.Load(Path.Combine(AppContext.BaseDirectory, "data", "catalog.json"));
        var types = new FileExtensionContentTypeProvider();
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "media")),
            RequestPath = "/media"
        });

        var api = app.MapGroup("/api/public/device");
        api.MapGet("/health", () => Results.Json(new { status = "ok" }));

        api.MapPost("/register", (RegisterRequest r) =>
        {
            if (string.IsNullOrWhiteSpace(r.InstallationId)) return Error(400, "Falta el identificador de instalación.");
            return state.Register(r.InstallationId, r.DeviceSecret) is { } ok
                ? Results.Json(new { device_secret = ok.Secret, status = ok.Status })
                : Error(403, "Este dispositivo ya está registrado con otra clave.");
        });

        api.MapPost("/session", (SessionRequest r) =>
        {
            var (status, token) = state.Session(r.InstallationId ?? "", r.DeviceSecret);
            if (token is not null) return Results.Json(new { session_token = token, status });
            var error = status is null ? "Dispositivo no reconocido." : "El dispositivo no tiene una suscripción activa.";
            return Results.Json(new { error, status }, statusCode: 403);
        });

        api.MapPost("/activate", (ActivateRequest r) =>
        {
            Func<Account, bool>? match = r.Mode switch
            {
                "code" when !string.IsNullOrWhiteSpace(r.Code) => a => a.Code == r.Code.Trim(),
                "manual" when !string.IsNullOrWhiteSpace(r.User) => a => a.User == r.User && a.Pass == r.Pass,
                _ => null
            };
            if (match is null) return Error(400, "Solicitud de activación incompleta.");
            var (known, status) = state.Activate(r.InstallationId ?? "", match);
            if (!known) return Error(404, "Dispositivo no registrado.");
            if (status is null) return Error(401, r.Mode == "code" ? "Código de activación no válido." : "Usuario o contraseña incorrectos.");
            return Results.Json(new { status });
        });

        api.MapGet("/status", (HttpRequest req) => state.Status(Q(req, "installation_id") ?? "") is { } status
            ? Results.Json(new { status })
            : Error(404, "Dispositivo no registrado."));

        api.MapPost("/bench-auth", (HttpRequest req, BenchAuthRequest r) =>
            !Authorized(req, state, r.InstallationId) ? Unauthorized()
            : state.IsSupportCode(r.Code) ? Results.Json(new { ok = true })
            : Error(403, "Código de soporte no válido."));

        api.MapGet("/favorites", (HttpRequest req) =>
        {
            var id = Q(req, "installation_id");
            if (!Authorized(req, state, id)) return Unauthorized();
            return Results.Json(new { items = state.Favorites(id!).Select(f => new { kind = f.Kind, content_id = f.ContentId }) });
        });

        api.MapPost("/favorites", (HttpRequest req, FavoriteRequest r) =>
        {
            if (!Authorized(req, state, r.InstallationId)) return Unauthorized();
            if (string.IsNullOrWhiteSpace(r.Kind) || string.IsNullOrWhiteSpace(r.ContentId) || r.Action is not ("add" or "remove"))
                return Error(400, "Favorito incompleto.");
            state.SetFavorite(r.InstallationId!, r.Kind, r.ContentId, r.Action == "add");
            return Results.Json(new { ok = true });
        });

        api.MapGet("/content", (HttpRequest req) =>
        {
            var id = Q(req, "installation_id");
            if (!Authorized(req, state, id)) return Unauthorized();
            var kind = Q(req, "kind") ?? "";
            switch (kind)
            {
                case "live_categories": return Results.Json(new { items = catalog.LiveCategories });
                case "vod_categories": return Results.Json(new { items = catalog.VodCategories });
                case "series_categories": return Results.Json(new { items = catalog.SeriesCategories });
                case "live" or "vod" or "series":
                    return Page(req, catalog.ListOf(kind)!.Select(i => ToRow(req, i, kind)));
                case "favorites":
                    return Page(req, state.Favorites(id!).Select(f => Favorite(req, f.Kind, f.ContentId)).OfType<Row>());
                case "home": return Home(req, catalog, state.AccountOf(id!));
                case "series_info":
                    return catalog.Series.FirstOrDefault(s => s.Id == Q(req, "id")) is { } series ? SeriesInfo(req, series) : NotFound();
                case "vod_info":
                    return catalog.Vod.FirstOrDefault(m => m.Id == Q(req, "id")) is { } m
                        ? Results.Json(new { m.Id, m.Title, name = m.Title, image = Abs(req, m.Image ?? CatalogData.Poster), m.CategoryId, m.Container, m.Added, m.Year, m.Genre, m.Rating, m.Plot })
                        : NotFound();
                case "play_live" or "play_movie" or "play_series":
                    // An item without sources of its own plays the stand-in's clip.
                    var sources = kind switch
                    {
                        "play_live" => catalog.Live.FirstOrDefault(i => i.Id == Q(req, "id")) is { } ch ? ch.Sources ?? [CatalogData.Clip] : null,
                        "play_movie" => catalog.Vod.FirstOrDefault(i => i.Id == Q(req, "id")) is { } mv ? mv.Sources ?? [CatalogData.Clip] : null,
                        _ => catalog.FindEpisode(Q(req, "id") ?? "") is { } e ? e.Sources ?? [CatalogData.Clip] : null
                    };
                    if (sources is null) return NotFound();
                    var urls = sources.Select(u => Abs(req, u)!).ToList();
                    var path = new Uri(urls[0]).AbsolutePath;
                    types.TryGetContentType(path, out var mime);
                    return Results.Json(new { url = urls[0], ext = Path.GetExtension(path).TrimStart('.'), mime, sources = urls.Select(u => new { url = u }) });
                default: return Error(400, "Tipo de contenido desconocido.");
            }

            Row? Favorite(HttpRequest r, string favKind, string contentId)
            {
                if (favKind == "episode")
                    return catalog.FindEpisode(contentId) is { } e
                        ? new Row(e.Id, e.Title, Abs(r, e.Image ?? CatalogData.Poster), null, e.Container, "episode", null)
                        : null;
                return catalog.ListOf(favKind)?.FirstOrDefault(i => i.Id == contentId) is { } item ? ToRow(r, item, favKind) : null;
            }
        });
        return app;
    }

    private static bool Authorized(HttpRequest req, StandInState state, string? installationId)
    {
        var header = req.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && state.Authorized(header[7..].Trim(), installationId);
    }

    private static IResult Page(HttpRequest req, IEnumerable<Row> rows)
    {
        var category = Q(req, "category_id");
        var search = Q(req, "search");
        if (!string.IsNullOrWhiteSpace(category)) rows = rows.Where(r => r.CategoryId == category);
        if (!string.IsNullOrWhiteSpace(search)) rows = rows.Where(r => r.Title.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase));
        if (Q(req, "sort") == "added_desc") rows = rows.OrderByDescending(r => r.Added);
        var all = rows.ToList();
        var page = int.TryParse(Q(req, "page"), out var p) && p > 0 ? p : 1;
        var size = int.TryParse(Q(req, "page_size"), out var s) && s > 0 ? s : 60;
        return Results.Json(new { items = all.Skip((page - 1) * size).Take(size), total = all.Count });
    }

    private static IResult Home(HttpRequest req, CatalogData catalog, Account? account)
    {
        var b = catalog.Branding;
        var home = new
        {
            app_name = b.AppName,
            branding = new { platform_name = b.PlatformName, logo_url = Abs(req, b.LogoUrl), logo_icon_url = Abs(req, b.LogoIconUrl) },
            account = new { client_name = account?.ClientName, username = account?.User, unlimited = account?.Unlimited ?? false, expires_at = account?.ExpiresAt },
            subscription = new { expires_at = account?.ExpiresAt, expired = account?.Expired ?? false, unlimited = account?.Unlimited ?? false },
            totals = new { channels_total = catalog.Live.Count, movies_total = catalog.Vod.Count, series_total = catalog.Series.Count },
            sections = catalog.HomeSections.Select(s => new
            {
                s.Key, s.Title, s.ContentType, s.CategoryId,
                items = s.Items.Select(id => catalog.ListOf(s.ContentType)?.FirstOrDefault(i => i.Id == id)).OfType<Item>().Select(i => new
                {
                    i.Id, name = i.Title, image = Abs(req, i.Image ?? CatalogData.Poster),
                    kind = s.ContentType == "movie" ? "vod" : s.ContentType, i.Container, i.Year, i.Rating
                })
            })
        };
        return Results.Json(new { home });
    }

    private static IResult SeriesInfo(HttpRequest req, Item s) => Results.Json(new
    {
        s.Id, name = s.Title, image = Abs(req, s.Image ?? CatalogData.Poster), backdrop = Abs(req, s.Backdrop ?? s.Image ?? CatalogData.Poster),
        s.Year, s.Genre, s.Rating, s.Plot,
        seasons = (s.Seasons ?? []).OrderBy(x => x.Season).Select(x => new
        {
            x.Season,
            episodes = x.Episodes.OrderBy(e => e.Episode).Select(e => new { e.Id, e.Title, e.Episode, e.Container, e.Plot, image = Abs(req, e.Image ?? s.Image ?? CatalogData.Poster) })
        })
    });

    private static Row ToRow(HttpRequest req, Item i, string kind) => new(i.Id, i.Title, Abs(req, i.Image ?? CatalogData.Poster), i.CategoryId, i.Container, kind, i.Added);

    /// <summary>Paths in the data become absolute URLs of this server, with the request's own scheme and host.</summary>
    private static string? Abs(HttpRequest req, string? url)
        => url is null || Uri.IsWellFormedUriString(url, UriKind.Absolute) ? url : $"{req.Scheme}://{req.Host}{url}";

    private static string? Q(HttpRequest req, string name) => req.Query[name].FirstOrDefault();

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    private static IResult Unauthorized() => Error(401, "Sesión no válida.");

    private static IResult NotFound() => Error(404, "Contenido no encontrado.");
}
