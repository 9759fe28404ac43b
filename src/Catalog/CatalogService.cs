using System.Text.Json;
using ValsaRix.Diagnostics;
using ValsaRix.Identity;
using ValsaRix.Networking;

namespace ValsaRix.Catalog;

/// <summary>Catálogo que viaja desde el servidor. La TV sólo lee; nunca expone
/// credenciales ni hosts Xtream.</summary>
public sealed class CatalogService
{
    private readonly ApiClient _api;
    private readonly InstallationIdentity _identity;
    private readonly DiagnosticsLog _log;
    /// <summary>
    /// At 60 items per page, the cache holds at most 24 × 60 = 1440 items.
    /// </summary>
    private const int PageCacheLimit = 24;
    private readonly Dictionary<string, CatalogPage> _pageCache = new();
    private readonly Queue<string> _cacheOrder = new();

    public CatalogService(ApiClient api, InstallationIdentity identity, DiagnosticsLog log)
    {
        _api = api;
        _identity = identity;
        _log = log;
    }

    /// <summary>Lista de categorías. "live" usa live_categories; "vod" usa vod_categories;
    /// cualquier otro tipo usa series_categories.</summary>
    public async Task<IReadOnlyList<CatalogCategory>> CategoriesAsync(string kind, CancellationToken ct = default)
    {
        // Any kind other than "live" or "vod" falls through to series categories.
        string op = kind switch { "live" => "live_categories", "vod" => "vod_categories", _ => "series_categories" };
        using var doc = await _api.ContentAsync(_identity.InstallationId, op, string.Empty, ct).ConfigureAwait(false);
        // No response means no categories. Entries without an id are filtered out below.
        if (doc == null) return Array.Empty<CatalogCategory>();
        return Read(doc, "items").Select(e => new CatalogCategory(
            Str(e, "id") ?? string.Empty, Str(e, "name") ?? "—"))
            .Where(c => c.Id.Length > 0).ToList();
    }

    /// <summary>Una página de items para una categoría; <paramref name="search"/>
    /// busca en el texto indexado por el servidor. Devuelve también el total para
    /// que la interfaz muestre el contador real y permita cargar la siguiente
    /// página — nunca el límite de red como si fuese el catálogo entero.</summary>
    public async Task<CatalogPage> PageAsync(string kind, string? categoryId, int page, string? search = null, CancellationToken ct = default)
    {
        // Las listas crecen página a página, pero rehacer arriba todas las filas
        // anteriores hacía el scroll impreciso. Las páginas revisitadas salen de
        // memoria y el panel puede quedarse exacto donde estaba el usuario.
        if (page < 1) page = 1;
        // The same size goes into the request, the re-slicing guard and the has-more check, so all
        // three must agree.
        int pageSize = 60;
        var cacheKey = $"{kind}|{categoryId ?? ""}|{page}|{search ?? ""}";
        // The key joins kind, category, page and search, with null and empty giving the same key.
        // Each key is in the queue at most once while it sits in the dictionary, because a hit
        // returns here before enqueueing.
        // Favorites change with every toggle, so their pages are never kept.
        var cacheable = kind != "favorites";
        if (cacheable && _pageCache.TryGetValue(cacheKey, out var cached)) return cached;

        var filter = $"&page={page}&page_size={pageSize}";
        if (!string.IsNullOrWhiteSpace(categoryId)) filter += "&category_id=" + Uri.EscapeDataString(categoryId);
        if (!string.IsNullOrWhiteSpace(search)) filter += "&search=" + Uri.EscapeDataString(search);
        using var doc = await _api.ContentAsync(_identity.InstallationId, kind, filter, ct).ConfigureAwait(false);
        // Failed responses return before the cache step, so the same page is asked for again next
        // time instead of staying empty.
        if (doc == null) return new CatalogPage(Array.Empty<CatalogItem>(), page, false, 0);

        var allRows = Read(doc, "items").ToList();
        // Only the first row's field names are logged, and only when it is an object. This shows
        // the shape of the response without its values.
        if (allRows.Count > 0 && allRows[0].ValueKind == JsonValueKind.Object)
        {
            var names = string.Join(",", allRows[0].EnumerateObject().Select(p => p.Name));
            _log.Add("CATALOG_FIELDS", "kind=" + kind + " fields=" + names);
        }

        // El backend ya calcula la página. Si por compatibilidad devuelve más filas
        // de las pedidas, la TV vuelve a cortarlas para que 2880 registros nunca
        // entren a la UI aunque el total sea grande.
        List<JsonElement> rows;
        if (allRows.Count > pageSize)
        {
            // When the backend ignores paging and sends the whole list, this slices out the
            // requested window. For example, page 3 with 60 per page skips 120 rows and keeps rows
            // 120 to 179. If the offset passes the end, the page comes back empty.
            var offset = Math.Max(0, (page - 1) * pageSize);
            rows = allRows.Skip(offset).Take(pageSize).ToList();
            _log.Add("CATALOG_GUARD", $"kind={kind} page={page} " +
                $"received={allRows.Count} " +
                $"limited={rows.Count}");
        }
        else rows = allRows;

        // Rows without an id are dropped, so a page can hold fewer items than rows received. Title
        // and image each fall back through several field names, taking the first that is present
        // and not null.
        var items = rows.Select(e => new CatalogItem(
            Str(e, "id") ?? string.Empty,
            Str(e, "title") ?? Str(e, "name") ?? "—",
            Str(e, "image") ?? Str(e, "cover") ?? Str(e, "poster") ??
            Str(e, "icon") ?? Str(e, "logo") ?? Str(e, "stream_icon"),
            // A row's own kind wins, so a favorite movie stays a movie on the favorites tab.
            Str(e, "kind") is { Length: > 0 } own ? own : kind, Str(e, "category_id"), Str(e, "container")))
            .Where(i => i.Id.Length > 0).ToList();

        var first = items.FirstOrDefault();

        if (first != null)
        {
            _log.Add("CATALOG_IMAGE",
                $"kind={kind} " +
                $"id={first.Id} " +
                $"image={first.ImageUrl ?? "NULL"}");
        }

        // With no usable "total", the row count received stands in. It is then raised to at least
        // the kept item count, so the counter never shows fewer items than are on screen.
        int total = ReadInt(doc.RootElement, "total") ?? allRows.Count;
        if (total < items.Count) total = items.Count;
        // For example, page 2 of 60 with total 130 gives 120 < 130, so there is more. With total
        // 120 there is not.
        bool hasMore = (page * pageSize) < total;

        var pageResult = new CatalogPage(items, page, hasMore, total);

        if (cacheable)
        {
            _pageCache[cacheKey] = pageResult;
            _cacheOrder.Enqueue(cacheKey);
        }

        // Eviction is first-in, first-out by insertion. A cache hit returns early and never
        // re-queues its key, so a page that is read often still leaves after 24 newer pages.
        while (_cacheOrder.Count > PageCacheLimit)
        {
            var old = _cacheOrder.Dequeue();
            _pageCache.Remove(old);
        }

        _log.Add(
            "CATALOG_LOAD",
            $"kind={kind} " +
            $"page={page} " +
            $"items={items.Count} " +
            $"total={total} " +
            $"has_more={hasMore}");

        return pageResult;
    }

    /// <summary>Panel de Inicio: continuar viendo, destacados, recientes, favoritos, últimos
    /// canales. Devuelve el documento crudo para que la interfaz pinte solo lo
    /// que llegue — los nombres de las secciones y de sus campos aún varían
    /// entre builds del servidor.</summary>
    public async Task<JsonDocument?> HomeRawAsync(CancellationToken ct = default)
    {
        using var doc = await _api.HomeAsync(_identity.InstallationId, ct).ConfigureAwait(false);
        if (doc == null)
        {
            _log.Add("HOME_ERROR", "reason=no_response");
            return null;
        }

        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            _log.Add("HOME_FIELDS", $"root={root.ValueKind}");
            // The response document is disposed on leaving this method. The caller gets its own
            // parsed copy, even when the root is not an object.
            return JsonDocument.Parse(root.GetRawText());
        }

        var names = string.Join(",", root.EnumerateObject().Select(p => p.Name));
        _log.Add("HOME_FIELDS", $"fields={names}");

        if (!root.TryGetProperty("home", out var home) || home.ValueKind != JsonValueKind.Object)
        {
            _log.Add("HOME_ERROR", "reason=home_object_missing");
            // Without a "home" object, the whole root is still returned so the interface can draw
            // whatever arrived.
            return JsonDocument.Parse(root.GetRawText());
        }

        var homeNames = string.Join(",", home.EnumerateObject().Select(p => p.Name));
        _log.Add("HOME_OBJECT", $"name=home fields={homeNames}");

        // Diagnóstico local: enumerar todas las propiedades de home (sólo nombres
        // y tipos; nunca valores) para identificar el builder exacto del backend
        // y corregir nombres de sección y campos sin esperar al log diferido.
        // Cuando la propiedad es un array, log count + keys del primer
        // elemento para ver la estructura real de `sections`.
        foreach (var prop in home.EnumerateObject())
        {
            var value = prop.Value;
            if (value.ValueKind == JsonValueKind.Object)
            {
                var childNames = string.Join(",", value.EnumerateObject().Select(p => p.Name));
                _log.Add("HOME_CHILD",
                    $"name={prop.Name} " +
                    $"type=object " +
                    $"fields={childNames}");
            }
            else if (value.ValueKind == JsonValueKind.Array)
            {
                var arrLen = value.GetArrayLength();
                _log.Add("HOME_CHILD",
                    $"name={prop.Name} " +
                    $"type=array " +
                    $"count={arrLen}");

                if (arrLen > 0)
                {
                    // Only the first element is inspected. It is taken to show the shape of the
                    // whole array.
                    var firstInner = value[0];
                    if (firstInner.ValueKind == JsonValueKind.Object)
                    {
                        var innerKeys = string.Join(",", firstInner.EnumerateObject().Select(p => p.Name));
                        _log.Add("HOME_ARRAY_FIELDS",
                            $"name={prop.Name} " +
                            $"fields={innerKeys}");

                        // Si la propiedad es `sections`, loggear cada sección con sus
                        // keys (type/title/label/name) y si tiene items anidados.
                        if (prop.Name.Equals("sections", StringComparison.OrdinalIgnoreCase))
                        {
                            var secIdx = 0;
                            foreach (var sec in value.EnumerateArray())
                            {
                                secIdx++;
                                if (sec.ValueKind != JsonValueKind.Object) continue;
                                var secKeys = string.Join(",", sec.EnumerateObject().Select(p => p.Name));
                                _log.Add("HOME_SECTION",
                                    $"index={secIdx} " +
                                    $"fields={secKeys}");
                                // Loguear VALORES de los campos scalar (string/number/bool),
                                // no los objects/arrays.
                                foreach (var kv in sec.EnumerateObject())
                                {
                                    // Only scalar values reach the log. Objects and arrays are
                                    // summarised elsewhere by their field names and counts only.
                                    if (kv.Value.ValueKind == JsonValueKind.String ||
                                        kv.Value.ValueKind == JsonValueKind.Number ||
                                        kv.Value.ValueKind == JsonValueKind.True ||
                                        kv.Value.ValueKind == JsonValueKind.False)
                                    {
                                        _log.Add("HOME_SECTION_VALUE",
                                            $"index={secIdx} " +
                                            $"{kv.Name}={kv.Value}");
                                    }
                                }
                                if (sec.TryGetProperty("items", out var secItems) && secItems.ValueKind == JsonValueKind.Array)
                                {
                                    var itemsCount = secItems.GetArrayLength();
                                    _log.Add("HOME_SECTION_ITEMS",
                                        $"index={secIdx} " +
                                        $"count={itemsCount}");
                                    if (itemsCount > 0)
                                    {
                                        var firstItem = secItems[0];
                                        if (firstItem.ValueKind == JsonValueKind.Object)
                                        {
                                            var itemKeys = string.Join(",", firstItem.EnumerateObject().Select(p => p.Name));
                                            _log.Add("HOME_SECTION_ITEM_FIELDS",
                                                $"index={secIdx} " +
                                                $"fields={itemKeys}");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else if (value.ValueKind == JsonValueKind.String ||
                     value.ValueKind == JsonValueKind.Number ||
                     value.ValueKind == JsonValueKind.True ||
                     value.ValueKind == JsonValueKind.False)
            {
                _log.Add("HOME_VALUE",
                    $"name={prop.Name} " +
                    $"value={value}");
            }
        }

        // Deep-copy del JsonElement `root`; el documento original se
        // desecha con using al salir.
        return JsonDocument.Parse(root.GetRawText());
    }

    /// <summary>Detalle crudo de películas o series, como lo entrega el servidor.</summary>
    public Task<JsonDocument?> InfoAsync(string kind, string id, CancellationToken ct = default)
        => _api.ContentAsync(_identity.InstallationId, kind == "series" ? "series_info" : "vod_info", "&id=" + Uri.EscapeDataString(id), ct);

    /// <summary>Detalle de una serie con sus temporadas/episodios ya ordenados:
    /// la TV no conoce Xtream.</summary>
    public async Task<SeriesDetail?> SeriesInfoAsync(string seriesId, CancellationToken ct = default)
    {
        using var doc = await _api.ContentAsync(
            _identity.InstallationId, "series_info",
            "&id=" + Uri.EscapeDataString(seriesId), ct).ConfigureAwait(false);
        if (doc == null) return null;
        var root = doc.RootElement;

        var rootState = root.ValueKind == JsonValueKind.Object
            ? string.Join(",", root.EnumerateObject().Select(p => p.Name))
            : root.ValueKind.ToString();
        _log.Add("SERIES_INFO", "id=" + seriesId + " root=" + rootState);

        // El backend puede cambiar de shape entre builds: root directo, wrapper
        // `detail` o wrapper `item`. Probamos las 3 formas antes de descartar. Un root que no es
        // objeto (array o null) no tiene propiedades: da una serie sin temporadas.
        var isObject = root.ValueKind == JsonValueKind.Object;
        if (isObject && root.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.Object) root = detail;
        else if (isObject && root.TryGetProperty("item", out var item) && item.ValueKind == JsonValueKind.Object) root = item;

        // This reads from the unwrapped root, whichever of the three shapes was found. Seasons and
        // episodes keep the order the server sent.
        var seasons = new List<SeriesSeason>();
        if (isObject && root.TryGetProperty("seasons", out var seasonsEl) && seasonsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var seasonEl in seasonsEl.EnumerateArray())
            {
                // A missing or non-numeric season number becomes 0. The season is still kept, so
                // its episodes stay reachable.
                var number = ReadInt(seasonEl, "season") ?? 0;
                var episodes = new List<SeriesEpisode>();
                if (seasonEl.TryGetProperty("episodes", out var epsEl) && epsEl.ValueKind == JsonValueKind.Array)
                    foreach (var e in epsEl.EnumerateArray())
                        episodes.Add(new SeriesEpisode(
                            Str(e, "id") ?? string.Empty,
                            Str(e, "title") ?? "Episodio",
                            ReadInt(e, "episode"),
                            Str(e, "container"),
                            Str(e, "plot"),
                            Str(e, "image") ?? Str(e, "poster")));
                seasons.Add(new SeriesSeason(number, episodes));
            }
        }

        // Without an id in the body, the id that was asked for is used.
        return new SeriesDetail(
            Str(root, "id") ?? seriesId,
            Str(root, "name") ?? "Serie",
            Str(root, "image") ?? Str(root, "poster"),
            Str(root, "backdrop"),
            Str(root, "year"), Str(root, "genre"), Str(root, "rating"), Str(root, "plot"),
            seasons);
    }

    /// <summary>Resuelve una URL reproducible y su extensión. Sin cache: cada llamada pide una URL
    /// nueva porque las de Xtream caducan.</summary>
    public sealed record PlaybackResolution(string Url, string? Ext, string? Mime, IReadOnlyList<string> AlternateUrls);

    public async Task<PlaybackResolution?> ResolvePlaybackAsync(string op, string query, CancellationToken ct = default)
    {
        using var doc = await _api.ContentAsync(_identity.InstallationId, op, query, ct).ConfigureAwait(false);
        if (doc == null) return null;
        var root = doc.RootElement;
        // The url must be a JSON string or null. Without a non-blank url there is nothing to play,
        // so the result is null.
        var url = root.TryGetProperty("url", out var u) ? u.GetString() : null;
        if (string.IsNullOrWhiteSpace(url)) return null;
        var ext = root.TryGetProperty("ext", out var e) ? e.GetString() : null;
        var mime = root.TryGetProperty("mime", out var m) ? m.GetString() : null;

        var alternates = new List<string>();
        if (root.TryGetProperty("sources", out var sources) && sources.ValueKind == JsonValueKind.Array)
        {
            foreach (var source in sources.EnumerateArray())
            {
                if (!source.TryGetProperty("url", out var su)) continue;
                var value = su.GetString();
                // Alternates leave out blanks and any copy of the primary url, compared ignoring
                // case, so the player does not retry the same address.
                if (!string.IsNullOrWhiteSpace(value) && !string.Equals(value, url, StringComparison.OrdinalIgnoreCase))
                    alternates.Add(value);
            }
        }

        _log.Add("PLAYBACK_RESOLVE",
            $"op={op} " +
            $"ext={ext ?? "?"} " +
            $"mime={mime ?? "?"} " +
            $"alternates={alternates.Count}");
        return new PlaybackResolution(url, ext, mime, alternates);
    }

    /// <summary>Descarta lo guardado para que el próximo entrar traiga datos
    /// frescos: se llama al cerrar sesión y al terminar una carga manual.</summary>
    public void ClearCache()
    {
        // The dictionary and the order queue are always cleared together. A queue key with no
        // cache entry would otherwise evict a newer page early.
        _pageCache.Clear();
        _cacheOrder.Clear();
    }

    private static IEnumerable<JsonElement> Read(JsonDocument doc, string property)
    {
        // Accepts either a bare array at the root or an array under the named property. Any other
        // shape gives no rows instead of an error.
        if (doc.RootElement.ValueKind == JsonValueKind.Array) return doc.RootElement.EnumerateArray();
        if (doc.RootElement.TryGetProperty(property, out var el) && el.ValueKind == JsonValueKind.Array)
            return el.EnumerateArray();
        return Array.Empty<JsonElement>();
    }

    /// <summary>
    /// Null becomes null, strings are read as they are, and other kinds are rendered as their JSON
    /// text. A numeric id therefore arrives as text like "42".
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? v.ValueKind == JsonValueKind.Null ? null : (v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString())
            : null;

    /// <summary>
    /// Accepts a JSON number or a numeric string. Values outside the Int32 range, fractions and
    /// other kinds give null.
    /// </summary>
    private static int? ReadInt(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        return v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i
             : v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var j) ? j
             : null;
    }
}
