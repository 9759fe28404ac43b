/*
 * Hosts the app shell: a navigation pane (Nav) beside a content frame that starts on a splash page
 * while activation runs in the background. The activation result decides between the home page and
 * the activation page. Menu tags map to pages, and each section change first cancels pending cover
 * loads. Player full screen hides the pane and switches the window presenter; Escape, GoBack and
 * F11 are forwarded to the PlayerPage only in that mode. Exit sets a closing flag that blocks
 * further navigation and re-entering full screen, then shuts playback down and closes the window.
 */
using ValsaRix.Activation;
using ValsaRix.App;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.System;
using WinRT.Interop;

namespace ValsaRix.UI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Set once by ExitApplicationAsync and never cleared.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Fetched on the first full-screen change and reused afterwards.
    /// </summary>
    private AppWindow? _appWindow;
    private bool _playerFullScreen;

    private AppServices Services => App.App.Services;

    public nint WindowHandle => WindowNative.GetWindowHandle(this);
    public bool IsPlayerFullScreen => _playerFullScreen;

    public MainWindow()
    {
        this.InitializeComponent();
        // Passing true as handledEventsToo makes the handler run even when a child control, such
        // as the player, already marked the key as handled.
        Nav.AddHandler(
            UIElement.KeyDownEvent,
            new KeyEventHandler(OnWindowKeyDown),
            true);
        ContentFrame.Navigate(typeof(SplashPage));
        // Fire-and-forget, so the splash page stays visible until bootstrap navigates away.
        _ = BootstrapAsync();
    }

    public void SetPlayerFullScreen(bool enabled)
    {
        // While closing, only leaving full screen is allowed. Same-state calls return early, so an
        // extra enable cannot overwrite _navWasVisible with the already hidden pane.
        if (_closing && enabled) return;
        if (_playerFullScreen == enabled) return;
        try
        {
            if (_appWindow is null)
                _appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(WindowHandle));

            if (enabled)
            {
                // Esconde o menu lateral e bloqueia clicks nele para tirar
                // qualquer distração da tela de reprodução. Salva o estado
                // atual para restaurar depois (caso o usuário já tenha
                // fechado o painel manualmente antes de entrar em FS).
                _navWasVisible = Nav.IsPaneVisible;
                Nav.IsPaneOpen = false;
                Nav.IsPaneToggleButtonVisible = false;
                Nav.IsPaneVisible = false;
            }
            else
            {
                // The toggle button follows the saved pane visibility, so it reappears only if the
                // pane was visible before.
                Nav.IsPaneVisible = _navWasVisible;
                Nav.IsPaneToggleButtonVisible = _navWasVisible;
            }

            _appWindow.SetPresenter(enabled
                ? AppWindowPresenterKind.FullScreen
                : AppWindowPresenterKind.Overlapped);
            // The flag is set only after SetPresenter succeeds. If that throws, the pane changes
            // above stay applied but the flag keeps its old value.
            _playerFullScreen = enabled;
            Services.Log.Add("WINDOW_FULLSCREEN", $"enabled={enabled}");
        }
        catch (Exception ex)
        {
            Services.Log.Add("WINDOW_FULLSCREEN_ERROR", $"reason={ex.Message}");
        }
    }

    private bool _navWasVisible = true;

    private void OnWindowKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (!_playerFullScreen) return;
        if (ContentFrame.Content is not PlayerPage player) return;

        if (e.Key == VirtualKey.Escape || e.Key == VirtualKey.GoBack)
        {
            player.ExitFullScreenFromWindow();
            e.Handled = true;
            return;
        }
        if (e.Key == VirtualKey.F11)
        {
            player.ToggleFullScreenFromWindow();
            e.Handled = true;
        }
    }

    private async Task BootstrapAsync()
    {
        // ConfigureAwait(true) resumes on the UI thread, which is needed because the code below
        // touches Nav and ContentFrame.
        var result = await Services.Activation.BootstrapAsync(CancellationToken.None).ConfigureAwait(true);
        // Started without awaiting, whatever the activation state turns out to be.
        _ = Services.Favorites.SyncPendingAsync(CancellationToken.None);
        if (result.State == ActivationState.Active)
        {
            EnterAuthorizedHome();
        }
        else
        {
            // Hiding the pane keeps other sections out of reach until activation succeeds.
            Nav.IsPaneVisible = false;
            ContentFrame.Navigate(typeof(ActivationPage), result.State);
        }
    }

    public void EnterAuthorizedHome()
    {
        Nav.IsPaneVisible = true;
        // Requires at least one menu item; indexing an empty list throws.
        Nav.SelectedItem = Nav.MenuItems[0];
        ContentFrame.Navigate(typeof(HomePage));
    }

    private async void OnNavSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (_closing) return;
        // Items without a string Tag are ignored.
        if (args.SelectedItem is not NavigationViewItem { Tag: string tag })
        {
            return;
        }
        if (tag == "exit")
        {
            await ExitApplicationAsync();
            return;
        }

        // Mudando de seção, qualquer carga de capas em curso na página antiga
        // pode começar a tomar muito tempo na fila. Cancela.
        Services.Images.CancelPending();

        // Any tag not listed here only cancels the pending image loads.
        switch (tag)
        {
            case "home":
                ContentFrame.Navigate(typeof(HomePage));
                break;
            case "live":
            case "vod":
            case "series":
            case "favorites":
                // The tag goes in as the navigation parameter, so one page serves all four
                // sections.
                ContentFrame.Navigate(typeof(CatalogPage), tag);
                break;
            case "settings":
                ContentFrame.Navigate(typeof(SettingsPage));
                break;
        }
    }

    private async Task ExitApplicationAsync()
    {
        if (_closing) return;
        // Setting the flag before any await makes later selections and exit calls return early.
        _closing = true;
        if (_playerFullScreen)
        {
            // Works during shutdown because the closing guard blocks only enabling.
            try { SetPlayerFullScreen(false); } catch { }
        }
        // Cancela tudo o que está em voo (capas em particular) antes de paralisar.
        try { Services.Images.CancelPending(); } catch { }
        // Each step swallows its own exceptions, so Close always runs.
        try { await Services.Playback.ExitAsync(); }
        catch { }
        Close();
    }
}
