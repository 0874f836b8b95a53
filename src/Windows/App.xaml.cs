/*
 * On launch, builds the main window, applies the saved theme, and sets the title bar with the
 * AppLogo resource. It then shows Home in the frame and activates the window. GetMainWindow
 * returns null until launch has run.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace AppStat.Windows;

public partial class App : Application
{
    private MainWindow? mainWindow;

    public App()
    {
        InitializeComponent();
    }

    public Window? GetMainWindow() => mainWindow;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        mainWindow = new MainWindow();
        mainWindow.RenderApplicationTheme(SettingsService.IsDarkModeEnabled ? ApplicationTheme.Dark : ApplicationTheme.Light);
        mainWindow.SetTitleBar("appstat", (ImageSource)Resources["AppLogo"]);
        mainWindow.Frame.Navigate(typeof(Views.Home));
        mainWindow.Activate();
    }
}
