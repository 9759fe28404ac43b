/*
 * Builds the home screen from a JSON payload. On each navigation it first renders a locally cached
 * copy of the payload, then fetches fresh data from the catalog service, renders that and
 * overwrites the cache. Rendering reads the "home" object into the app name, the brand logo,
 * account and subscription text, totals and an ordered list of content sections, then loads tile
 * images in the background. The brand logo has its own path: cache first, then download. Once a
 * logo bitmap exists it is reused as the picture for live tiles with no poster. One
 * CancellationTokenSource, replaced on each visit and cancelled on leaving, stops these background
 * loads.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;

namespace ValsaRix.UI;

public sealed partial class HomePage : Page
{
    /// <summary>
    /// One client shared by every instance and used only as the second attempt for brand logo
    /// downloads. The 10-second timeout limits how long one such attempt can wait.
    /// </summary>
    private static readonly HttpClient BrandHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    /// <summary>
    /// Both cache files live under the per-user local application data folder. The directory is
    /// created just before each write, so on a first run the reads simply find no file.
    /// </summary>
    private static readonly string CacheDirectory =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValsaRix");

    /// <summary>
    /// Holds the raw JSON text of the last home response that rendered without throwing. It is
    /// written verbatim and parsed again on the next visit.
    /// </summary>
    private static readonly string HomeCachePath = Path.Combine(CacheDirectory, "home-cache.json");

    /// <summary>
    /// Holds the raw bytes of the last downloaded logo that decoded, so the logo can appear before
    /// any network call.
    /// </summary>
    private static readonly string LogoCachePath = Path.Combine(CacheDirectory, "brand-logo.bin");

    /// <summary>
    /// Resolved from the application object on every access.
    /// </summary>
    private static App.AppServices Services => App.App.Services;

    /// <summary>
    /// Bound as ItemsSource in the constructor, so it is cleared and refilled in place rather than
    /// replaced, keeping the binding on the same instance.
    /// </summary>
    private readonly ObservableCollection<HomeSectionRow> _sections = [];
    /// <summary>
    /// Replaced on each navigation to the page and cancelled when leaving. Each load captures its
    /// token when it starts, so an older load keeps seeing its own cancellation.
    /// </summary>
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// The last logo bitmap that was set, or null until one loads. ParseSections,
    /// LoadTileImageAsync and ApplyBrandFallbackToLiveTiles use it as the image for live tiles.
    /// </summary>
    private BitmapImage? _brandBitmap;
    /// <summary>
    /// Normalized logo URLs from the last branding block. They are stored and logged here, while
    /// EnsureBrandLogoAsync receives them as arguments.
    /// </summary>
    private string? _brandLogoUrl;
    private string? _brandLogoIconUrl;

    public HomePage()
    {
        InitializeComponent();
        SectionsControl.ItemsSource = _sections;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The previous visit's token is cancelled before this load starts, so earlier loads stop
        // updating the controls. The load task is discarded, so its errors must be handled inside
        // the load itself.
        RenewToken();
        _ = InitializeHomeAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancelling stops this visit's refresh, logo and image loads. The source is disposed
        // later by RenewToken. Any exception is ignored so leaving the page always proceeds.
        try { _cts.Cancel(); } catch { }
        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// Cancels and disposes the current source, then installs a fresh one. Exceptions from Cancel
    /// or Dispose are swallowed, so the replacement is always installed.
    /// </summary>
    private void RenewToken()
    {
        try
        {
            _cts.Cancel();
            _cts.Dispose();
        }
        catch { }

        _cts = new CancellationTokenSource();
    }

    private async Task InitializeHomeAsync()
    {
        // ConfigureAwait(true) keeps continuations on the UI thread, which every control update
        // here requires.
        // The token is taken once: a later visit replaces _cts, and this load must still see its
        // own token cancelled.
        var ct = _cts.Token;
        bool hasCache = await TryLoadCachedHomeAsync(ct).ConfigureAwait(true);

        // If the user leaves during the cache read, this load touches no control and skips the
        // network refresh.
        if (ct.IsCancellationRequested)
            return;

        if (hasCache)
        {
            RefreshText.Text = "Actualizando contenido...";
            ServiceStatusText.Text = "● Servicio activo";
        }
        else
        {
            RefreshText.Text = "Cargando contenido...";
            ServiceStatusText.Text = "● Cargando...";
        }

        // hasCache is passed on so that a failed refresh keeps the cached content on screen
        // instead of showing an error.
        await RefreshHomeAsync(hasCache, ct).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns true only when the file exists, is not blank, parses as JSON and renders without
    /// throwing. Any I/O, parse or render failure, including cancellation, returns false, so the
    /// caller treats the page as uncached.
    /// </summary>
    private async Task<bool> TryLoadCachedHomeAsync(CancellationToken ct)
    {
        try
        {
            if (!File.Exists(HomeCachePath))
                return false;

            string json = await File.ReadAllTextAsync(HomeCachePath, ct).ConfigureAwait(true);

            if (string.IsNullOrWhiteSpace(json))
                return false;

            using JsonDocument document = JsonDocument.Parse(json);

            // This call sits inside the using scope because JsonElement values are only usable
            // while their JsonDocument is alive. A root without a "home" object renders nothing,
            // yet this method still returns true.
            RenderHome(document.RootElement, ct, fromCache: true);

            Services.Log.Add("HOME_CACHE", "loaded=true");

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Overwrites the cache with the element's raw JSON text exactly as received. Every failure,
    /// including cancellation, is swallowed.
    /// </summary>
    private static async Task SaveHomeCacheAsync(JsonElement root, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(CacheDirectory);

            await File.WriteAllTextAsync(
                HomeCachePath,
                root.GetRawText(),
                ct).ConfigureAwait(true);
        }
        catch
        {
            // La caché nunca debe frenar la interfaz.
        }
    }

    /// <summary>
    /// Fetches the home payload, retries once after 1.2 seconds if the result is null, then renders
    /// and caches it. On failure, with a cache the cached content stays and only the status text
    /// changes; without one an error is shown. The progress panel is shown at the start and hidden
    /// 1.5 seconds after any outcome, cancellation included.
    /// </summary>
    private async Task RefreshHomeAsync(bool hasCache, CancellationToken ct)
    {
        RefreshPanel.Visibility = Visibility.Visible;
        RefreshRing.IsActive = true;

        try
        {
            JsonDocument? document = await Services.Catalog.HomeRawAsync(ct).ConfigureAwait(true);

            if (ct.IsCancellationRequested)
                return;

            // A null document is how a failed fetch shows up here.
            if (document is null)
            {
                // Pequeño reintento.
                await Task.Delay(1200, ct).ConfigureAwait(true);

                if (ct.IsCancellationRequested)
                    return;

                document = await Services.Catalog.HomeRawAsync(ct).ConfigureAwait(true);
            }

            if (document is null)
            {
                if (hasCache)
                {
                    RefreshText.Text = "Mostrando información guardada";
                    ServiceStatusText.Text = "● Servicio activo";
                    return;
                }

                ShowHomeError("No fue posible cargar el contenido.");
                return;
            }

            // The document is disposed only after both rendering and caching, since both read its
            // RootElement.
            using (document)
            {
                RenderHome(document.RootElement, ct, fromCache: false);
                // The cache is written only after a render that did not throw, so a payload that
                // breaks rendering is never stored.
                await SaveHomeCacheAsync(document.RootElement, ct).ConfigureAwait(true);
            }

            RefreshText.Text = "Contenido actualizado";
            ServiceStatusText.Text = "● Servicio activo";
            // The count is taken after sections with no items have been dropped.
            Services.Log.Add("HOME_RENDER", $"sections={_sections.Count}");
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            // Other exceptions are only logged. With cached content on screen, no error is shown
            // to the user.
            Services.Log.Add("HOME_RENDER_ERROR", "reason=" + ex.Message);

            if (!hasCache)
                ShowHomeError("No fue posible cargar Inicio.");
        }
        finally
        {
            RefreshRing.IsActive = false;
            // Discarded so the finally block does not wait 1.5 seconds. The hiding takes no token,
            // so it also runs after the page is left.
            _ = HideRefreshPanelLaterAsync();
        }
    }

    private async Task HideRefreshPanelLaterAsync()
    {
        try
        {
            await Task.Delay(1500).ConfigureAwait(true);
            RefreshPanel.Visibility = Visibility.Collapsed;
        }
        catch
        {
            // No afecta la navegación.
        }
    }

    /// <summary>
    /// Does nothing unless root is an object holding a "home" object, and in that case the current
    /// screen stays as it is. Branding comes before sections, so a logo bitmap loaded on an earlier
    /// pass is already available to the live tiles built in ParseSections. Logos that finish later
    /// reach those tiles through SetBrandBitmap.
    /// </summary>
    private void RenderHome(JsonElement root, CancellationToken ct, bool fromCache)
    {
        if (root.ValueKind != JsonValueKind.Object)
            return;

        if (!root.TryGetProperty("home", out JsonElement home) || home.ValueKind != JsonValueKind.Object)
            return;

        ParseBranding(home, ct);
        ParseAccount(home);
        ParseTotals(home);
        ParseSections(home, ct);

        if (fromCache)
            RefreshText.Text = "Actualizando...";
    }

    /// <summary>
    /// The title comes from "app_name" and is then overridden by branding.platform_name; blank
    /// values leave the previous title. Without a branding object only the cached logo is tried.
    /// Otherwise both URLs are normalized and passed to EnsureBrandLogoAsync, which also tries the
    /// cache first.
    /// </summary>
    private void ParseBranding(JsonElement home, CancellationToken ct)
    {
        string? appName = GetString(home, "app_name");

        if (!string.IsNullOrWhiteSpace(appName))
            AppNameText.Text = appName;

        if (!home.TryGetProperty("branding", out JsonElement branding) ||
            branding.ValueKind != JsonValueKind.Object)
        {
            _ = TryLoadCachedBrandLogoAsync(ct);
            return;
        }

        string? platformName = GetString(branding, "platform_name");

        if (!string.IsNullOrWhiteSpace(platformName))
            AppNameText.Text = platformName;

        _brandLogoUrl = NormalizeBrandUrl(GetString(branding, "logo_url"));
        _brandLogoIconUrl = NormalizeBrandUrl(GetString(branding, "logo_icon_url"));

        Services.Log.Add("BRANDING_LOGO",
            $"logo_url={_brandLogoUrl ?? "NULL"} " +
            $"logo_icon_url={_brandLogoIconUrl ?? "NULL"}");

        _ = EnsureBrandLogoAsync(_brandLogoUrl, _brandLogoIconUrl, ct);
    }

    /// <summary>
    /// Blank input becomes null, so the logo step skips it. An absolute URI comes back in canonical
    /// form. Anything else is resolved against the fixed base address, and if that throws, the
    /// input is returned unchanged. Under standard URI resolution, "/img/logo.png" replaces the
    /// base's whole path, while "img/logo.png" replaces only its last segment "public".
    /// </summary>
    private static string? NormalizeBrandUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        if (Uri.TryCreate(value, UriKind.Absolute, out Uri? absolute))
            return absolute.ToString();

        try
        {
            return new Uri(new Uri("https://portal.example/api/public"), value).ToString();
        }
        catch
        {
            return value;
        }
    }

    /// <summary>
    /// Shows the cached logo first. Then it tries the logo URL and, if that fails, the icon URL,
    /// unless the two are equal ignoring case. The first download that decodes replaces both the
    /// displayed image and the cache. A failure is logged only when nothing could be shown, not
    /// even a cached logo.
    /// </summary>
    private async Task EnsureBrandLogoAsync(
        string? logoUrl,
        string? iconUrl,
        CancellationToken ct)
    {
        bool cached = await TryLoadCachedBrandLogoAsync(ct).ConfigureAwait(true);

        if (!string.IsNullOrWhiteSpace(logoUrl))
        {
            if (await TryUpdateBrandLogoAsync(logoUrl, ct).ConfigureAwait(true))
                return;
        }

        if (!string.IsNullOrWhiteSpace(iconUrl) &&
            !string.Equals(logoUrl, iconUrl, StringComparison.OrdinalIgnoreCase))
        {
            if (await TryUpdateBrandLogoAsync(iconUrl, ct).ConfigureAwait(true))
                return;
        }

        if (!cached)
            Services.Log.Add("BRANDING_LOGO_FAIL", "No fue posible cargar logo_url ni logo_icon_url");
    }

    /// <summary>
    /// Returns true only when the cache file exists, is non-empty and decodes, and the bitmap is
    /// then displayed. Any other outcome, including cancellation, returns false.
    /// </summary>
    private async Task<bool> TryLoadCachedBrandLogoAsync(CancellationToken ct)
    {
        try
        {
            if (!File.Exists(LogoCachePath))
                return false;

            byte[] bytes = await File.ReadAllBytesAsync(LogoCachePath, ct).ConfigureAwait(true);

            if (bytes.Length == 0)
                return false;

            BitmapImage? bitmap = await CreateBitmapAsync(bytes).ConfigureAwait(true);

            if (bitmap is null)
                return false;

            SetBrandBitmap(bitmap);

            Services.Log.Add("BRANDING_LOGO_CACHE", "loaded=true");

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tries the image service first. If that throws or returns no bytes, it downloads directly
    /// over HTTP. Returns true only after the bytes decode and are displayed. Cancellation noticed
    /// after the download or after decoding returns false without displaying anything. The byte
    /// cache is written after display, and a failed write does not change the result.
    /// </summary>
    private async Task<bool> TryUpdateBrandLogoAsync(string url, CancellationToken ct)
    {
        try
        {
            byte[]? bytes = null;

            try
            {
                bytes = await Services.Images.GetAsync(url, ct).ConfigureAwait(true);
            }
            catch
            {
                // Se prueba directo con HTTP.
            }

            if (bytes is null || bytes.Length == 0)
            {
                try
                {
                    bytes = await BrandHttpClient.GetByteArrayAsync(url, ct).ConfigureAwait(true);
                }
                catch
                {
                    bytes = null;
                }
            }

            if (bytes is null || bytes.Length == 0 || ct.IsCancellationRequested)
            {
                Services.Log.Add("BRANDING_LOGO_URL_FAIL", "url=" + url);
                return false;
            }

            BitmapImage? bitmap = await CreateBitmapAsync(bytes).ConfigureAwait(true);

            if (bitmap is null || ct.IsCancellationRequested)
            {
                Services.Log.Add("BRANDING_LOGO_DECODE_FAIL", "url=" + url);
                return false;
            }

            SetBrandBitmap(bitmap);

            try
            {
                Directory.CreateDirectory(CacheDirectory);
                await File.WriteAllBytesAsync(LogoCachePath, bytes, ct).ConfigureAwait(true);
            }
            catch
            {
                // La caché falló, pero el logo sí se mostró.
            }

            Services.Log.Add("BRANDING_LOGO_OK", "url=" + url);

            return true;
        }
        catch (Exception ex)
        {
            Services.Log.Add("BRANDING_LOGO_FAIL", "reason=" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Showing the logo hides the text fallback. Storing the bitmap lets tiles rendered later fall
    /// back to it.
    /// </summary>
    private void SetBrandBitmap(BitmapImage bitmap)
    {
        _brandBitmap = bitmap;
        BrandLogo.Source = bitmap;
        BrandLogo.Visibility = Visibility.Visible;
        LogoFallbackText.Visibility = Visibility.Collapsed;

        // Reaplica el logo a tiles LIVE que no tienen imagen de canal.
        ApplyBrandFallbackToLiveTiles();
    }

    /// <summary>
    /// Decodes the bytes through an in-memory random-access stream. Any decode failure returns null
    /// instead of throwing. Both streams are disposed once SetSourceAsync has completed.
    /// </summary>
    private static async Task<BitmapImage?> CreateBitmapAsync(byte[] bytes)
    {
        try
        {
            using MemoryStream stream = new(bytes);
            using IRandomAccessStream random = stream.AsRandomAccessStream();

            BitmapImage image = new();
            await image.SetSourceAsync(random);

            return image;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The account's client_name is used unless it is missing or null, then username. A blank
    /// result becomes "Usuario", so client_name "" with username "u1" still shows "Usuario". The
    /// checks then run in this order, each one ending the method: unlimited in account or
    /// subscription gives the VIP state, subscription.expired gives the expired state, and
    /// otherwise the texts show a formatted expiry date or generic active texts.
    /// </summary>
    private void ParseAccount(JsonElement home)
    {
        bool hasAccount =
            home.TryGetProperty("account", out JsonElement account) &&
            account.ValueKind == JsonValueKind.Object;

        bool hasSubscription =
            home.TryGetProperty("subscription", out JsonElement subscription) &&
            subscription.ValueKind == JsonValueKind.Object;

        string? user = hasAccount
            ? GetString(account, "client_name") ?? GetString(account, "username")
            : null;

        if (string.IsNullOrWhiteSpace(user))
            user = "Usuario";

        WelcomeText.Text = $"Bienvenido, {user}";
        AccountUserText.Text = user;

        bool unlimited = hasAccount && GetBool(account, "unlimited");

        if (!unlimited && hasSubscription)
            unlimited = GetBool(subscription, "unlimited");

        if (unlimited)
        {
            VipBadge.Visibility = Visibility.Visible;
            AccountExpirationText.Text = "Cuenta sin fecha de vencimiento";
            SubscriptionText.Text = "CUENTA VIP";
            return;
        }

        VipBadge.Visibility = Visibility.Collapsed;

        string? expiration = hasSubscription
            ? GetString(subscription, "expires_at")
            : null;

        // The subscription's expires_at wins. The account's value is used only when the
        // subscription's is missing or blank.
        if (string.IsNullOrWhiteSpace(expiration) && hasAccount)
            expiration = GetString(account, "expires_at");

        // Only the subscription can mark the account expired. expires_at values are displayed but
        // never compared with the current time.
        bool expired = hasSubscription && GetBool(subscription, "expired");

        if (expired)
        {
            AccountExpirationText.Text = "Cuenta vencida";
            SubscriptionText.Text = "Suscripción vencida";
            ServiceStatusText.Text = "● Cuenta vencida";
            return;
        }

        if (TryFormatDate(expiration, out string date))
        {
            AccountExpirationText.Text = $"Tu cuenta expira el {date}";
            SubscriptionText.Text = $"Vigente hasta {date}";
        }
        else
        {
            AccountExpirationText.Text = "Cuenta activa";
            SubscriptionText.Text = "Suscripción activa";
        }
    }

    /// <summary>
    /// Missing or malformed totals leave the previous counts in place. Inside the object, each
    /// missing or non-integer value shows as 0. "N0" uses the current culture's group separator, so
    /// 12345 shows as "12,345" under en-US.
    /// </summary>
    private void ParseTotals(JsonElement home)
    {
        if (!home.TryGetProperty("totals", out JsonElement totals) ||
            totals.ValueKind != JsonValueKind.Object)
            return;

        LiveCountText.Text = GetInt(totals, "channels_total").ToString("N0");
        VodCountText.Text = GetInt(totals, "movies_total").ToString("N0");
        SeriesCountText.Text = GetInt(totals, "series_total").ToString("N0");
    }

    /// <summary>
    /// Builds the sections, dropping non-object entries, items without an id and sections left with
    /// no items. Each section is sorted by GetSectionPriority and then by title, and the result
    /// refills the bound collection. One background image load then starts per section.
    /// </summary>
    private void ParseSections(JsonElement home, CancellationToken ct)
    {
        List<HomeSectionRow> sections = [];

        // With no sections array, the old sections are dropped and the empty message is shown.
        if (!home.TryGetProperty("sections", out JsonElement sectionsElement) ||
            sectionsElement.ValueKind != JsonValueKind.Array)
        {
            _sections.Clear();
            NoSectionsText.Visibility = Visibility.Visible;
            return;
        }

        foreach (JsonElement sectionElement in sectionsElement.EnumerateArray())
        {
            if (sectionElement.ValueKind != JsonValueKind.Object)
                continue;

            string contentType = GetString(sectionElement, "content_type") ?? "";

            HomeSectionRow row = new()
            {
                Key = GetString(sectionElement, "key") ?? "",
                Title = BuildSectionTitle(
                    GetString(sectionElement, "title") ?? "Destacados",
                    contentType),
                ContentType = contentType,
                CategoryId = GetString(sectionElement, "category_id")
            };

            if (sectionElement.TryGetProperty("items", out JsonElement itemsElement) &&
                itemsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement itemElement in itemsElement.EnumerateArray())
                {
                    if (itemElement.ValueKind != JsonValueKind.Object)
                        continue;

                    string id = GetString(itemElement, "id") ?? "";

                    if (string.IsNullOrWhiteSpace(id))
                        continue;

                    // The item's own "kind" wins; otherwise the section type is used. For example,
                    // an item with no kind in a "movie" section gives "vod", "TV" gives "live",
                    // and a section with no content_type gives "" and then "vod".
                    string kind = NormalizeKind(
                        GetString(itemElement, "kind") ??
                        ContentTypeToKind(contentType));

                    string? poster = GetString(itemElement, "image");

                    HomeTileRow tile = new()
                    {
                        Id = id,
                        Title = GetString(itemElement, "name") ??
                                GetString(itemElement, "title") ??
                                "—",
                        Kind = kind,
                        Poster = poster,
                        Container = GetString(itemElement, "container"),
                        Year = GetString(itemElement, "year"),
                        Rating = GetString(itemElement, "rating")
                    };

                    // TV en directo sin logo del canal debe usar el logo de la marca.
                    if (kind == "live" &&
                        string.IsNullOrWhiteSpace(poster) &&
                        _brandBitmap is not null)
                    {
                        tile.PosterImage = _brandBitmap;
                    }

                    row.Items.Add(tile);
                }
            }

            if (row.Items.Count > 0)
                sections.Add(row);
        }

        // For example, a "kids" section of any type gets 60, so it sorts after recommended movies
        // (50) and before featured movies (70). Unlisted sections all get 100 and are ordered by
        // title.
        var orderedSections = sections
            .OrderBy(GetSectionPriority)
            .ThenBy(s => s.Title)
            .ToList();

        _sections.Clear();

        foreach (HomeSectionRow section in orderedSections)
            _sections.Add(section);

        NoSectionsText.Visibility = _sections.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        // These tasks are not awaited, so all sections load at the same time under the same token.
        foreach (HomeSectionRow section in _sections)
            _ = LoadSectionImagesAsync(section, ct);
    }

    /// <summary>
    /// Lower numbers sort first. Key and type are lower-cased first, so a "Movie" section with key
    /// "PREMIERES" still gets 10. Only the "kids" rule ignores the content type.
    /// </summary>
    private static int GetSectionPriority(HomeSectionRow section)
    {
        string key = section.Key.ToLowerInvariant();
        string type = section.ContentType.ToLowerInvariant();

        // Orden visual documentado:
        // Películas estrenos > Live featured > Series estrenos
        // > Series featured > Deportes TV > Películas recomendadas
        // > Kids > Películas featured

        if (type == "movie" && key == "premieres") return 10;
        if (type == "live" && key == "featured") return 20;
        if (type == "series" && key == "premieres") return 30;
        if (type == "series" && key == "featured") return 31;
        if (type == "live" && key == "sports") return 40;
        if (type == "movie" && key == "recommended") return 50;
        if (key == "kids") return 60;
        if (type == "movie" && key == "featured") return 70;

        return 100;
    }

    /// <summary>
    /// Awaits the first eight tiles one after another, then pauses 100 ms before starting the rest.
    /// Cancellation is checked before every tile, and a cancel during the pause ends the method
    /// quietly.
    /// </summary>
    private async Task LoadSectionImagesAsync(
        HomeSectionRow section,
        CancellationToken ct)
    {
        // Cargamos primero el carril visible.
        // No alteramos categoría ni contenido: solo imágenes.
        foreach (HomeTileRow tile in section.Items.Take(8))
        {
            if (ct.IsCancellationRequested)
                return;

            await LoadTileImageAsync(tile, ct).ConfigureAwait(true);
        }

        try
        {
            await Task.Delay(100, ct).ConfigureAwait(true);
        }
        catch
        {
            return;
        }

        foreach (HomeTileRow tile in section.Items.Skip(8))
        {
            if (ct.IsCancellationRequested)
                return;

            await LoadTileImageAsync(tile, ct).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// A live tile gets the brand bitmap, if one is loaded, when it has no poster URL, the download
    /// returns nothing or the download throws. Tiles of other kinds keep whatever image they had. A
    /// decoded poster is assigned only if the visit has not been cancelled meanwhile.
    /// </summary>
    private async Task LoadTileImageAsync(HomeTileRow tile, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(tile.Poster))
        {
            if (tile.Kind == "live" && _brandBitmap is not null)
                tile.PosterImage = _brandBitmap;

            return;
        }

        try
        {
            byte[]? bytes = await Services.Images
                .GetAsync(tile.Poster, ct)
                .ConfigureAwait(true);

            if (bytes is null || bytes.Length == 0 || ct.IsCancellationRequested)
            {
                if (tile.Kind == "live" && _brandBitmap is not null)
                    tile.PosterImage = _brandBitmap;

                return;
            }

            BitmapImage? image = await CreateBitmapAsync(bytes).ConfigureAwait(true);

            if (image is not null && !ct.IsCancellationRequested)
                tile.PosterImage = image;
        }
        catch
        {
            if (tile.Kind == "live" && _brandBitmap is not null)
                tile.PosterImage = _brandBitmap;
        }
    }

    /// <summary>
    /// Fills only live tiles that have neither a poster URL nor an image, so a downloaded poster is
    /// never overwritten. It runs on every logo change, so tiles rendered before the logo arrived
    /// also get it.
    /// </summary>
    private void ApplyBrandFallbackToLiveTiles()
    {
        if (_brandBitmap is null)
            return;

        foreach (HomeSectionRow section in _sections)
        {
            foreach (HomeTileRow tile in section.Items)
            {
                if (tile.Kind == "live" &&
                    tile.PosterImage is null &&
                    string.IsNullOrWhiteSpace(tile.Poster))
                {
                    tile.PosterImage = _brandBitmap;
                }
            }
        }
    }

    /// <summary>
    /// Content type must match exactly, including case, while the title match ignores case. For
    /// example, ("deportes", "live") gives "Deportes TV", but ("Deportes", "Live") stays
    /// "Deportes".
    /// </summary>
    private static string BuildSectionTitle(string title, string contentType)
    {
        return contentType switch
        {
            "live" when title.Equals("Destacados", StringComparison.OrdinalIgnoreCase)
                => "Destacados TV",

            "live" when title.Equals("Deportes", StringComparison.OrdinalIgnoreCase)
                => "Deportes TV",

            "series" when title.Equals("Estrenos", StringComparison.OrdinalIgnoreCase)
                => "Series · Estrenos",

            "series" when title.Equals("Destacadas", StringComparison.OrdinalIgnoreCase)
                => "Series · Destacadas",

            _ => title
        };
    }

    /// <summary>
    /// Series tiles open the detail page. Every other kind, unrecognized ones included, goes to the
    /// player. The check compares the converted tile's Kind with "series", case-sensitively.
    /// </summary>
    private void OnHomeItemClicked(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not HomeTileRow row)
            return;

        CatalogTile tile = row.ToCatalogTile();

        if (tile.Kind == "series")
        {
            Frame.Navigate(typeof(SeriesDetailPage), tile);
            return;
        }

        // Live y películas van directo al reproductor.
        Frame.Navigate(typeof(PlayerPage), tile);
    }

    /// <summary>
    /// Called only when no cached content is on screen. It also replaces the empty-state text.
    /// </summary>
    private void ShowHomeError(string message)
    {
        ServiceStatusText.Text = "● Sin conexión";
        RefreshText.Text = message;
        NoSectionsText.Text = "No fue posible cargar el contenido.";
        NoSectionsText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Matching ignores case and blank input maps to "vod". Unrecognized kinds are returned as
    /// given, in their original case, so "Movies" gives "vod" and "Radio" stays "Radio".
    /// </summary>
    private static string NormalizeKind(string? kind)
    {
        if (string.IsNullOrWhiteSpace(kind))
            return "vod";

        return kind.ToLowerInvariant() switch
        {
            "movie" => "vod",
            "movies" => "vod",
            "vod" => "vod",

            "tv" => "live",
            "live" => "live",

            "series" => "series",
            _ => kind
        };
    }

    /// <summary>
    /// Unlike NormalizeKind this match is case-sensitive, and unknown types pass through. The
    /// result then goes through NormalizeKind, which handles case.
    /// </summary>
    private static string ContentTypeToKind(string contentType)
    {
        return contentType switch
        {
            "movie" => "vod",
            "vod" => "vod",
            "series" => "series",
            "live" => "live",
            _ => contentType
        };
    }

    /// <summary>
    /// Returns null for missing or JSON null properties. Numbers, objects and arrays come back as
    /// their raw JSON text, so a numeric id 42 becomes "42".
    /// </summary>
    private static string? GetString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return null;

        if (!element.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind == JsonValueKind.Null)
            return null;

        return value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : value.ToString();
    }

    /// <summary>
    /// Returns true only for JSON true, or a string that bool.TryParse accepts as true, such as
    /// "TRUE". A number such as 1 gives false.
    /// </summary>
    private static bool GetBool(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(name, out JsonElement value))
            return false;

        if (value.ValueKind == JsonValueKind.True)
            return true;

        if (value.ValueKind == JsonValueKind.False)
            return false;

        return value.ValueKind == JsonValueKind.String &&
               bool.TryParse(value.GetString(), out bool parsed) &&
               parsed;
    }

    /// <summary>
    /// Returns Int32 numbers as they are, and strings accepted by int.TryParse. Everything else
    /// gives 0, including 3.5 and values out of Int32 range.
    /// </summary>
    private static int GetInt(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(name, out JsonElement value))
            return 0;

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number))
            return number;

        if (value.ValueKind == JsonValueKind.String &&
            int.TryParse(value.GetString(), out number))
            return number;

        return 0;
    }

    /// <summary>
    /// Parses with the invariant culture and treats a value without an offset as UTC, then converts
    /// it to local time. A time early in the UTC day can therefore show as the previous day in
    /// zones behind UTC. The "/" in the format becomes the current culture's date separator.
    /// </summary>
    private static bool TryFormatDate(string? value, out string formatted)
    {
        formatted = "";

        if (string.IsNullOrWhiteSpace(value))
            return false;

        if (DateTimeOffset.TryParse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out DateTimeOffset parsed))
        {
            formatted = parsed.ToLocalTime().ToString("dd/MM/yyyy");
            return true;
        }

        return false;
    }
}
