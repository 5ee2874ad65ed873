/*
 * Splash window that loads its XAML layout and sets its title.
 */
using System.Windows;

namespace Ralvadex.Messenger.App.Windows;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        Title = "Dranelor";
    }
}
