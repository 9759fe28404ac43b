using ValsaRix.Activation;
using ValsaRix.Catalog;
using ValsaRix.Diagnostics;
using ValsaRix.Identity;
using ValsaRix.Networking;
using ValsaRix.Persistence;
using ValsaRix.Player;

namespace ValsaRix.App;

/// <summary>Los servicios de la app, creados y unidos una sola vez sobre un mismo LocalStore.</summary>
public sealed class AppServices
{
    public DiagnosticsLog Log { get; } = new();
    public ApiClient Api { get; }
    public InstallationIdentity Identity { get; }
    public ActivationService Activation { get; }
    public CatalogService Catalog { get; }
    public FavoritesStore Favorites { get; }
    public ResumeStore Resume { get; }
    public EngineCoordinator Coordinator { get; }
    public ImageService Images { get; }
    public PlaybackController Playback { get; }

    /// <param name="dataFolder">Where the store keeps its file; null uses the app's own folder.</param>
    public AppServices(string? dataFolder = null)
    {
        var store = new LocalStore(dataFolder);
        Api = new ApiClient(Log);
        Identity = new InstallationIdentity(store);
        Identity.Load();
        Activation = new ActivationService(Api, Identity, store, Log);
        Catalog = new CatalogService(Api, Identity, Log);
        Favorites = new FavoritesStore(store, Api, Identity);
        Resume = new ResumeStore(store);
        Coordinator = new EngineCoordinator(Log);
        Images = new ImageService(Log);
        Playback = new PlaybackController(Coordinator, Resume, Log);
    }
}
