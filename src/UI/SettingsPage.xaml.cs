/*
 * Shows the installation's code, version and activation state, and gates the diagnostics page
 * behind an administrative code. OnOpenDiagnostics checks the trimmed code against the API and
 * navigates only when a document comes back.
 */
using ValsaRix.App;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ValsaRix.UI;

public sealed partial class SettingsPage : Page
{
    private static AppServices Services => App.App.Services;

    public SettingsPage()
    {
        InitializeComponent();
        CodeText.Text = Services.Identity.FriendlyCode;
        VersionText.Text = "Versión 0.2.1-beta · build 3 · canal beta";
        StatusText.Text = $"Estado: {Services.Activation.State}";
    }

    private async void OnOpenDiagnostics(object sender, RoutedEventArgs e)
    {
        // A null password is treated as empty, and surrounding spaces are removed before the code
        // is checked.
        var code = AdminCode.Password?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(code))
        {
            DiagMessage.Text = "Ingresa el código administrativo.";
            return;
        }

        DiagMessage.Text = "Verificando...";
        try
        {
            // Only whether a document comes back matters, and the using declaration disposes it
            // when the method exits.
            using var doc = await Services.Api.BenchAuthAsync(
                Services.Identity.InstallationId,
                code);

            if (doc is null)
            {
                DiagMessage.Text = "Código no válido.";
                return;
            }

            DiagMessage.Text = "";
            // The entered code is cleared before leaving the page.
            AdminCode.Password = "";
            Frame.Navigate(typeof(DiagnosticsPage));
        }
        catch
        {
            // Any failure during the check, network or otherwise, shows the same generic message.
            DiagMessage.Text = "No fue posible validar el código.";
        }
    }

}
