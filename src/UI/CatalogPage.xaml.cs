/*
 * Shows a paged catalog of live channels, movies, series or favorites in a grid, and plays a small
 * preview beside the grid for live channels. Navigation picks the kind, and when it changes
 * InitializeAsync loads the categories and then the first page through LoadMoreAsync. Category and
 * search changes clear the results and reload from page one. Every load shares _cts, which is
 * replaced on each reset, so late responses from an older query fail their token checks and are
 * dropped. Selecting a live tile starts a debounced preview under its own token source, and the
 * open button stops that preview before navigating to the player.
 */
using System.Collections.ObjectModel;
using ValsaRix.Catalog;
using ValsaRix.Player;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.System;

namespace ValsaRix.UI;

public sealed partial class CatalogPage : Page
{
    /// <summary>
    /// Pause after a selection before resolving, so quick moves through the grid cancel earlier
    /// requests and only the last selection is resolved.
    /// </summary>
    private static readonly TimeSpan PreviewDebounce = TimeSpan.FromMilliseconds(220);
    /// <summary>
    /// Upper bound on stream resolution; hitting it shows "not available" instead of throwing.
    /// </summary>
    private static readonly TimeSpan PreviewResolveTimeout = TimeSpan.FromSeconds(4);

    private static ValsaRix.App.AppServices Services => ValsaRix.App.App.Services;
    private readonly ObservableCollection<CatalogTile> _items = new();
    /// <summary>
    /// Shared by category, page and poster loads. It is replaced rather than reused, so tokens
    /// captured by an older query stay cancelled.
    /// </summary>
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Token source of the pending preview, or null when there is none. Only the task that still
    /// owns it clears and disposes it.
    /// </summary>
    private CancellationTokenSource? _previewCts;
    /// <summary>
    /// Normalized kind passed to the catalog service; any unrecognized tag becomes live.
    /// </summary>
    private string _kind = "live";
    /// <summary>
    /// Next page to request, starting at 1 and advanced after each successful load.
    /// </summary>
    private int _page = 1;
    private bool _hasMore = true;
    private bool _loading;
    private bool _initialized;
    /// <summary>
    /// Makes the default live channel get selected at most once per tag; cleared whenever the tag
    /// changes.
    /// </summary>
    private bool _initialLiveSelectionApplied;
    private string? _categoryId, _search;
    private string _currentTag = "live";
    private WindowsLivePreview? _preview;
    /// <summary>
    /// Tile the preview panel refers to. Async preview steps compare against it by reference to
    /// detect that the selection moved on.
    /// </summary>
    private CatalogTile? _previewTile;

    public CatalogPage()
    {
        InitializeComponent();
        ItemsGrid.ItemsSource = _items;
        // The cached page keeps its items, which lets a Back navigation skip reloading.
        NavigationCacheMode = NavigationCacheMode.Enabled;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        // Returning to an initialized page keeps its items and only renews the token that
        // OnNavigatedFrom cancelled. Posters cancelled mid-load keep the fallback image.
        if (e.NavigationMode == NavigationMode.Back && _initialized)
        {
            RenewCancellationToken();
            ConfigurePreviewPanel();
            return;
        }

        string tag = e.Parameter as string ?? "live";
        // Reload on the first visit or when the tag differs, ignoring case.
        bool changed = !_initialized || !string.Equals(_currentTag, tag, StringComparison.OrdinalIgnoreCase);
        _currentTag = tag;
        if (changed) _initialLiveSelectionApplied = false;

        // Matching here is exact, so any other tag, including a differently cased one, falls back
        // to live.
        _kind = tag switch { "vod" => "vod", "series" => "series", "favorites" => "favorites", _ => "live" };
        HeaderText.Text = tag switch { "vod" => "Películas", "series" => "Series", "favorites" => "Favoritos", _ => "TV en vivo" };
        ConfigurePreviewPanel();

        if (changed) _ = InitializeAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Stops loads and poster fetches. The preview is stopped without awaiting, so leaving the
        // page is not held up.
        _cts.Cancel();
        Services.Images.CancelPending();
        _ = StopPreviewAsync();
    }

    private void ConfigurePreviewPanel()
    {
        bool showPreview = _kind == "live";
        // The 430-pixel preview column exists only on the live tab; width 0 hands the space to the
        // grid.
        PreviewColumn.Width = showPreview ? new GridLength(430) : new GridLength(0);
        PreviewPanel.Visibility = showPreview ? Visibility.Visible : Visibility.Collapsed;
        if (!showPreview)
        {
            _previewTile = null;
            _ = StopPreviewAsync();
        }
    }

    private void OnItemSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_kind != "live") return;
        if (ItemsGrid.SelectedItem is not CatalogTile tile || tile.Kind != "live") return;
        _previewTile = tile;
        PreviewTitle.Text = tile.Title;
        PreviewStatus.Text = "Preparando vista previa…";
        PreviewPlaceholder.Text = "Conectando…";
        OpenFullButton.IsEnabled = true;
        StartPreviewDebounced(tile);
    }

    private void StartPreviewDebounced(CatalogTile tile)
    {
        // Hides the previous video at once, so it does not show under the new title during the
        // debounce.
        _preview?.HideImmediately();
        CancelPreviewRequest();
        var localCts = new CancellationTokenSource();
        // Stored before the task starts so its finally block can check ownership.
        _previewCts = localCts;
        _ = StartPreviewDebouncedAsync(tile, localCts);
    }

    private async Task StartPreviewDebouncedAsync(CatalogTile tile, CancellationTokenSource owner)
    {
        try
        {
            await Task.Delay(PreviewDebounce, owner.Token);
            // Rechecked after the delay because the tab or the selected tile may have changed
            // meanwhile.
            if (owner.Token.IsCancellationRequested || _kind != "live" || !ReferenceEquals(_previewTile, tile)) return;
            await StartPreviewAsync(tile, owner.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Services.Log.Add("PREVIEW_ERROR", "id=" + tile.Id + " reason=" + ex.Message);
            // Status is updated on the dispatcher and only if this tile is still the one shown.
            DispatcherQueue.TryEnqueue(() =>
            {
                if (ReferenceEquals(_previewTile, tile))
                {
                    PreviewStatus.Text = "Vista previa no disponible. Puedes abrir el canal igualmente.";
                    PreviewPlaceholder.Text = "Preview no disponible";
                }
            });
        }
        finally
        {
            // If a newer request has replaced _previewCts, CancelPreviewRequest has already
            // disposed this one, so only the current owner disposes here.
            if (ReferenceEquals(_previewCts, owner))
            {
                _previewCts = null;
                owner.Dispose();
            }
        }
    }

    private async Task StartPreviewAsync(CatalogTile tile, CancellationToken ct)
    {
        // Linked source: cancelled either by a newer selection through ct or by the timeout.
        using var resolveCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        resolveCts.CancelAfter(PreviewResolveTimeout);

        Services.Log.Add("PREVIEW_RESOLVE_START", "id=" + tile.Id);

        CatalogService.PlaybackResolution? resolution;
        try
        {
            resolution = await Services.Catalog.ResolvePlaybackAsync("play_live", "&id=" + Uri.EscapeDataString(tile.Id), resolveCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            resolution = null;
        }

        // Abandons the result if the selection changed while resolving.
        ct.ThrowIfCancellationRequested();

        if (resolution == null || string.IsNullOrWhiteSpace(resolution.Url))
        {
            PreviewStatus.Text = "Vista previa no disponible. VER CANAL seguirá intentando Full.";
            PreviewPlaceholder.Text = "Preview no disponible";
            Services.Log.Add("PREVIEW_RESOLVE_FAIL", "id=" + tile.Id);
            return;
        }

        // Primary URL first, then alternates, as one ordered list for StartAsync.
        var urls = new List<string> { resolution.Url };
        if (resolution.AlternateUrls != null) urls.AddRange(resolution.AlternateUrls);

        // Created once on first use and reused, bound to the main window handle.
        _preview ??= new WindowsLivePreview(ValsaRix.App.App.MainWindow!.WindowHandle);
        var bounds = GetPreviewBounds();
        // A surface that is too small, or zero-sized because GetPreviewBounds failed, skips
        // playback and leaves the current status text.
        if (bounds.w < 80 || bounds.h < 60) return;

        PreviewStatus.Text = "Conectando…";
        bool started = await _preview.StartAsync(urls, bounds.x, bounds.y, bounds.w, bounds.h, bounds.scale, ct);
        ct.ThrowIfCancellationRequested();

        // A newer selection owns the status text now, so it is left alone.
        if (!ReferenceEquals(_previewTile, tile)) return;

        PreviewStatus.Text = started ? "Reproduciendo vista previa" : "Vista previa no disponible. VER CANAL seguirá intentando Full.";
        PreviewPlaceholder.Text = started ? "" : "Preview no disponible";
        Services.Log.Add(started ? "PREVIEW_PLAYING" : "PREVIEW_FAIL", "id=" + tile.Id);
    }

    private (double x, double y, double w, double h, double scale) GetPreviewBounds()
    {
        try
        {
            // Top-left of the surface relative to the window root, returned together with the
            // raster scale.
            var p = PreviewSurface.TransformToVisual(null).TransformPoint(new Point(0, 0));
            double scale = XamlRoot?.RasterizationScale ?? 1.0;
            return (p.X, p.Y, PreviewSurface.ActualWidth, PreviewSurface.ActualHeight, scale);
        }
        catch { return (0, 0, 0, 0, 1); }
    }

    private void OnPreviewSurfaceSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Keeps the preview placed over the surface as the layout resizes.
        if (_preview == null) return;
        var b = GetPreviewBounds();
        _preview.Move(b.x, b.y, b.w, b.h, b.scale);
    }

    private void CancelPreviewRequest()
    {
        // The exchange lets only one caller get a given token source to cancel and dispose.
        var cts = Interlocked.Exchange(ref _previewCts, null);
        if (cts == null) return;
        try { cts.Cancel(); } catch { }
        try { cts.Dispose(); } catch { }
    }

    private async Task StopPreviewAsync()
    {
        CancelPreviewRequest();
        var preview = _preview;
        if (preview == null) return;

        // Hidden first so it disappears even when stopping is slow.
        preview.HideImmediately();

        try
        {
            var stopTask = preview.StopAsync();
            // Waits at most 1200 ms. On timeout the stop keeps running unawaited and the caller
            // continues.
            var completed = await Task.WhenAny(stopTask, Task.Delay(TimeSpan.FromMilliseconds(1200)));
            if (completed == stopTask)
            {
                await stopTask;
            }
            else
            {
                Services.Log.Add("PREVIEW_STOP_TIMEOUT", "timeout_ms=1200 action=continue_full");
            }
        }
        catch (Exception ex) { Services.Log.Add("PREVIEW_STOP_ERROR", "reason=" + ex.Message); }
    }

    private async void OnOpenFullClicked(object sender, RoutedEventArgs e)
    {
        // Captured before any await, since _previewTile may change during the stop.
        var tile = _previewTile;
        if (tile == null || tile.Kind != "live") return;
        // Disabled against repeated clicks; the next selection enables it again.
        OpenFullButton.IsEnabled = false;
        PreviewStatus.Text = "Abriendo canal…";
        await StopPreviewAsync();
        OpenLiveFull(tile);
    }

    private void OpenLiveFull(CatalogTile tile)
    {
        // Only loaded live tiles, matched by Id. If the tile is not among them, playback starts at
        // index 0.
        var live = _items.Where(x => x.Kind == "live").ToList();
        int idx = live.FindIndex(x => x.Id == tile.Id);
        if (idx < 0) idx = 0;
        var ctx = new LivePlaybackContext { Current = tile, Channels = live, CurrentIndex = idx };
        Frame.Navigate(typeof(PlayerPage), ctx);
    }

    private void RenewCancellationToken()
    {
        // Cancel and dispose errors are ignored so a new source is always installed.
        try { _cts.Cancel(); _cts.Dispose(); } catch { }
        _cts = new CancellationTokenSource();
    }

    private async Task InitializeAsync()
    {
        // Reset first so the loads below use the fresh token.
        ResetAll();

        if (_kind != "favorites")
        {
            try
            {
                var cats = await Services.Catalog.CategoriesAsync(_kind, _cts.Token);
                if (_cts.IsCancellationRequested) return;
                CategoryBox.ItemsSource = cats.Select(c => c.Name).ToList();
                CategoryBox.Tag = cats;
            }
            catch (OperationCanceledException) { return; }
            catch { }
        }
        else
        {
            CategoryBox.ItemsSource = null;
            CategoryBox.Tag = null;
        }

        await LoadMoreAsync();
        // The default selection needs the first page to be present. _initialized is set only after
        // it, so an interrupted first load reloads on the next visit.
        if (_kind == "live") SelectInitialLiveChannel();
        _initialized = true;
    }

    private void SelectInitialLiveChannel()
    {
        // Skipped when already applied or when something is already selected.
        if (_initialLiveSelectionApplied || _previewTile != null || ItemsGrid.SelectedItem != null) return;

        // Default channel is the first live tile whose trimmed title matches a fixed name,
        // ignoring case.
        var chocolateFM = _items.FirstOrDefault(item =>
            item.Kind == "live" &&
            string.Equals(item.Title.Trim(), "CHOCOLATE FM", StringComparison.OrdinalIgnoreCase));

        if (chocolateFM == null) return;

        _initialLiveSelectionApplied = true;
        // Setting SelectedItem raises OnItemSelectionChanged, which starts the preview.
        ItemsGrid.SelectedItem = chocolateFM;
        ItemsGrid.ScrollIntoView(chocolateFM);
        Services.Log.Add("LIVE_INITIAL_SELECTION", "id=" + chocolateFM.Id + " title=CHOCOLATE_FM");
    }

    private void ResetAll()
    {
        RenewCancellationToken();
        _items.Clear();
        // Clears the filters as well; ResetResults keeps them.
        _categoryId = _search = null;
        _page = 1;
        _hasMore = true;
        _loading = false;
        _previewTile = null;
        CategoryBox.SelectedIndex = -1;
        ItemsGrid.SelectedItem = null;
        if (SearchBox != null) SearchBox.Text = "";
        if (_kind == "live")
        {
            PreviewTitle.Text = "—";
            PreviewStatus.Text = "Selecciona un canal";
            PreviewPlaceholder.Text = "Selecciona un canal para ver la vista previa";
            OpenFullButton.IsEnabled = false;
        }
        _ = StopPreviewAsync();
    }

    /// <summary>
    /// Same as ResetAll except that category, search and the preview panel texts are kept.
    /// </summary>
    private void ResetResults()
    {
        RenewCancellationToken();
        _items.Clear();
        _page = 1;
        _hasMore = true;
        _loading = false;
        _previewTile = null;
        ItemsGrid.SelectedItem = null;
        _ = StopPreviewAsync();
    }

    private static BitmapImage CreateFallbackImage()
        => new BitmapImage(new Uri("ms-appx:///Assets/logo.png", UriKind.Absolute));

    private async Task LoadPosterAsync(CatalogTile tile, CancellationToken ct)
    {
        // The fallback stays when the poster is empty, the fetch fails or the load is cancelled.
        tile.PosterImage = CreateFallbackImage();

        if (string.IsNullOrWhiteSpace(tile.Poster)) return;

        try
        {
            var bytes = await Services.Images.GetAsync(tile.Poster, ct);
            // Checks cancellation before decoding, to skip work for a cleared list.
            if (bytes == null || bytes.Length == 0 || ct.IsCancellationRequested) return;

            using var stream = new MemoryStream(bytes);
            using var ras = stream.AsRandomAccessStream();

            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(ras);

            // A decode that finishes after cancellation does not replace the image.
            if (!ct.IsCancellationRequested)
                tile.PosterImage = bitmap;
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    private async Task LoadMoreAsync()
    {
        // Skips overlapping calls, such as a double click on Load More, and stops once the last
        // page is reached.
        if (_loading || !_hasMore) return;
        _loading = true;
        // The ring shows only for an empty list; later pages just hide the button.
        LoadingRing.IsActive = _items.Count == 0;
        LoadMoreButton.Visibility = Visibility.Collapsed;
        EmptyMessage.Visibility = Visibility.Collapsed;
        // Captured so a reset during the await, which swaps _cts, is detected.
        var currentToken = _cts.Token;

        try
        {
            var result = await Services.Catalog.PageAsync(_kind, _categoryId, _page, _search, currentToken);
            if (currentToken.IsCancellationRequested) return;

            foreach (var i in result.Items)
            {
                if (currentToken.IsCancellationRequested) break;

                string? poster = i.ImageUrl;
                // Posters on this host are dropped, so those tiles keep the fallback image.
                if (!string.IsNullOrWhiteSpace(poster) &&
                    Uri.TryCreate(poster, UriKind.Absolute, out var uri) &&
                    uri.Host.Equals("restream.streamhost.example", StringComparison.OrdinalIgnoreCase))
                    poster = null;

                var tile = new CatalogTile
                {
                    Id = i.Id,
                    Title = i.Title,
                    Poster = poster,
                    Kind = i.Kind,
                    Container = i.Container,
                    PosterImage = CreateFallbackImage()
                };

                _items.Add(tile);
                // Posters load concurrently and are not awaited; each one is cancelled with this
                // page's token.
                _ = LoadPosterAsync(tile, currentToken);
            }

            _hasMore = result.HasMore;
            // The page advances only after a successful load, so the next call asks for the
            // following page.
            _page++;
            LoadMoreButton.Visibility = _hasMore ? Visibility.Visible : Visibility.Collapsed;
            EmptyMessage.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (OperationCanceledException) { return; }
        catch { return; }
        finally
        {
            _loading = false;
            LoadingRing.IsActive = false;
        }
    }

    private void OnLoadMoreClicked(object sender, RoutedEventArgs e)
    {
        Services.Log.Add("CATALOG_LOAD_MORE", $"kind={_kind} page={_page}");
        _ = LoadMoreAsync();
    }

    private void OnCategoryChanged(object sender, SelectionChangedEventArgs e)
    {
        // Tag holds the category list in the same order as the names in ItemsSource, so the
        // selected index maps back to an Id; -1 clears the filter.
        if (CategoryBox.Tag is not IReadOnlyList<CatalogCategory> cats) return;
        int idx = CategoryBox.SelectedIndex;
        _categoryId = idx >= 0 && idx < cats.Count ? cats[idx].Id : null;
        ResetResults();
        _ = LoadMoreAsync();
    }

    private void OnSearchKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        // Blank input removes the search filter.
        _search = string.IsNullOrWhiteSpace(SearchBox.Text) ? null : SearchBox.Text.Trim();
        ResetResults();
        _ = LoadMoreAsync();
        e.Handled = true;
    }

    private async void OnItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not CatalogTile tile) return;

        if (tile.Kind == "series")
        {
            await StopPreviewAsync();
            Frame.Navigate(typeof(SeriesDetailPage), tile);
            return;
        }

        if (tile.Kind == "live" && _kind == "live")
        {
            // On the live tab a click on a live tile only selects it. The selection change starts
            // the preview, and playback opens only through the button. Elsewhere it plays at once.
            ItemsGrid.SelectedItem = tile;
            // Also set here because clicking an already selected tile raises no selection change.
            _previewTile = tile;
            OpenFullButton.IsEnabled = true;
            return;
        }

        // Any other kind stops the preview and opens the player with just the tile.
        await StopPreviewAsync();
        Frame.Navigate(typeof(PlayerPage), tile);
    }
}

/// <summary>
/// Navigation parameter for live playback: Channels is the loaded live list and CurrentIndex is the
/// position of Current in it, or 0 when it is not found.
/// </summary>
public sealed class LivePlaybackContext
{
    public CatalogTile Current { get; init; } = new();
    public System.Collections.Generic.IReadOnlyList<CatalogTile> Channels { get; init; } = Array.Empty<CatalogTile>();
    public int CurrentIndex { get; init; }
}
