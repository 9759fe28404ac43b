/*
 * Shows a series' seasons and episodes and sends an episode tile to the player page. The page is
 * cached, so its collections and state survive a return from the player. OnNavigatedTo chooses
 * between restoring the earlier selection and loading the series anew. LoadSeriesAsync fills the
 * seasons list, and OnSeasonChanged rebuilds the episode list for the selected season.
 * _selectedSeasonIndex and _lastEpisodeId hold what RestoreSelection later reapplies, and a load
 * counter drops results from superseded loads.
 */
using ValsaRix.App;
using ValsaRix.Catalog;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System.Collections.ObjectModel;

namespace ValsaRix.UI;

public sealed class SeasonRow
{
    public int SeasonNumber { get; init; }

    /// <summary>
    /// Season 0 or below is labeled as specials.
    /// </summary>
    public string SeasonLabel =>
        SeasonNumber > 0 ? $"Temporada {SeasonNumber}" : "Especiales";

    public SeriesSeason? Season { get; init; }
}

public sealed class EpisodeRow
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public int? EpisodeNumber { get; init; }
    public string? Container { get; init; }
    public string? Plot { get; init; }
    public string? ImageUrl { get; init; }

    /// <summary>
    /// For example, episode 7 gives "E07", and a missing number gives "EP".
    /// </summary>
    public string EpisodeLabel =>
        EpisodeNumber is int number ? $"E{number:00}" : "EP";
}

public sealed partial class SeriesDetailPage : Page
{
    private static AppServices Services => App.App.Services;

    private readonly ObservableCollection<SeasonRow> _seasons = new();
    private readonly ObservableCollection<EpisodeRow> _episodes = new();

    private CatalogTile? _seriesTile;
    private SeriesDetail? _detail;
    private bool _initialized;
    private int _selectedSeasonIndex = -1;
    /// <summary>
    /// Set when an episode is clicked, so the same episode can be selected again after returning
    /// from the player.
    /// </summary>
    private string? _lastEpisodeId;
    // Counts loads, so a load that finishes after a newer one has started leaves the page alone.
    private int _loadCount;

    public SeriesDetailPage()
    {
        InitializeComponent();
        SeasonList.ItemsSource = _seasons;
        EpisodeList.ItemsSource = _episodes;

        // Conserva la lista de temporadas y su selección al volver desde el
        // reproductor.
        NavigationCacheMode = NavigationCacheMode.Required;
    }

    /// <summary>
    /// This is async void, so exceptions from LoadSeriesAsync are not returned to any caller.
    /// LoadSeriesAsync catches its own errors.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        // A back navigation to a page that finished loading only reapplies the selection and does
        // not refetch.
        if (e.NavigationMode == NavigationMode.Back && _initialized)
        {
            RestoreSelection();
            return;
        }

        // Without a tile there is nothing to show, so the page leaves if it can.
        if (e.Parameter is not CatalogTile tile)
        {
            if (Frame.CanGoBack)
            {
                Frame.GoBack();
            }
            return;
        }

        // The ids are compared ordinally, and only against a tile this page has already held.
        var sameSeries = _seriesTile is not null
            && string.Equals(_seriesTile.Id, tile.Id, StringComparison.Ordinal);

        _seriesTile = tile;
        UpdateFavoriteButton();

        // A forward visit for the same series that already loaded reuses the data.
        if (sameSeries && _initialized)
        {
            RestoreSelection();
            return;
        }

        await LoadSeriesAsync();
    }

    private async Task LoadSeriesAsync()
    {
        if (_seriesTile is null)
        {
            return;
        }

        // State is reset before the await, so a failed or stale load leaves _initialized false and
        // the next visit loads again.
        _initialized = false;
        _selectedSeasonIndex = -1;
        _lastEpisodeId = null;
        _detail = null;

        _seasons.Clear();
        _episodes.Clear();

        SeriesTitle.Text = _seriesTile.Title;
        SeriesInfo.Text = "Cargando información de la serie...";
        EpisodesTitle.Text = "Episodios";
        // The number of this load is captured so it can be compared with _loadCount after each
        // await.
        var load = ++_loadCount;

        try
        {
            var detail = await Services.Catalog.SeriesInfoAsync(_seriesTile.Id);
            // A newer load started during the await, so this result is dropped and the newer
            // load's state is kept.
            if (load != _loadCount)
            {
                return;
            }

            _detail = detail;

            if (_detail is null)
            {
                SeriesInfo.Text = "No se pudo obtener la información de la serie.";
                return;
            }

            SeriesTitle.Text = _detail.Name;

            // For example, Year "2019", no genre and Rating "8.1" give "2019 · ⭐ 8.1". Blank parts
            // drop out.
            var pieces = new[]
            {
                _detail.Year,
                _detail.Genre,
                string.IsNullOrWhiteSpace(_detail.Rating) ? null : "⭐ " + _detail.Rating
            }
            .Where(x => !string.IsNullOrWhiteSpace(x));

            SeriesInfo.Text = string.Join(" · ", pieces);

            foreach (var season in _detail.Seasons)
            {
                _seasons.Add(new SeasonRow
                {
                    SeasonNumber = season.SeasonNumber,
                    Season = season
                });
            }

            if (_seasons.Count > 0)
            {
                // The index is recorded here as well, so RestoreSelection has a value even if no
                // selection-change handler has run yet.
                SeasonList.SelectedIndex = 0;
                _selectedSeasonIndex = 0;
            }
            else
            {
                EpisodesTitle.Text = "No hay episodios disponibles";
            }

            _initialized = true;
        }
        catch
        {
            // Every exception is caught, and the error text is shown only if this is still the
            // newest load.
            if (load == _loadCount)
            {
                SeriesInfo.Text = "No se pudo cargar la serie. Inténtalo nuevamente.";
            }
        }
    }

    private void RestoreSelection()
    {
        if (_selectedSeasonIndex >= 0
            && _selectedSeasonIndex < _seasons.Count
            && SeasonList.SelectedIndex != _selectedSeasonIndex)
        {
            SeasonList.SelectedIndex = _selectedSeasonIndex;
        }

        if (!string.IsNullOrWhiteSpace(_lastEpisodeId))
        {
            var selected = _episodes.FirstOrDefault(x =>
                string.Equals(x.Id, _lastEpisodeId, StringComparison.Ordinal));

            if (selected is not null)
            {
                EpisodeList.SelectedItem = selected;
                EpisodeList.ScrollIntoView(selected);
            }
        }
    }

    private void OnSeasonChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        // Ignores cleared selections and rows that have no season data.
        if (SeasonList.SelectedItem is not SeasonRow selectedSeason
            || selectedSeason.Season is null)
        {
            return;
        }

        _selectedSeasonIndex = SeasonList.SelectedIndex;

        EpisodesTitle.Text = selectedSeason.SeasonNumber > 0
            ? $"Episodios · Temporada {selectedSeason.SeasonNumber}"
            : "Episodios · Especiales";

        _episodes.Clear();

        foreach (var episode in selectedSeason.Season.Episodes)
        {
            _episodes.Add(new EpisodeRow
            {
                Id = episode.Id,
                Title = episode.Title,
                EpisodeNumber = episode.EpisodeNumber,
                Container = episode.Container,
                Plot = episode.Plot,
                ImageUrl = episode.ImageUrl
            });
        }

        // The remembered episode is forgotten when it is not in the new season, so
        // RestoreSelection does not look for it there.
        if (_lastEpisodeId is not null
            && !_episodes.Any(x => string.Equals(
                x.Id,
                _lastEpisodeId,
                StringComparison.Ordinal)))
        {
            _lastEpisodeId = null;
        }
    }

    private void OnEpisodeClicked(
        object sender,
        ItemClickEventArgs e)
    {
        if (e.ClickedItem is not EpisodeRow episode)
        {
            return;
        }

        _lastEpisodeId = episode.Id;
        EpisodeList.SelectedItem = episode;

        // The episode is passed to the player as a CatalogTile with kind "episode", along with its
        // container and image.
        var playerTile = new CatalogTile
        {
            Id = episode.Id,
            Title = episode.Title,
            Poster = episode.ImageUrl,
            Kind = "episode",
            Container = episode.Container
        };

        Frame.Navigate(typeof(PlayerPage), playerTile);
    }

    private void UpdateFavoriteButton()
    {
        var favorite = _seriesTile is not null && Services.Favorites.IsFavorite("series", _seriesTile.Id);
        FavoriteButton.Content = favorite ? "★ Favorito" : "☆ Favorito";
    }

    private void OnFavoriteClicked(object sender, RoutedEventArgs e)
    {
        if (_seriesTile is null) return;
        // The value Toggle returns is logged as the new favorite state, and the button label is
        // then refreshed from the store.
        var favorite = Services.Favorites.Toggle("series", _seriesTile.Id);
        Services.Log.Add("FAVORITE_TOGGLE", $"kind=series id={_seriesTile.Id} favorite={favorite}");
        UpdateFavoriteButton();
    }

    private void OnBackClicked(object sender, RoutedEventArgs e)
    {
        if (Frame.CanGoBack)
        {
            Frame.GoBack();
        }
    }
}
