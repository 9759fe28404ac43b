/*
 * Plays one catalog tile, either a live channel or an on-demand item, and keeps the on-screen
 * controls in step with the shared playback controller. Navigation passes in either a bare tile or
 * a live context with a channel list. StartTileAsync resolves a stream URL within a kind-specific
 * time budget, optionally stops the previous stream, places a native video host window over the
 * video area and opens the stream. A play generation counter is raised by every start and by Exit,
 * so any late async continuation can tell it is stale and give up. For live channels, a watchdog,
 * engine failures and start failures all lead to ShowLiveFailureAsync, which shows a message and
 * navigates back after a short delay unless the user leaves first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ValsaRix.App;
using ValsaRix.Catalog;
using ValsaRix.Diagnostics;
using ValsaRix.Persistence;
using ValsaRix.Player;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace ValsaRix.UI
{
    public sealed partial class PlayerPage : Page
    {
        // Timeouts de la resolución de URL.
        //
        // IMPORTANTE: estos límites cubren solo la RESOLUCIÓN de URL. No
        // garantizan el primer frame de video; eso lo vigila el watchdog de
        // LIVE (15 s medidos desde que la apertura terminó correctamente).
        //
        // El watchdog vigila siempre una sola condición observable: el primer
        // frame real de video. Si no existe, entra en falla visible.
        private const int LiveResolveTimeoutSeconds = 4;
        /// <summary>
        /// Non-live resolutions, for both vod and episode tiles, get this longer budget.
        /// StartTileAsync picks between the two budgets from tile.Kind.
        /// </summary>
        private const int VodResolveTimeoutSeconds = 7;
        /// <summary>
        /// Segundos desde que termina la apertura de un canal LIVE hasta que
        /// se considere que no hay imagen. Si para entonces no llegó el primer
        /// frame, forzamos falla visible y regresamos automáticamente al
        /// catálogo.
        /// </summary>
        private const int LiveHardTimeoutSeconds = 15;
        /// <summary>
        /// Segundos que el panel "canal no disponible" permanece visible
        /// antes de regresar automáticamente a la lista del catálogo.
        /// El usuario también puede salir manualmente con Back/Escape en
        /// ese periodo; el auto-retorno no debe pisar la salida manual.
        /// </summary>
        private const int FailedMessageSeconds = 3;
        /// <summary>
        /// Resolved on every access from the application's static service container. The page
        /// subscribes to the playback controller's Changed event in OnNavigatedTo and unsubscribes
        /// in OnNavigatedFrom.
        /// </summary>
        private static AppServices Services => App.App.Services;
        /// <summary>
        /// The tile currently shown. Its Kind string ("live", "vod", "episode") drives the layout
        /// and decides which controls respond. It is replaced only after a new start has resolved
        /// its URL and passed the release and generation checks, so a failed channel change keeps
        /// the old tile.
        /// </summary>
        private CatalogTile? _tile;
        /// <summary>
        /// Channel list for previous/next navigation when the page was opened from a live context.
        /// It is empty for a bare tile.
        /// </summary>
        private IReadOnlyList<CatalogTile> _liveChannels = Array.Empty<CatalogTile>();
        /// <summary>
        /// Position of the current channel in _liveChannels, or -1 when there is no list.
        /// ChangeLiveChannelAsync wraps it around at both ends.
        /// </summary>
        private int _liveIndex = -1;
        /// <summary>
        /// Null for live tiles. For vod and episode tiles it holds the ResumeStore key built from
        /// the tile id, which is passed to the controller together with the start.
        /// </summary>
        private string? _resumeKey;
        /// <summary>
        /// Set once the page is leaving, either by Exit or by the automatic return after a live
        /// failure, and reset in OnNavigatedTo. Delayed continuations and the background watchdog
        /// check it before touching the page.
        /// </summary>
        private bool _exiting;
        /// <summary>
        /// Keeps channel changes from overlapping when buttons and arrow keys arrive in quick
        /// succession.
        /// </summary>
        private bool _switchingChannel;
        /// <summary>
        /// True between a pointer press on the slider and its release or capture loss. While it is
        /// set, OnPlaybackChanged leaves the slider alone so playback updates don't fight the drag.
        /// </summary>
        private bool _isSeeking;
        /// <summary>
        /// Once set, further failure reports are ignored and the channel buttons are disabled. It
        /// is cleared at the start of each StartTileAsync and in OnNavigatedTo.
        /// </summary>
        private bool _liveFailureScheduled;
        private bool _fullScreen;
        /// <summary>
        /// Created lazily by the first start and kept across channel changes. It is disposed in
        /// Exit and OnNavigatedFrom.
        /// </summary>
        private VlcVideoHost? _vlcHost;
        /// <summary>
        /// Read and raised only through Interlocked. Each start, watchdog and failure countdown
        /// captures the value current when it began and compares it after every await.
        /// </summary>
        private long _playGeneration = 0;
        /// <summary>
        /// Both token sources are swapped out atomically by CancelLiveWatchdog and
        /// CancelFailureReturn, so only one caller ever cancels and disposes a given instance.
        /// </summary>
        private CancellationTokenSource? _liveWatchdogCts;
        private CancellationTokenSource? _failureReturnCts;

        public PlayerPage()
        {
            InitializeComponent();
            KeyDown += OnKeyDown;
            // Registered with handledEventsToo set to true, because the Slider marks pointer
            // events as handled itself. Without that flag these handlers would not run, and drag
            // seeking would never start or commit.
            ProgressSlider.AddHandler(
                PointerPressedEvent,
                new PointerEventHandler(OnSeekStarted),
                true);
            ProgressSlider.AddHandler(
                PointerReleasedEvent,
                new PointerEventHandler(OnSeekCommitted),
                true);
            // If pointer capture is lost in the middle of a drag, OnSeekCancelled still commits
            // the dragged value instead of dropping it.
            ProgressSlider.AddHandler(
                PointerCaptureLostEvent,
                new PointerEventHandler(OnSeekCancelled),
                true);
            ProgressSlider.Tapped += OnProgressSliderTapped;
            // While a drag is in progress, value changes only update the preview time. The
            // controller is not asked to seek until release.
            ProgressSlider.ValueChanged += OnSeekValueChanged;
            // Any page resize moves and resizes the native host window to match the new layout.
            SizeChanged += (_, _) => UpdateVlcHostBounds();
        }

        /// <summary>
        /// Places the native video host over the part of VideoSurface not covered by the top bar
        /// (52) and the OSD (124 for live, 148 otherwise); in full screen both bands are zero.
        /// Example: a 1000×800 vod surface at scale 1.5 gives a height of 800−52−148 = 600, an
        /// offset of 52 down, and a controller surface of 1500×900 physical pixels.
        /// </summary>
        private void UpdateVlcHostBounds()
        {
            if (_vlcHost == null)
            {
                return;
            }

            try
            {
                var topLeft = VideoSurface.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(0, 0));
                var scale = XamlRoot?.RasterizationScale ?? 1.0;
                var live = _tile?.Kind == "live";
                // These band heights match the Osd.Height and LoadingOverlay margins set in
                // ConfigureControls. Changing one without the other misaligns the video host with
                // the controls.
                var bottomPanelHeight = _fullScreen ? 0d : (live ? 124d : 148d);
                var topPanelHeight = _fullScreen ? 0d : 52d;
                // Clamped to at least 1, so a collapsed or very small layout never hands the host
                // a zero or negative size.
                var width = Math.Max(1, VideoSurface.ActualWidth);
                var height = Math.Max(1, VideoSurface.ActualHeight - topPanelHeight - bottomPanelHeight);
                _vlcHost.SetBounds(
                    topLeft.X,
                    topLeft.Y + topPanelHeight,
                    width,
                    height,
                    scale);
                // The controller fits the picture to the same area, in physical pixels.
                Services.Playback.SetSurfaceSize(width * scale, height * scale);
            }
            catch { }
        }

        /// <summary>
        /// Does nothing when the page is already in the requested state or is exiting. Otherwise it
        /// switches the window, hides or shows the top bar and OSD, then recomputes the host bounds
        /// once through the dispatcher and again after layout has had time to settle.
        /// </summary>
        private void SetFullScreen(bool enabled)
        {
            if (_fullScreen == enabled || _exiting)
            {
                return;
            }

            _fullScreen = enabled;
            App.App.MainWindow.SetPlayerFullScreen(enabled);
            TopBar.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
            Osd.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
            FullScreenButton.Content = enabled ? "Salir pantalla completa" : "⛶ Pantalla completa";
            Services.Log.Add("PLAYER_FULLSCREEN", $"enabled={enabled} kind={_tile?.Kind}");
            DispatcherQueue.TryEnqueue(UpdateVlcHostBounds);
            _ = RefreshVlcHostBoundsAfterLayoutAsync();
        }

        /// <summary>
        /// The waits are sequential, so the bounds are re-queued at about 60, 240 and 600 ms. This
        /// lets the host follow the window while the resize and layout pass finish. The loop stops
        /// early if the page starts exiting.
        /// </summary>
        private async Task RefreshVlcHostBoundsAfterLayoutAsync()
        {
            foreach (var delayMs in new[] { 60, 180, 360 })
            {
                await Task.Delay(delayMs);
                if (_exiting)
                {
                    return;
                }

                DispatcherQueue.TryEnqueue(UpdateVlcHostBounds);
            }
        }

        private void OnFullScreenClicked(object sender, RoutedEventArgs e)
        {
            SetFullScreen(!_fullScreen);
        }

        /// <summary>
        /// Entry point for the main window. It acts only while the page is in full screen.
        /// </summary>
        public void ExitFullScreenFromWindow()
        {
            if (_fullScreen)
            {
                SetFullScreen(false);
            }
        }

        public void ToggleFullScreenFromWindow()
        {
            SetFullScreen(!_fullScreen);
        }

        /// <summary>
        /// Resets the per-visit flags, then takes either a LivePlaybackContext or a bare
        /// CatalogTile. With a context, the index is clamped into range: index 7 with 5 channels
        /// becomes 4. Without any tile the page goes straight back. Subscribing before
        /// StartTileAsync means controller changes made during opening already reach the UI.
        /// </summary>
        protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            _exiting = false;
            _liveFailureScheduled = false;
            _fullScreen = false;
            if (e.Parameter is LivePlaybackContext liveContext)
            {
                _liveChannels = liveContext.Channels;
                _liveIndex = _liveChannels.Count > 0
                    ? Math.Clamp(liveContext.CurrentIndex, 0, _liveChannels.Count - 1)
                    : -1;
                _tile = liveContext.Current;
            }
            else
            {
                _tile = e.Parameter as CatalogTile;
                _liveChannels = Array.Empty<CatalogTile>();
                _liveIndex = -1;
            }
            if (_tile == null) { if (Frame.CanGoBack) Frame.GoBack(); return; }
            Services.Playback.Changed += OnPlaybackChanged;
            ConfigureControls();
            await StartTileAsync(_tile, false);
            Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// Leaves full screen directly instead of through SetFullScreen, which would skip the work
        /// if _exiting is already set. It cancels both timers and unsubscribes from the controller.
        /// The VLC engine's video handle is cleared before the host window is disposed, so the
        /// engine is not left holding a destroyed window.
        /// </summary>
        protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            if (_fullScreen)
            {
                _fullScreen = false;
                App.App.MainWindow.SetPlayerFullScreen(false);
            }

            CancelLiveWatchdog();
            CancelFailureReturn();
            Services.Playback.Changed -= OnPlaybackChanged;
            if (Services.Playback.VlcEngine != null)
                Services.Playback.VlcEngine.VideoHandle = IntPtr.Zero;
            _vlcHost?.Dispose();
            _vlcHost = null;
            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// Switches the layout between live and on-demand. Live hides the progress row and seek
        /// buttons and shows the channel controls. The 124/148 heights and the 52 top margin match
        /// UpdateVlcHostBounds. Previous/next buttons are always collapsed here; live channels
        /// still change through the Left and Right keys.
        /// </summary>
        private void ConfigureControls()
        {
            var isLive = _tile?.Kind == "live";
            ProgressRow.Visibility = isLive ? Visibility.Collapsed : Visibility.Visible;
            RewindButton.Visibility = isLive ? Visibility.Collapsed : Visibility.Visible;
            ForwardButton.Visibility = isLive ? Visibility.Collapsed : Visibility.Visible;
            PreviousChannelButton.Visibility = Visibility.Collapsed;
            NextChannelButton.Visibility = Visibility.Collapsed;
            LiveChannelControls.Visibility = isLive ? Visibility.Visible : Visibility.Collapsed;
            VodControls.Visibility = isLive ? Visibility.Collapsed : Visibility.Visible;

            LiveNavigationHint.Visibility = Visibility.Collapsed;
            LiveStatusText.Visibility = isLive ? Visibility.Visible : Visibility.Collapsed;
            Osd.Height = isLive ? 124 : 148;
            LoadingOverlay.Margin = isLive
                ? new Thickness(0, 52, 0, 124)
                : new Thickness(0, 52, 0, 148);
            UpdateChannelButtons();
            UpdateFavoriteButton();
            UpdateVlcHostBounds();
            Services.Log.Add("PLAYER_LAYOUT", $"kind={_tile?.Kind} live={isLive} fullscreen={_fullScreen}");
        }

        private void UpdateChannelButtons()
        {
            // Channel changes are allowed only for a live tile with at least two channels, and
            // only while no switch, exit or failure display is in progress.
            var allowChanges = _tile?.Kind == "live"
                               && _liveChannels.Count > 1
                               && !_switchingChannel
                               && !_exiting
                               && !_liveFailureScheduled;
            PreviousChannelButton.IsEnabled = allowChanges;
            NextChannelButton.IsEnabled = allowChanges;
        }

        private void UpdateFavoriteButton()
        {
            // Favorites are keyed by kind plus id, so the same id under different kinds counts as
            // separate entries.
            var favorite = _tile != null && Services.Favorites.IsFavorite(_tile.Kind, _tile.Id);
            FavoriteButton.Content = favorite ? "★ Favorito" : "☆ Favorito";
        }

        private void OnFavoriteClicked(object sender, RoutedEventArgs e)
        {
            if (_tile == null) return;
            // Toggle returns the new state, which is logged; the button label is then re-read from
            // the store.
            var favorite = Services.Favorites.Toggle(_tile.Kind, _tile.Id);
            Services.Log.Add("FAVORITE_TOGGLE", $"kind={_tile.Kind} id={_tile.Id} favorite={favorite}");
            UpdateFavoriteButton();
        }

        /// <summary>
        /// Runs one playback attempt and returns true only if the stream opened and no newer
        /// attempt or exit happened in the meantime. The steps are: resolve the URL, stop the
        /// previous stream on a channel change, commit the tile and layout, create or reuse the VLC
        /// host, open the stream, attach a native MediaPlayer if the controller has one, and arm
        /// the live watchdog. Live failures go to ShowLiveFailureAsync; other failures leave an
        /// error message on the overlay.
        /// </summary>
        private async Task<bool> StartTileAsync(CatalogTile tile, bool stopPrevious)
        {
            // Generation counter: cualquier resolución o apertura asincrónica
            // vieja que se quede colgada al terminar arriba verá que el
            // generation ya avanzó al llegar su continuación, y abortará en
            // vez de sobreescribir el estado del canal nuevo.
            var generation = Interlocked.Increment(ref _playGeneration);
            // Drops any watchdog or pending automatic return left by the previous attempt, and
            // reopens failure handling for this one.
            CancelLiveWatchdog();
            CancelFailureReturn();
            _liveFailureScheduled = false;

            var isLive = tile.Kind == "live";
            LoadingRing.IsActive = true;
            LoadingOverlay.Visibility = Visibility.Visible;
            OverlayText.Text = isLive
                ? "Conectando con " + tile.Title + "..."
                : "Cargando…";
            // The OSD is shown again unless the page is in full screen, where it stays collapsed.
            Osd.Visibility = _fullScreen ? Visibility.Collapsed : Visibility.Visible;

            // Construir la llamada de resolución según el tipo para que
            // VOD/SERIES tengan su acción correcta. La resolución tiene un
            // límite de tiempo distinto para LIVE y para el resto.
            string resolveAction;
            string resolveParam;
            // Unknown kinds fall through to the live action, matching the StreamKind mapping
            // below, which also defaults to Live. Ids are URL-escaped because they are appended as
            // query parameters: an id "a b" becomes "&id=a%20b". Episodes add a container only
            // when one is set.
            switch (tile.Kind)
            {
                case "vod":
                    resolveAction = "play_movie";
                    resolveParam = "&id=" + Uri.EscapeDataString(tile.Id);
                    break;
                case "episode":
                    resolveAction = "play_series";
                    resolveParam = "&id=" + Uri.EscapeDataString(tile.Id);
                    if (!string.IsNullOrWhiteSpace(tile.Container))
                    {
                        resolveParam += "&container=" + Uri.EscapeDataString(tile.Container);
                    }
                    break;
                default:
                    resolveAction = "play_live";
                    resolveParam = "&id=" + Uri.EscapeDataString(tile.Id);
                    break;
            }

            var resolveWatch = Stopwatch.StartNew();
            Services.Log.Add("PLAYBACK_RESOLVE_START", $"kind={tile.Kind} id={tile.Id}");
            CatalogService.PlaybackResolution? resolution;
            try
            {
                // A timeout surfaces as OperationCanceledException. That case, and any other
                // error, leaves resolution null. Only the other errors get their own log line; the
                // timing line below covers both.
                using var resolveCts = new CancellationTokenSource(
                    TimeSpan.FromSeconds(isLive ? LiveResolveTimeoutSeconds : VodResolveTimeoutSeconds));
                resolution = await Services.Catalog.ResolvePlaybackAsync(
                    resolveAction, resolveParam, resolveCts.Token);
            }
            catch (OperationCanceledException)
            {
                resolution = null;
            }
            catch (Exception ex)
            {
                Services.Log.Add("PLAYBACK_RESOLVE_ERROR", $"kind={tile.Kind} reason={ex.Message}");
                resolution = null;
            }
            resolveWatch.Stop();
            Services.Log.Add(
                "PLAYBACK_RESOLVE_END",
                $"kind={tile.Kind} elapsed_ms={resolveWatch.ElapsedMilliseconds} budget_s={(isLive ? LiveResolveTimeoutSeconds : VodResolveTimeoutSeconds)}");

            // Si otra llamada empezó después de la nuestra, abandonar.
            if (generation != Interlocked.Read(ref _playGeneration))
            {
                return false;
            }

            // An empty URL counts as a failure just like a null resolution. Live tiles go to the
            // failure panel and automatic return. Vod and episode tiles stay on the page with the
            // ring stopped and a try-again message.
            if (resolution == null || string.IsNullOrWhiteSpace(resolution.Url))
            {
                if (isLive)
                {
                    await ShowLiveFailureAsync(generation);
                    return false;
                }
                LoadingRing.IsActive = false;
                OverlayText.Text = "No se pudo iniciar la reproducción. Inténtalo de nuevo.";
                return false;
            }

            // Only channel changes pass stopPrevious. The stop is raced against a 4 s delay, and
            // either a timeout or a failed stop ends this attempt as a live failure without
            // opening the new stream.
            if (stopPrevious)
            {
                Services.Log.Add("LIVE_RELEASE_START", $"generation={generation}");
                var releaseWatch = Stopwatch.StartNew();
                var stopTask = Services.Playback.StopCurrentAsync();
                var completedRelease = await Task.WhenAny(stopTask, Task.Delay(TimeSpan.FromSeconds(4)));
                releaseWatch.Stop();

                if (!ReferenceEquals(completedRelease, stopTask))
                {
                    Services.Log.Add("LIVE_RELEASE_TIMEOUT", $"elapsed_ms={releaseWatch.ElapsedMilliseconds}");
                    await ShowLiveFailureAsync(generation);
                    return false;
                }

                try
                {
                    // The stop task has already completed, so awaiting it again only surfaces its
                    // exception, if any, into the catch below.
                    await stopTask;
                }
                catch (Exception ex)
                {
                    Services.Log.Add("LIVE_RELEASE_ERROR", $"reason={ex.Message}");
                    await ShowLiveFailureAsync(generation);
                    return false;
                }

                Services.Log.Add("LIVE_RELEASE_END", $"elapsed_ms={releaseWatch.ElapsedMilliseconds}");
                // Detaches the native player from the element once the old stream has been
                // released.
                VideoSurface.SetMediaPlayer(null);

                // Back or Escape during the release raised the generation: nothing new may start.
                if (generation != Interlocked.Read(ref _playGeneration))
                {
                    return false;
                }
            }

            // The tile, title and layout are committed only here, after resolution and release
            // have succeeded. Earlier failures leave the previous tile and its controls in place.
            _tile = tile;
            TitleText.Text = tile.Title;
            ConfigureControls();

            var resume = 0d;
            _resumeKey = null;
            // Only non-live items resume. Both vod and episode tiles use the movie key built from
            // their id, and the position falls back to 0 when nothing is stored.
            if (!isLive)
            {
                _resumeKey = ResumeStore.MovieKey(tile.Id);
                resume = Services.Resume.Get(_resumeKey)?.Position ?? 0d;
            }

            // Map la categoría del mundo Catalog al discriminador de playback.
            var kind = tile.Kind switch
            {
                "vod" => StreamKind.Movie,
                "episode" => StreamKind.Episode,
                _ => StreamKind.Live,
            };

            // Crear el host VLC HWND antes del playback. El host permanece vivo
            // entre cambios de canal y solo se destruye al salir del player.
            if (_vlcHost == null)
            {
                _vlcHost = new VlcVideoHost(App.App.MainWindow.WindowHandle);
                Services.Log.Add("VLC_HOST_CREATE", $"kind={kind}");
            }

            // Bounds are set before the host is shown, so the window appears in its final place
            // with the right layout.
            UpdateVlcHostBounds();
            var hVideo = _vlcHost.Handle;
            _vlcHost.Show();
            // A zero handle is only logged as missing; the start still proceeds and passes it on.
            Services.Log.Add("VLC_HOST_READY", $"kind={kind} hwnd={(hVideo != IntPtr.Zero ? "ok" : "missing")}");

            Services.Log.Add("PLAYBACK_OPEN_START", $"kind={kind} id={tile.Id}");
            var openWatch = Stopwatch.StartNew();
            try
            {
                // Alternate URLs from the resolution are handed over together with the primary one
                // inside the stream target.
                await Services.Playback.StartAsync(
                    new StreamTarget(kind, tile.Id, resolution.Url, tile.Title, resume,
                                     resolution.AlternateUrls),
                    _resumeKey,
                    hVideo: hVideo);
            }
            catch (Exception ex)
            {
                openWatch.Stop();
                Services.Log.Add("PLAYBACK_OPEN_ERROR", $"kind={kind} elapsed_ms={openWatch.ElapsedMilliseconds} reason={ex.Message}");
                if (isLive)
                {
                    await ShowLiveFailureAsync(generation);
                }
                else
                {
                    LoadingRing.IsActive = false;
                    OverlayText.Text = "No se pudo iniciar la reproducción.";
                }
                return false;
            }
            openWatch.Stop();
            Services.Log.Add("PLAYBACK_OPEN_END", $"kind={kind} elapsed_ms={openWatch.ElapsedMilliseconds}");

            // Otra llamada pudo entrar mientras esperábamos StartAsync:
            // si el generation siguió avanzando, no tocamos MediaPlayer.
            if (generation != Interlocked.Read(ref _playGeneration))
            {
                return false;
            }

            // Asignamos el MediaPlayer al MediaPlayerElement solo si el
            // controlador expone uno.
            var mediaPlayer = Services.Playback.MediaPlayer;
            if (mediaPlayer != null)
            {
                VideoSurface.SetMediaPlayer(mediaPlayer);
                // The native engine draws in the MediaPlayerElement, which the VLC host would cover.
                _vlcHost?.Hide();
                Services.Log.Add("VLC_HOST_HIDDEN", $"kind={kind} engine=native");
            }

            // Refreshes the UI once straight away from the controller's current state, instead of
            // waiting for its next Changed event.
            OnPlaybackChanged();

            // Watchdog de LIVE: si no llega el primer frame a tiempo se
            // muestra la falla visible sin reintentar el canal.
            if (isLive)
            {
                // The watchdog is armed only after a successful open, so its 15 s count excludes
                // the time spent on resolution and release.
                BeginLiveWatchdog(generation, tile);
            }

            return true;
        }

        /// <summary>
        /// Programa un dispatch a UI si el stream LIVE no produjo el primer
        /// frame dentro de <see cref="LiveHardTimeoutSeconds"/> desde
        /// la apertura correcta. No usa un temporizador UI sincrónico
        /// directamente: crea un task en background, lo pasa a DispatcherQueue
        /// a los 15 s y <see cref="ShowLiveFailureAsync"/> muestra el mensaje y fallback.
        /// </summary>
        private void BeginLiveWatchdog(long generation, CatalogTile tile)
        {
            // Replaces any earlier watchdog so at most one is pending. The stored token source
            // lets CancelLiveWatchdog stop it, both from a new start and from the first-frame path
            // in OnPlaybackChanged.
            CancelLiveWatchdog();
            var cts = new CancellationTokenSource();
            _liveWatchdogCts = cts;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(LiveHardTimeoutSeconds), cts.Token);
                    // After the delay, the failure is skipped if the watchdog was cancelled, the
                    // page is exiting, a newer generation has started, or a first frame has
                    // arrived.
                    if (cts.IsCancellationRequested || _exiting) return;
                    if (generation != Interlocked.Read(ref _playGeneration)) return;

                    if (Services.Playback.HasFirstFrame) return;

                    Services.Log.Add(
                        "LIVE_TIMEOUT",
                        $"id={tile.Id} timeout={LiveHardTimeoutSeconds}s");

                    // The delay runs on a thread-pool thread, so the failure display is handed
                    // back to the page's dispatcher rather than run here.
                    DispatcherQueue.TryEnqueue(() => _ = ShowLiveFailureAsync(generation));
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    Services.Log.Add("LIVE_WATCHDOG_ERROR", $"reason={ex.Message}");
                }
            });
        }

        private void CancelLiveWatchdog()
        {
            // The exchange gives exactly one caller the current instance, so the same source is
            // never cancelled or disposed twice. Errors from Cancel and Dispose are ignored.
            var current = Interlocked.Exchange(ref _liveWatchdogCts, null);
            if (current == null) return;
            try { current.Cancel(); } catch { }
            try { current.Dispose(); } catch { }
        }

        /// <summary>
        /// Muestra el overlay de canal no disponible y programa el regreso
        /// automático a la lista del catálogo en
        /// <see cref="FailedMessageSeconds"/> segundos. El timer se cancela
        /// si el usuario sale manualmente con Back/Escape.
        /// </summary>
        private async Task ShowLiveFailureAsync(long generation)
        {
            // Ignored while exiting, while a failure is already showing, or for a stale
            // generation. This way, reports from the watchdog, the engine state and the start path
            // together show the panel only once.
            if (_exiting || _liveFailureScheduled) return;
            if (generation != Interlocked.Read(ref _playGeneration)) return;
            // Full screen is left first, because SetFullScreen does nothing once _exiting is set
            // by the return further down.
            if (_fullScreen)
            {
                SetFullScreen(false);
            }

            _liveFailureScheduled = true;
            CancelLiveWatchdog();
            UpdateChannelButtons();

            Services.Log.Add("LIVE_FAILED_UI", $"generation={generation}");
            LoadingOverlay.Visibility = Visibility.Visible;
            LoadingRing.IsActive = false;
            OverlayText.Text = "Este canal no puede reproducirse por una falla en la señal de origen.\n\nVolviendo a la categoría…";

            // The stop is not awaited, so the message and the countdown begin immediately.
            VideoSurface.SetMediaPlayer(null);
            _ = Services.Playback.StopCurrentAsync();

            CancelFailureReturn();
            var cts = new CancellationTokenSource();
            _failureReturnCts = cts;

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(FailedMessageSeconds), cts.Token);
            }
            catch (OperationCanceledException)
            {
                return; // el usuario salió manualmente
            }

            // A new start or a manual exit during the countdown raises the generation or sets
            // _exiting, which stops the automatic navigation.
            if (_exiting || generation != Interlocked.Read(ref _playGeneration))
            {
                return;
            }

            Services.Log.Add("LIVE_RETURN_CATALOG", $"generation={generation}");
            // _exiting is set before GoBack so the dispatcher callbacks and the watchdog leave the
            // page alone from here on.
            _exiting = true;
            if (Frame.CanGoBack)
            {
                Frame.GoBack();
            }
        }

        private void CancelFailureReturn()
        {
            // Same atomic take-and-cancel as CancelLiveWatchdog. Cancelling makes the pending
            // delay in ShowLiveFailureAsync throw, so it returns without navigating.
            var current = Interlocked.Exchange(ref _failureReturnCts, null);
            if (current == null) return;
            try { current.Cancel(); } catch { }
            try { current.Dispose(); } catch { }
        }

        /// <summary>
        /// Steps through the channel list with wraparound: with 5 channels, −1 from index 0 picks
        /// 4, and +1 from index 4 picks 0. The change is refused while switching, exiting or
        /// showing a failure, and for non-live or single-channel lists. The finally block always
        /// clears the switching flag and gives focus back to the page so the arrow keys keep
        /// working.
        /// </summary>
        private async Task ChangeLiveChannelAsync(int direction)
        {
            if (_switchingChannel || _exiting || _liveFailureScheduled) return;
            if (_tile?.Kind != "live" || _liveChannels.Count <= 1) return;

            _switchingChannel = true;
            UpdateChannelButtons();
            var oldIndex = _liveIndex;

            try
            {
                var candidateIndex = _liveIndex + direction;
                if (candidateIndex < 0) candidateIndex = _liveChannels.Count - 1;
                else if (candidateIndex >= _liveChannels.Count) candidateIndex = 0;

                var next = _liveChannels[candidateIndex];

                // El índice SOLO se actualiza si el cambio fue aceptado.
                Services.Log.Add("LIVE_CHANGE_REQUEST", $"from={oldIndex} to={candidateIndex} id={next.Id}");

                // _liveIndex moves only when StartTileAsync reports success. A failed or
                // superseded start restores the old index.
                if (await StartTileAsync(next, stopPrevious: true))
                {
                    _liveIndex = candidateIndex;
                    Services.Log.Add("LIVE_CHANGE_ACCEPTED", $"index={_liveIndex} id={next.Id}");
                }
                else
                {
                    _liveIndex = oldIndex;
                }
            }
            finally
            {
                _switchingChannel = false;
                UpdateChannelButtons();
                Focus(FocusState.Programmatic);
            }
        }

        /// <summary>
        /// Button clicks start the change without awaiting it; ChangeLiveChannelAsync handles its
        /// own errors and the flag reset.
        /// </summary>
        private void OnPreviousChannelClicked(object sender, RoutedEventArgs e) => _ = ChangeLiveChannelAsync(-1);
        private void OnNextChannelClicked(object sender, RoutedEventArgs e) => _ = ChangeLiveChannelAsync(+1);

        private void OnPlaybackChanged()
        {
            // All work is queued on the page's dispatcher before any control is touched, and it
            // stops once the page is exiting.
            DispatcherQueue.TryEnqueue(() =>
            {
                if (_exiting) return;
                var c = Services.Playback;

                // En LIVE, un fallo del engine va directo a la falla
                // visible, sin reintentar el canal.
                if (_tile?.Kind == "live" && c.State == PlaybackState.Failed)
                {
                    _ = ShowLiveFailureAsync(Interlocked.Read(ref _playGeneration));
                    return;
                }
                // A first frame on a live tile disarms the watchdog and stops the loading ring.
                if (_tile?.Kind == "live" && c.HasFirstFrame)
                {
                    CancelLiveWatchdog();
                    LoadingRing.IsActive = false;
                }
                LoadingOverlay.Visibility  = c.OverlayVisible ? Visibility.Visible : Visibility.Collapsed;
                // Whenever the controller asks for the overlay, the ring is switched back on, even
                // after the first frame.
                if (c.OverlayVisible)
                {
                    LoadingRing.IsActive = true;
                }
                GeometryText.Text = $"Imagen: {c.Geometry.Mode}";
                // The native engine's picture follows the mode through the element's Stretch.
                if (c.MediaPlayer != null)
                {
                    // Ajustar maps to Uniform and Original to None; any other geometry mode fills
                    // the area with cropping (UniformToFill).
                    VideoSurface.Stretch = c.Geometry.Mode switch
                    {
                        GeometryMode.Ajustar => Microsoft.UI.Xaml.Media.Stretch.Uniform,
                        GeometryMode.Original => Microsoft.UI.Xaml.Media.Stretch.None,
                        _ => Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                    };
                }
                QualityText.Text = c.QualityTier;
                // The quality badge appears only once the controller reports a nonzero video width
                // and height.
                QualityBadge.Visibility = c.VideoWidth > 0 && c.VideoHeight > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                // The volume fraction is truncated to a whole percent: 0.356 shows as 35%.
                VolumeText.Text  = c.Muted ? "Mute" : $"{(int)(c.Volume*100)}%";
                MuteButton.Content = c.Muted ? "🔊" : "🔇";
                var pos = c.Position; var dur = c.Duration;
                PositionText.Text = Format(pos); DurationText.Text = dur > 0 ? Format(dur) : "--:--";
                // The slider holds a percentage: 30 s into a 120 s item gives 25. It is left
                // untouched while dragging, and whenever the duration is unknown or zero, as with
                // live streams.
                if (!_isSeeking && dur > 0)
                    ProgressSlider.Value = Math.Clamp((pos / dur) * 100.0, 0.0, 100.0);
            });
        }

        /// <summary>
        /// Non-positive and NaN inputs give 00:00. Below one hour the format is mm:ss, otherwise
        /// h:mm:ss, so 3725 s shows as 1:02:05.
        /// </summary>
        private static string Format(double seconds)
        {
            if (seconds <= 0d || double.IsNaN(seconds)) return "00:00";
            var ts = TimeSpan.FromSeconds(seconds);
            return ts.TotalHours >= 1 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"mm\:ss");
        }

        // ===== OSD and Seek =====
        private void OnSeekStarted(object sender, PointerRoutedEventArgs e)
        {
            // Live tiles never enter seeking mode, so pressing on the slider has no effect there.
            if (_tile?.Kind == "live") return;
            _isSeeking = true;
            UpdateSeekPreview();
        }

        private void OnSeekValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (!_isSeeking || _tile?.Kind == "live") return;
            UpdateSeekPreview();
        }

        /// <summary>
        /// Converts the slider percentage to a time for the position label only. Nothing is shown
        /// while the duration is unknown.
        /// </summary>
        private void UpdateSeekPreview()
        {
            var duration = Services.Playback.Duration;
            if (duration <= 0) return;
            var target = Math.Clamp((ProgressSlider.Value / 100.0) * duration, 0.0, duration);
            PositionText.Text = Format(target);
        }

        /// <summary>
        /// Seeks straight to the tap point: a tap at x = 150 on a 600-wide slider sets the value to
        /// 25 and commits it. Ignored for live tiles, for an unknown duration, or when the slider
        /// has no width yet.
        /// </summary>
        private void OnProgressSliderTapped(object sender, TappedRoutedEventArgs e)
        {
            if (_tile?.Kind == "live") return;
            if (Services.Playback.Duration <= 0 || ProgressSlider.ActualWidth <= 0) return;
            var p = e.GetPosition(ProgressSlider);
            var ratio = Math.Clamp(p.X / ProgressSlider.ActualWidth, 0.0, 1.0);
            ProgressSlider.Value = ratio * 100.0;
            CommitSeekFromSlider();
            e.Handled = true;
        }

        private void OnSeekCommitted(object sender, PointerRoutedEventArgs e)
        {
            // On release, live tiles only clear the flag. Other tiles commit the dragged position
            // before seeking mode ends.
            if (_tile?.Kind == "live") { _isSeeking = false; return; }
            CommitSeekFromSlider();
            _isSeeking = false;
            e.Handled = true;
        }

        /// <summary>
        /// Converts the 0–100 slider value to seconds, capped one second before the end: 100 on a
        /// 3600 s item seeks to 3599. Does nothing while the duration is unknown.
        /// </summary>
        private void CommitSeekFromSlider()
        {
            var duration = Services.Playback.Duration;
            if (duration <= 0) return;
            var target = Math.Clamp(
                (ProgressSlider.Value / 100.0) * duration,
                0.0,
                Math.Max(0.0, duration - 1.0));
            Services.Log.Add("SEEK_SLIDER", $"target={(int)target}s percent={ProgressSlider.Value:F1}");
            Services.Playback.SeekTo(target);
            PositionText.Text = Format(target);
        }

        /// <summary>
        /// When capture is lost during a drag, the dragged position is still committed for non-live
        /// tiles, and seeking mode always ends.
        /// </summary>
        private void OnSeekCancelled(object sender, PointerRoutedEventArgs e)
        {
            if (_isSeeking)
            {
                if (_tile?.Kind != "live") CommitSeekFromSlider();
            }
            _isSeeking = false;
        }

        private void OnPlayPauseClicked(object sender, RoutedEventArgs e) => Services.Playback.TogglePause();
        private void OnRewindClicked(object sender, RoutedEventArgs e)
        {
            // Ten-second skips apply only to non-live tiles; on live tiles the button does
            // nothing.
            if (_tile?.Kind != "live") Services.Playback.SeekRelative(-10.0);
        }
        private void OnForwardClicked(object sender, RoutedEventArgs e)
        {
            if (_tile?.Kind != "live") Services.Playback.SeekRelative(+10.0);
        }
        /// <summary>
        /// Volume moves in steps of 0.10; any range limits are left to the controller.
        /// </summary>
        private void OnVolumeDownClicked(object sender, RoutedEventArgs e) => Services.Playback.ChangeVolume(-0.10);
        private void OnVolumeUpClicked(object sender, RoutedEventArgs e) => Services.Playback.ChangeVolume(+0.10);
        private void OnMuteClicked(object sender, RoutedEventArgs e) => Services.Playback.ToggleMute();
        private void OnGeometryClicked(object sender, RoutedEventArgs e) => Services.Playback.CycleGeometry();
        /// <summary>
        /// A first press only leaves full screen; the next press exits the player.
        /// </summary>
        private void OnBackClicked(object sender, RoutedEventArgs e)
        {
            if (_fullScreen)
            {
                SetFullScreen(false);
                return;
            }

            Exit();
        }

        /// <summary>
        /// Escape and GoBack behave like the back button. Left and Right change channel on live
        /// tiles and skip 10 s otherwise. Every key, including ones not listed, is marked handled.
        /// </summary>
        private void OnKeyDown(object sender, KeyRoutedEventArgs e)
        {
            switch (e.Key)
            {
                case VirtualKey.Escape:
                case VirtualKey.GoBack:
                    if (_fullScreen)
                    {
                        SetFullScreen(false);
                    }
                    else
                    {
                        Exit();
                    }
                    break;
                case VirtualKey.F11:
                    SetFullScreen(!_fullScreen);
                    break;
                case VirtualKey.Space:
                case VirtualKey.GamepadA:
                    Services.Playback.TogglePause();
                    break;
                case VirtualKey.Left:
                    if (_tile?.Kind == "live") _ = ChangeLiveChannelAsync(-1); else Services.Playback.SeekRelative(-10.0);
                    break;
                case VirtualKey.Right:
                    if (_tile?.Kind == "live") _ = ChangeLiveChannelAsync(+1); else Services.Playback.SeekRelative(+10.0);
                    break;
                case VirtualKey.G:
                case VirtualKey.GamepadY:
                    Services.Playback.CycleGeometry();
                    break;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Runs once, guarded by _exiting. Full screen is left before the flag is set, because
        /// SetFullScreen does nothing afterwards. Raising the generation makes any pending
        /// StartTileAsync, watchdog or failure countdown give up. ExitAsync is started without
        /// awaiting, so going back is not delayed by the controller.
        /// </summary>
        private void Exit()
        {
            if (_exiting) return;
            if (_fullScreen)
            {
                SetFullScreen(false);
            }
            _exiting = true;

            // Avisar a StartTileAsync pendiente que detenga aquí.
            Interlocked.Increment(ref _playGeneration);
            CancelLiveWatchdog();
            CancelFailureReturn();

            // Cortar la salida de video de VLC antes de retirar la hoja
            // nativa para que ningún frame se pinte sobre la superficie
            // que estamos a punto de ocultar y liberar.
            if (Services.Playback.VlcEngine != null)
                Services.Playback.VlcEngine.VideoHandle = IntPtr.Zero;

            _vlcHost?.Hide();
            _vlcHost?.Dispose();
            _vlcHost = null;

            VideoSurface.SetMediaPlayer(null);
            _ = Services.Playback.ExitAsync();
            if (Frame.CanGoBack) Frame.GoBack();
        }
    }
}
