// Stand-in for ScottPlot.WinUI, which NuGet does not serve here: the control AppStat uses, with only
// the members it calls. The served ScottPlot package draws the plot; this control shows the picture.
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace ScottPlot.WinUI;

public class WinUIPlot : UserControl
{
    private readonly Microsoft.UI.Xaml.Controls.Image image = new() { Stretch = Stretch.Fill };

    public WinUIPlot()
    {
        Content = image;
    }

    public Plot Plot { get; private set; } = new();

    public InputProcessor UserInputProcessor { get; } = new();

    /// <summary>
    /// Draws the plot at the control's size.
    /// </summary>
    public async void Refresh()
    {
        int width = (int)ActualWidth, height = (int)ActualHeight;
        if (width <= 0 || height <= 0) return;

        var bytes = Plot.GetImageBytes(width, height, ImageFormat.Png);
        var bitmap = new BitmapImage();
        using var stream = new MemoryStream(bytes);
        await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
        image.Source = bitmap;
    }

    public void Reset()
    {
        Plot.Dispose();
        Plot = new Plot();
    }

    public class InputProcessor
    {
        /// <summary>
        /// This control hands no pointer input to the plot, so input is always off already.
        /// </summary>
        public void Disable()
        {
        }
    }
}
