using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace AppStat.Windows;

/// <summary>
/// Finds a program's icon the way a Linux desktop does: a PNG named after the executable in the
/// icon folders.
/// </summary>
public static class ApplicationIcons
{
    private static readonly string[] IconFolders = [.. Directory.Exists("/usr/share/icons/hicolor")
        ? Directory.GetDirectories("/usr/share/icons/hicolor").OrderByDescending(IconSize).Select(size => Path.Combine(size, "apps"))
        : [], "/usr/share/pixmaps"];

    public static async Task<ImageSource?> GetAppIcon(string executablePath)
    {
        var name = Path.GetFileName(executablePath);
        if (string.IsNullOrEmpty(name)) return null;

        var iconPath = IconFolders.Select(folder => Path.Combine(folder, name + ".png")).FirstOrDefault(File.Exists);
        if (iconPath == null) return null;

        var bitmap = new BitmapImage();
        using var stream = File.OpenRead(iconPath);
        await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
        return bitmap;
    }

    // Folders are named like 48x48 or scalable; the largest bitmap size comes first.
    private static int IconSize(string folder) => int.TryParse(Path.GetFileName(folder).Split('x')[0], out var size) ? size : 0;
}
