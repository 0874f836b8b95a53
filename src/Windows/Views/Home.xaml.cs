/*
 * Code-behind for the home page, which lists running applications with their icons and lets the
 * user sort, refresh, open one in a detail page, and switch dark mode and always-on-top. The
 * constructor tags the sort combo box entries with ApplicationListSort values, and OnLoaded
 * applies the stored settings before the first load. Every load, whether started by Loaded, the
 * refresh button or a sort change, goes through LoadApplications. It disposes the previous
 * entries, asks the shared ApplicationList for processes and rebuilds applicationDetails before
 * binding it again. A load counter lets a newer load take over from one still awaiting icons.
 */
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using WinUIEx;

namespace AppStat.Windows.Views;

public sealed partial class Home : Page, IDisposable
{
    #region Fields
    
    private bool disposed;
    /// <summary>
    /// Shared across loads, so the SortBy chosen in SortApplications stays in effect for every
    /// later refresh.
    /// </summary>
    private readonly ApplicationList applicationList;
    private readonly List<ApplicationDetail> applicationDetails;
    /// <summary>
    /// Incremented at the start of each LoadApplications call. After awaiting an icon, a load
    /// compares its own number with this one to learn whether a newer load has begun.
    /// </summary>
    private int loadCount;
    #endregion

    #region Constructor
    
    public Home()
    {
        applicationDetails = new List<ApplicationDetail>();
        
        InitializeComponent();
        
        // Binding expressions in the XAML resolve against the page itself.
        DataContext = this;
        Loaded += OnLoaded;
        
        // Set the Tag for each ComboBoxItem.
        if (SortApplicationsControl.Items.Count >= 4)
        {
            // The mapping relies on the XAML order of the items: indexes 0 to 3 must be name
            // ascending, name descending, process id ascending and process id descending.
            // SortApplications ignores any item whose Tag is not set here.
            if (SortApplicationsControl.Items[0] is ComboBoxItem nameAscendingItem) nameAscendingItem.Tag = ApplicationListSort.NameAscending;
            if (SortApplicationsControl.Items[1] is ComboBoxItem nameDescendingItem) nameDescendingItem.Tag = ApplicationListSort.NameDescending;
            if (SortApplicationsControl.Items[2] is ComboBoxItem processIdAscendingItem) processIdAscendingItem.Tag = ApplicationListSort.ProcessIdAscending;
            if (SortApplicationsControl.Items[3] is ComboBoxItem processIdDescendingItem) processIdDescendingItem.Tag = ApplicationListSort.ProcessIdDescending;
        }

        applicationList = new ApplicationList();
    }
    
    #endregion
    
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The toggle follows the stored user preference, not the system theme.
        DarkModeToggle.IsOn = SettingsService.IsDarkModeEnabled;
        AlwaysOnTopToggle.IsOn = SettingsService.IsAlwaysOnTop;
        
        // The setting is applied only when enabled, so a false value leaves the window's current
        // topmost state untouched.
        if (SettingsService.IsAlwaysOnTop)
        {
            var mainWindow = (Application.Current as App)?.GetMainWindow() as MainWindow;
            if (mainWindow != null)
            {
                WindowExtensions.SetIsAlwaysOnTop(mainWindow, SettingsService.IsAlwaysOnTop);
            }
        }

        // Load the applications.
        await LoadApplications();
    }
    
    private async Task LoadApplications()
    {
        // Captures this load's number. For example, if a refresh starts while the first load
        // awaits an icon, loadCount becomes 2, and the first load, holding 1, stops at its next
        // check.
        var load = ++loadCount;
        // Clear the current list of applications.
        foreach (var applicationDetail in applicationDetails)
        {
            applicationDetail.Dispose();
        }
        applicationDetails.Clear();
        
        if (AppsContainer.ItemsSource is List<ApplicationDetail> existingApplications)
        {
            foreach (var existingApplication in existingApplications)
            {
                existingApplication.Dispose();
            }
        }
        // Unbinding before the list is refilled leaves the control empty while icons load, and the
        // later assignment of the same list instance binds it afresh.
        AppsContainer.ItemsSource = null;

        // Get the list of running applications.
        var applications = applicationList.GetRunningApplications();
        
        // Add the new applications to the list.
        foreach (var application in applications)
        {
            // A process that has exited since it was listed is left out. The handle is disposed at
            // once and is not used otherwise.
            try
            {
                using var process = System.Diagnostics.Process.GetProcessById((int)application.ProcessId);
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no process with that id is running,
                // so the entry is skipped.
                continue;
            }
            
            // Get the application icon.
            var iconSrc = await ApplicationIcons.GetAppIcon(application.ExecutablePath);
            // A later load has started meanwhile and cleared the list; it fills the list alone.
            if (load != loadCount) return;

            // Entries keep the order returned by GetRunningApplications, less any processes that
            // have exited.
            applicationDetails.Add(new ApplicationDetail
            {
                ExecutablePath = application.ExecutablePath,
                ProcessId = application.ProcessId,
                ProcessName = application.ProcessName,
                WindowTitle = application.WindowTitle,
                WindowHandle = application.WindowHandle,
                IconSource = iconSrc
            });
        }

        // Reached only by a load that was not superseded while awaiting icons.
        AppsContainer.ItemsSource = applicationDetails;
    }

    /// <summary>
    /// Handler for a list item's button. The button's DataContext is its ApplicationDetail, which
    /// is passed to the Detail page as the navigation parameter.
    /// </summary>
    private void NavigateToDetail(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        
        // Set the target of the connected animation.
        var applicationDetail = button.DataContext as ApplicationDetail;
        var image = MainWindow.FindChildOfType<Image>(button);
        var textBlock = MainWindow.FindChildOfType<TextBlock>(button);
            
        // The connected animations are prepared only when both an image and a text block are found
        // inside the button, but navigation happens either way.
        if (image != null && textBlock != null)
        {
            ConnectedAnimationService.GetForCurrentView().PrepareToAnimate("IconAnimation", image);
            ConnectedAnimationService.GetForCurrentView().PrepareToAnimate("TextBoxAnimation", textBlock);
        }
                    
        // Navigate to the Detail page, pass the application data.
        Frame.Navigate(typeof(Detail), applicationDetail);
    }
    
    /// <summary>
    /// Opens an external web page with the default handler for the URI. The launch result is
    /// ignored.
    /// </summary>
    private async void NavigateToInterroBot(object sender, RoutedEventArgs e)
    => await global::Windows.System.Launcher.LaunchUriAsync(new Uri(@"https://crawler.example/?utm_source=appstat"));
    
    /// <summary>
    /// Opens a second external web page in the same way.
    /// </summary>
    private async void NavigateToQbit(object sender, RoutedEventArgs e)
        => await global::Windows.System.Launcher.LaunchUriAsync(new Uri(@"https://vendor.example/search/?utm_source=appstat"));

    /// <summary>
    /// The list is hidden while it reloads, shown again 60 ms after the load finishes, and then
    /// scrolled to the top.
    /// </summary>
    private async void RefreshApplications(object sender, RoutedEventArgs e)
    {
        AppsContainer.Visibility = Visibility.Collapsed;
        
        await LoadApplications();
        
        await Task.Delay(60);
        
        AppsContainer.Visibility = Visibility.Visible;
        
        AppListScroll.ScrollToVerticalOffset(0);
    }

    private async void SortApplications(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox comboBox) return;
        if (comboBox.SelectedItem is not ComboBoxItem selectedItem) return;
        
        var tag = selectedItem.Tag;

        // An item without an ApplicationListSort Tag changes nothing, and the list is not
        // reloaded.
        if (tag is not ApplicationListSort sortBy) return;
        
        if (applicationList != null)
        {
            applicationList.SortBy = sortBy;
        }

        // Reloading applies the new SortBy through GetRunningApplications.
        await LoadApplications();
        
        AppListScroll.ScrollToVerticalOffset(0);
    }
    
    /// <summary>
    /// Detaches the Loaded handler so a later Loaded event cannot start a load, then runs the
    /// shared disposal path.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribe from the Loaded event
        Loaded -= OnLoaded;

        Dispose(true);
        GC.SuppressFinalize(this);
    }
    private void Dispose(bool disposing)
    {
        // The disposed flag makes repeated Dispose calls do nothing.
        if (!disposed)
        {
            if (disposing)
            {
                // Dispose of managed resources.
                foreach (var applicationDetail in applicationDetails)
                {
                    applicationDetail.Dispose();
                }
                applicationDetails.Clear();
                
                // The list is disposed only if ApplicationList implements IDisposable.
                if (applicationList is IDisposable disposableApplicationList)
                {
                    disposableApplicationList.Dispose();
                }
            }
            disposed = true;
        }
    }

    private void AlwaysOnTopToggled(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleSwitch toggleSwitch) return;

        // The preference is stored before the window is changed, so it is kept even when no
        // MainWindow is found, and OnLoaded applies it again on the next load.
        SettingsService.IsAlwaysOnTop = toggleSwitch.IsOn;

        // Update the window's "Always On Top" setting.
        if ((Application.Current as App)?.GetMainWindow() is MainWindow mainWindow)
        {
            mainWindow.SetIsAlwaysOnTop(toggleSwitch.IsOn);
        }
    }
    
    private void DarkModeToggled(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleSwitch toggleSwitch) return;

        // As with always-on-top, the preference is saved first. The theme is changed only when the
        // app and its MainWindow are available.
        SettingsService.IsDarkModeEnabled = toggleSwitch.IsOn;

        // Update the application theme.
        if (Application.Current is not App app) return;

        // Get the main window and set the theme.
        if (app.GetMainWindow() is MainWindow mainWindow)
        {
            var requestedTheme = toggleSwitch.IsOn 
                ? ApplicationTheme.Dark 
                : ApplicationTheme.Light;
            
            // The title bar is set again, with the AppLogo resource, before the new theme is
            // rendered and the UI is refreshed.
            mainWindow.SetTitleBar("appstat", (ImageSource)app.Resources["AppLogo"]);
            
            mainWindow.RenderApplicationTheme(requestedTheme);
            
            mainWindow.ForceUIRefresh();
        }
    }
}
