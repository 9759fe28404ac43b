/*
 * A catalogue tile whose poster image is set after creation and raises PropertyChanged so bound
 * views refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml.Media.Imaging;

namespace ValsaRix.UI;

/// <summary>Una carátula del catálogo; la imagen llega después y avisa a la vista.</summary>
public sealed class CatalogTile : INotifyPropertyChanged
{
    private BitmapImage? _posterImage;

    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string? Poster { get; init; }
    public string Kind { get; init; } = "";
    public string? Container { get; init; }

    public BitmapImage? PosterImage
    {
        get => _posterImage;
        set
        {
            // Assigning the same instance, or null over null, raises no notification.
            if (ReferenceEquals(_posterImage, value)) return;
            _posterImage = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in "PosterImage" when the setter calls this with no argument.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
