using global::Windows.Storage;

namespace AppStat.Windows;

/// <summary>
/// The user's switches, kept between runs in the app's local settings.
/// </summary>
public static class SettingsService
{
    public static bool IsDarkModeEnabled
    {
        get => Get(nameof(IsDarkModeEnabled));
        set => Set(nameof(IsDarkModeEnabled), value);
    }

    public static bool IsAlwaysOnTop
    {
        get => Get(nameof(IsAlwaysOnTop));
        set => Set(nameof(IsAlwaysOnTop), value);
    }

    private static bool Get(string key) => ApplicationData.Current.LocalSettings.Values[key] is true;

    private static void Set(string key, bool value) => ApplicationData.Current.LocalSettings.Values[key] = value;
}
