/*
 * Code-behind for the one app window. It exposes the content frame for navigation, sets a custom
 * title bar, and switches light or dark theme on the root grid. It can also force a layout pass
 * and search the visual tree.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace AppStat.Windows;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    internal Microsoft.UI.Xaml.Controls.Frame Frame => ContentFrame;

    public void SetTitleBar(string title, ImageSource? icon)
    {
        TitleBar.CustomTitleBarTitle = title;
        // null makes the control fall back to AppLogo.
        TitleBar.CustomTitleBarIcon = icon as BitmapImage;
        Title = title;
        // Base Window overload that makes the control's element the draggable title area.
        SetTitleBar(TitleBar.TitleBarElement);
    }

    public void RenderApplicationTheme(ApplicationTheme theme)
    {
        RootGrid.RequestedTheme = theme == ApplicationTheme.Dark ? ElementTheme.Dark : ElementTheme.Light;
    }

    public void ForceUIRefresh()
    {
        RootGrid.InvalidateMeasure();
        // InvalidateMeasure marks the grid dirty, and UpdateLayout then runs that layout pass at
        // once rather than later.
        RootGrid.UpdateLayout();
    }

    /// <summary>
    /// Depth-first search: each child is tested before its own descendants, and the first match
    /// wins; returns null when nothing matches.
    /// </summary>
    public static T? FindChildOfType<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T found) return found;
            if (FindChildOfType<T>(child) is T descendant) return descendant;
        }
        return null;
    }
}
