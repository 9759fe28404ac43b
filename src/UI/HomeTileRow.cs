/*
 * Bindable view models for the home screen: sections hold observable lists of tiles. Each tile
 * derives its card size, image stretch and detail caption from its kind, year and rating. Setting
 * a new poster image raises change notifications for the image and both visibility values, so a
 * bound view shows either the poster or a fallback.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace ValsaRix.UI;

public sealed class HomeTileRow : INotifyPropertyChanged
{
    private BitmapImage? _posterImage;

    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string? Poster { get; init; }
    public string Kind { get; init; } = "";
    public string? Container { get; init; }
    public string? Year { get; init; }
    public string? Rating { get; init; }
    /// <summary>
    /// Live tiles get a wider, shorter card (210×150) than other kinds (170×245).
    /// </summary>
    public double CardWidth => Kind == "live" ? 210 : 170;
    public double CardHeight => Kind == "live" ? 150 : 245;
    /// <summary>
    /// Live images are fitted whole; other kinds fill the card and may be cropped.
    /// </summary>
    public Stretch ImageStretch => Kind == "live" ? Stretch.Uniform : Stretch.UniformToFill;

    /// <summary>
    /// Arms are tried in order, so "live" wins even with a year or rating; Year "2020" and Rating
    /// "7.5" give "2020 · ⭐ 7.5", while a series with neither falls through to "Serie".
    /// </summary>
    public string Detail => Kind switch
    {
        "live" => "TV en vivo",
        _ when !string.IsNullOrWhiteSpace(Year) && !string.IsNullOrWhiteSpace(Rating) => $"{Year} · ⭐ {Rating}",
        _ when !string.IsNullOrWhiteSpace(Year) => Year!,
        _ when !string.IsNullOrWhiteSpace(Rating) => $"⭐ {Rating}",
        "series" => "Serie",
        _ => "Película"
    };

    public BitmapImage? PosterImage
    {
        get => _posterImage;
        set
        {
            // Assigning the same instance does nothing and raises no notifications.
            if (ReferenceEquals(_posterImage, value)) return;
            _posterImage = value;
            OnPropertyChanged();
            // Both visibility properties are computed from PosterImage, so they must be notified
            // here or bound views keep stale values.
            OnPropertyChanged(nameof(ImageVisibility));
            OnPropertyChanged(nameof(FallbackVisibility));
        }
    }

    public Visibility ImageVisibility => PosterImage is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility FallbackVisibility => PosterImage is null ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Year and Rating are not copied into the catalog tile.
    /// </summary>
    public CatalogTile ToCatalogTile() => new() { Id = Id, Title = Title, Poster = Poster, Kind = Kind, Container = Container };

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public sealed class HomeSectionRow
{
    public string Key { get; init; } = "";
    public string Title { get; init; } = "";
    public string ContentType { get; init; } = "";
    public string? CategoryId { get; init; }
    /// <summary>
    /// "movie" and "vod" share one subtitle; any other type gets a generic caption.
    /// </summary>
    public string Subtitle => ContentType switch { "live" => "TV en vivo", "movie" or "vod" => "Películas", "series" => "Series", _ => "Contenido seleccionado" };
    /// <summary>
    /// Get-only and created once, so bindings keep one collection and see its adds and removes.
    /// </summary>
    public ObservableCollection<HomeTileRow> Items { get; } = [];
}
