/*
 * A button that shows a hand cursor while hovered and reveals an image named by its Tag string. On
 * pointer entry it walks up the visual tree to the enclosing Page, looks that name up there and
 * sets the image's opacity to 1. On exit it sets the opacity back to 0 and restores the arrow
 * cursor. No image changes when Tag is not a string, no Page is found, or the name does not
 * resolve to an Image.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AppStat.Windows.Views;

public sealed class LinkButtonControl : Button
{
    public LinkButtonControl()
    {
        // Uses the standard Button style rather than one keyed to this type.
        DefaultStyleKey = typeof(Button);
        
        // Attach pointer event handlers
        PointerEntered += OnPointerEntered;
        PointerExited += OnPointerExited;
    }

    private void OnPointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Change the cursor to a hand
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
            
        // Find the associated image and make it visible
        if (Tag is string imageName)
        {
            var page = FindAscendant<Page>();
            if (page is not null)
            {
                if (page.FindName(imageName) is Image image)
                {
                    image.Opacity = 1.0;
                }
            }
        }
    }

    private void OnPointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Reset cursor to default using InputSystemCursor
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Arrow);
            
        // Find the associated image and hide it
        if (Tag is string imageName)
        {
            var page = FindAscendant<Page>();
            if (page is not null)
            {
                if (page.FindName(imageName) is Image image)
                {
                    image.Opacity = 0.0;
                }
            }
        }
    }

    /// <summary>
    /// Starts at this control itself and follows VisualTreeHelper parents until a T is met. If none
    /// is found, the loop ends with null.
    /// </summary>
    private T? FindAscendant<T>() where T : DependencyObject
    {
        DependencyObject current = this;
        while (current is not null && current is not T)
        {
            current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current);
        }
        return current as T;
    }
}
