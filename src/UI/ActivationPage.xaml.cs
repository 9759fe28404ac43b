/*
 * Shows the device's friendly code and the current activation state, and offers activation by
 * code, by user and password, or a retry of the bootstrap. Each handler checks its inputs locally
 * and then hands the service call to RunAsync. RunAsync disables the buttons, awaits the call,
 * shows the resulting state and message, and moves the main window to the authorized home once the
 * state is Active.
 */
using ValsaRix.Activation;
using ValsaRix.App;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace ValsaRix.UI;

public sealed partial class ActivationPage : Page
{
    /// <summary>
    /// Assigned in App.OnLaunched before the main window is created.
    /// </summary>
    private static AppServices Services => App.App.Services;

    public ActivationPage()
    {
        InitializeComponent();
        DeviceCodeText.Text = Services.Identity.FriendlyCode;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A navigation parameter is used only when it is an ActivationState; anything else falls
        // back to the service's current State.
        ShowState(e.Parameter is ActivationState state ? state : Services.Activation.State);
    }

    private void ShowState(ActivationState state)
    {
        // Pending and every other unlisted state share the last text; an Active result leaves the
        // page in RunAsync instead.
        StateText.Text = state switch
        {
            ActivationState.Expired => "La suscripción de esta cuenta está vencida. Renuévala o activa otra cuenta.",
            ActivationState.Offline => "No hay conexión con el servicio. Revisa la red y reintenta.",
            _ => "Este dispositivo aún no está activado. Usa tu código de activación o tu usuario y contraseña."
        };
    }

    private async void OnActivateWithCode(object sender, RoutedEventArgs e)
    {
        // A null or blank entry shows a prompt and sends nothing; the code is sent trimmed.
        var code = CodeBox.Text?.Trim() ?? "";
        if (code.Length == 0)
        {
            MessageText.Text = "Ingresa el código de activación.";
            return;
        }
        await RunAsync(() => Services.Activation.ActivateWithCodeAsync(code));
    }

    private async void OnActivateWithCredentials(object sender, RoutedEventArgs e)
    {
        var user = UserBox.Text?.Trim() ?? "";
        // Unlike the user name, the password is sent untrimmed.
        var pass = PassBox.Password ?? "";
        if (user.Length == 0 || pass.Length == 0)
        {
            MessageText.Text = "Ingresa tu usuario y tu contraseña.";
            return;
        }
        await RunAsync(() => Services.Activation.ActivateWithCredentialsAsync(user, pass));
    }

    private async void OnRetryClicked(object sender, RoutedEventArgs e)
        => await RunAsync(() => Services.Activation.BootstrapAsync(CancellationToken.None));

    /// <summary>
    /// The finally block re-enables the buttons whether the call returns or throws.
    /// </summary>
    private async Task RunAsync(Func<Task<ActivationResult>> call)
    {
        // The buttons stay disabled while a request is running, so it is not sent twice.
        CodeButton.IsEnabled = CredentialsButton.IsEnabled = RetryButton.IsEnabled = false;
        MessageText.Text = "Verificando...";
        try
        {
            // This await resumes on the UI thread, so the controls below can be updated directly.
            var result = await call();
            Services.Log.Add("ACTIVATION_UI", $"state={result.State}");
            ShowState(result.State);
            MessageText.Text = result.Message;
            // Only an Active result leaves this page; any other result stays here with its message
            // shown.
            if (result.State == ActivationState.Active)
                App.App.MainWindow.EnterAuthorizedHome();
        }
        finally
        {
            CodeButton.IsEnabled = CredentialsButton.IsEnabled = RetryButton.IsEnabled = true;
        }
    }
}
