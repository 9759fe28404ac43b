using ValsaRix.App;
using ValsaRix.Branding;
using ValsaRix.Diagnostics;
using ValsaRix.UI.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ValsaRix.UI;

public sealed partial class CatalogPage : Page
{
    /// <summary>
    /// Fixed step. _pageSize grows by this amount on each Continue and returns to it on any filter
    /// change.
    /// </summary>
    private const int PageSize = CatalogPageSize;
    private AppServices Services => App.App.Services;

    // Estado por-página. Reiniciado a cada NavigateTo.
    private string _kind = null!;
    private int _pageSize = PageSize;
    private string? _categoryStreamId;
    private string _searchText = string.Empty;
    private System.Collections.Generic.List<CatalogTile> _items = new();
    private string _categoryTitle = string.Empty;

    public CatalogPage()
    {
        this.InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A missing or non-string parameter falls back to the live tab.
        _kind = e.Parameter as string ?? "live";

        // Estado inicial: sem busca, sem favoritos especiais, sem categoria
        // selecionada. Reseta tudo para refletir a aba que acabamos de abrir,
        // já que a MainWindow pode entregar uma instância nova OU reusar
        // página recém-instanciada (ambos os casos têm estado já limpo).
        _pageSize = PageSize;
        _categoryStreamId = null;
        _searchText = string.Empty;

        BuildHeader();
        BuildToolbar();

        // Importações pesadas (catálogos novos) tiram o cache de capas dos
        // arquivos no disco do disco direto, mas mantêm o cache em memória,
        // então o snapshot síncrono é capaz de exibir as capas sem qualquer
        // espera quando o usuário volta a uma aba já aberta.
        Cards.Configure(
            s => Services.Images.TryGetCached(s),
            s => Services.Images.LoadAsync(s),
            Services.Favorites.IsFavorite,
            OnCardClicked);

        // ConfigureAwait(true) keeps the reload on the UI thread, since it updates controls.
        await ReloadAsync().ConfigureAwait(true);
    }

    private void BuildHeader()
    {
        HeaderTitle.Text = _kind switch
        {
            "live" => "Canais ao vivo",
            "vod" => "Filmes",
            "series" => "Séries",
            "favorites" => "Favoritos",
            _ => "Catálogo",
        };
        HeaderSubtitle.Text = _kind switch
        {
            "live" => "Selecione uma categoria e passe o controle remoto pelos canais",
            "vod" => "Filmes disponíveis para reprodução imediata",
            "series" => "Sinopse, temporadas e episódios",
            "favorites" => "Tudo o que você marcou com ★",
            _ => string.Empty,
        };
    }

    private void BuildToolbar()
    {
        // Limpa tudo: o handler de cada widget chama ReloadAsync e a UI
        // espera que os valores de início batam com o estado que vamos usar
        // logo em seguida (busca vazia, sem categoria selecionada).
        SearchBox.Text = string.Empty;

        // Favorites have no categories, so the combo is hidden and emptied.
        if (_kind == "favorites")
        {
            CategoryCombo.Visibility = Visibility.Collapsed;
            CategoryCombo.ItemsSource = null;
            return;
        }

        var (rows, _) = Services.Catalog.GetCategories(_kind);
        var items = rows.Select(r =>
            new CategoryComboItem(r.CategoryId, $"{r.Name} ({r.ItemCount})")).ToList();
        CategoryCombo.ItemsSource = items;
        CategoryCombo.SelectedIndex = 0;
        // With one entry or none there is nothing to choose, so the combo is hidden.
        CategoryCombo.Visibility = items.Count <= 1 ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task ReloadAsync()
    {
        EmptyMessage.Visibility = Visibility.Collapsed;
        Bar.Visibility = Visibility.Visible;
        Cards.Clear();

        if (_kind == "favorites")
        {
            var favs = Services.Favorites.All();
            // GroupBy followed by flattening keeps favourites of the same kind together, with
            // kinds in order of first appearance and the original order within each kind. Example:
            // live A, movie B, live C becomes live A, live C, movie B.
            var grouped = favs.GroupBy(f => f.Kind).SelectMany(g => g).ToList();
            // ItemId is parsed as an int for the lookup of its kind. A non-numeric id, an unknown
            // kind or a missing row all show "(sem título)".
            _items = grouped.Select(f => new CatalogTile
            {
                Kind = f.Kind,
                ItemId = f.ItemId,
                Title = f.Kind == "series" && int.TryParse(f.ItemId, out var sid)
                    ? Services.Db.GetSeriesTitle(sid) ?? "(sem título)"
                    : (f.Kind == "movie" && int.TryParse(f.ItemId, out var mid)
                        ? Services.Db.GetMovieTitle(mid) ?? "(sem título)"
                        : (f.Kind == "live" && int.TryParse(f.ItemId, out var cid)
                            ? Services.Db.GetChannelName(cid) ?? "(sem título)"
                            : "(sem título)")),
            }).ToList();
        }
        else
        {
            // An empty search is passed as null.
            _items = Services.Catalog.GetTiles(
                _kind, _categoryStreamId,
                string.IsNullOrEmpty(_searchText) ? null : _searchText);
        }

        Bar.Configure(_items.Count, null);

        switch (_kind)
        {
            case "live":
                _categoryTitle = Services.Catalog.GetCategoryName(_kind, _categoryStreamId) ?? "—";
                break;
            case "vod" when !string.IsNullOrEmpty(_categoryTitle):
                _categoryTitle = Services.Catalog.GetCategoryName(_kind, _categoryStreamId) ?? "—";
                break;
            case "series" when !string.IsNullOrEmpty(_categoryTitle):
                _categoryTitle = Services.Catalog.GetCategoryName(_kind, _categoryStreamId) ?? "—";
                break;
        }

        if (_items.Count == 0)
        {
            EmptyMessage.Visibility = Visibility.Visible;
            ContinueButton.Visibility = Visibility.Collapsed;
            return;
        }

        // Continue stays visible only while there are more items than are shown. Example: if the
        // page size were 50, 120 items show 50 with the button visible.
        ContinueButton.Visibility = _items.Count > _pageSize ? Visibility.Visible : Visibility.Collapsed;
        Cards.Append(Take(_items, _pageSize));
    }

    private async void OnCategoryChanged(object sender, SelectionChangedEventArgs e)
    {
        // A missing selection gives a null category.
        _categoryStreamId = (CategoryCombo.SelectedItem as CategoryComboItem)?.CategoryId;
        Services.Log.Add("CATEGORY_FILTER", $"kind={_kind} {_categoryStreamId}");
        // A category change restarts paging from the first page.
        _pageSize = PageSize;
        await ReloadAsync().ConfigureAwait(true);
    }

    private async void OnSearchChanged(object sender, string text)
    {
        _searchText = text;
        Services.Log.Add("SEARCH_CLICKED", "-");
        _pageSize = PageSize;
        // Busca reinicia a paginação e força recarga do conteúdo.
        Cards.Clear();
        await ReloadAsync().ConfigureAwait(true);
    }

    private void OnContinueClicked(object sender, RoutedEventArgs e)
    {
        Services.Log.Add("CONTINUE_PAGINATION", $"pageSize={_pageSize + PageSize}");
        // The cards are rebuilt from the start up to the new size rather than appending only the
        // next slice. Example: with a size of 50 and 120 items, pressing Continue twice shows 100
        // and then 120, and the button hides.
        _pageSize += PageSize;
        Cards.Clear();
        Cards.Append(Take(_items, _pageSize));
        ContinueButton.Visibility = _items.Count > _pageSize
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnCardClicked(CatalogTile tile)
    {
        switch (tile.Kind)
        {
            case "live":
                // FindIndex returns -1 when the tile is absent from _items, and Math.Max clamps
                // that to 0.
                var index = _items.FindIndex(t => t.Kind == "live" && t.ItemId == tile.ItemId);
                var context = new LivePlaybackContext
                {
                    Channels = _items.ToArray(),
                    CurrentIndex = Math.Max(0, index),
                    Current = tile,
                };
                if (_kind == "live")
                    Services.Log.Add("OPEN_LIVE_CONTEXT", $"stream={tile.ItemId} index={context.CurrentIndex} count={context.Channels.Count} category={_categoryStreamId}");
                Frame.Navigate(typeof(PlayerPage), context);
                break;
            case "series":
                Frame.Navigate(typeof(SeriesDetailPage), tile);
                break;
            // Movies and any other kind open the movie detail page.
            default:
                Frame.Navigate(typeof(MovieDetailPage), tile);
                break;
        }
    }

    public sealed class CategoryComboItem
    {
        public string? CategoryId { get; }
        public string DisplayName { get; }
        /// <summary>
        /// The combo displays ToString, so the label needs no item template.
        /// </summary>
        public override string ToString() => DisplayName;
        public CategoryComboItem(string? id, string display)
        {
            CategoryId = id;
            DisplayName = display;
        }
    }
}

/// <summary>
/// Handed to PlayerPage for live playback: the chosen tile, the list around it and its position in
/// that list.
/// </summary>
public sealed class LivePlaybackContext
{
    public CatalogTile Current { get; init; } = new();
    public System.Collections.Generic.IReadOnlyList<CatalogTile> Channels { get; init; } = Array.Empty<CatalogTile>();
    public int CurrentIndex { get; init; }
}
