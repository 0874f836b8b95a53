// Stand-in for WinUIEx, which NuGet does not serve here: only the member AppStat calls.
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace WinUIEx;

public static class WindowExtensions
{
    /// <summary>
    /// Keeps the window above others, through its overlapped presenter.
    /// </summary>
    public static void SetIsAlwaysOnTop(this Window window, bool enable)
    {
        if (window.AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsAlwaysOnTop = enable;
        }
    }
}
