/*
 * Fills the diagnostics page at construction with log and coordinator counts and the exported log.
 */
using ValsaRix.App;
using Microsoft.UI.Xaml.Controls;

namespace ValsaRix.UI;

public sealed partial class DiagnosticsPage : Page
{
    public DiagnosticsPage()
    {
        // Must run first so the named text controls exist before they are assigned.
        InitializeComponent();

        var services = App.App.Services;
        SummaryText.Text =
            $"{services.Log.Snapshot().Count} eventos · " +
            $"motores activos: {services.Coordinator.ActiveEngineCount} · " +
            $"conexiones activas: {services.Coordinator.ActiveConnectionCount}";
        LogText.Text = services.Log.Export();
    }
}
