using Microsoft.UI.Xaml;
using ValsaRix.UI;

namespace ValsaRix.App;

public partial class App : Application
{
    public static AppServices Services { get; private set; } = null!;
    public static MainWindow MainWindow { get; private set; } = null!;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The services exist before the window, whose constructor starts the activation.
        Services = new AppServices();
        MainWindow = new MainWindow();
        MainWindow.Activate();
    }
}
