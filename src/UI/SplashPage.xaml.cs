/*
 * Splash page whose constructor does nothing beyond loading its XAML layout.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace ValsaRix.UI;

public sealed partial class SplashPage : Page
{
    public SplashPage()
    {
        this.InitializeComponent();
    }
}
