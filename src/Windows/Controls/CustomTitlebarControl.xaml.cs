/*
 * Provides a title bar user control that exposes the CustomTitlebar grid from its XAML and carries
 * a title and an icon as dependency properties. The title defaults to "appstat". The icon falls
 * back to the AppLogo application resource both at construction and whenever it is later set to
 * null.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace AppStat.Windows.Controls;

public sealed partial class CustomTitlebarControl : UserControl
{
    public Grid TitleBarElement => this.CustomTitlebar;

    public CustomTitlebarControl()
    {
        InitializeComponent();
        // The icon property's metadata default is null, so a freshly built control would show no
        // icon without this step.
        if (CustomTitleBarIcon == null)
        {
            CustomTitleBarIcon = (Microsoft.UI.Xaml.Media.Imaging.BitmapImage)Application.Current.Resources["AppLogo"];
        }
    }

    public string CustomTitleBarTitle
    {
        get => (string)GetValue(CustomTitleBarTitleProperty);
        set => SetValue(CustomTitleBarTitleProperty, value);
    }

    public static readonly DependencyProperty CustomTitleBarTitleProperty = DependencyProperty.Register(nameof(CustomTitleBarTitle), typeof(string), typeof(CustomTitlebarControl), new PropertyMetadata("appstat"));

    public Microsoft.UI.Xaml.Media.Imaging.BitmapImage CustomTitleBarIcon
    {
        get => (Microsoft.UI.Xaml.Media.Imaging.BitmapImage)GetValue(CustomTitleBarIconProperty);
        set => SetValue(CustomTitleBarIconProperty, value);
    }

    public static readonly DependencyProperty CustomTitleBarIconProperty = DependencyProperty.Register(nameof(CustomTitleBarIcon), typeof(Microsoft.UI.Xaml.Media.Imaging.BitmapImage), typeof(CustomTitlebarControl), new PropertyMetadata(null, OnCustomTitleBarIconChanged));

    private static void OnCustomTitleBarIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CustomTitlebarControl control)
        {
            // A null assignment is replaced with AppLogo; that reassignment re-enters this
            // callback with a non-null value, so nothing further happens.
            if (e.NewValue == null)
            {
                control.CustomTitleBarIcon = (Microsoft.UI.Xaml.Media.Imaging.BitmapImage)Application.Current.Resources["AppLogo"];
            }
        }
    }
}
