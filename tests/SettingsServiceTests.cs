using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using AppStat.Windows;
using Windows.ApplicationModel;
using Xunit;

namespace AppStat.Tests;

public class SettingsServiceTests
{
    static SettingsServiceTests() => UsePackageOf(typeof(Package), typeof(SettingsService).Assembly);

    // The tests keep their settings in a folder of their own, away from the user's AppStat settings.
    [ModuleInitializer]
    internal static void UseOwnDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "appstat-tests"));

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SwitchesAreKeptAcrossARestart(bool on)
    {
        SettingsService.IsDarkModeEnabled = on;
        SettingsService.IsAlwaysOnTop = !on;

        Assert.Equal(on, ReadAfterRestart(nameof(SettingsService.IsDarkModeEnabled)));
        Assert.Equal(!on, ReadAfterRestart(nameof(SettingsService.IsAlwaysOnTop)));
    }

    /// <summary>
    /// Loads the app and Uno's storage afresh, as a restart does, and reads a setting there.
    /// </summary>
    private static bool ReadAfterRestart(string setting)
    {
        var restart = new Restart();
        var package = restart.LoadFromAssemblyName(typeof(Package).Assembly.GetName()).GetType(typeof(Package).FullName!)!;
        UsePackageOf(package, typeof(SettingsService).Assembly);
        var settings = restart.LoadFromAssemblyName(typeof(SettingsService).Assembly.GetName()).GetType(typeof(SettingsService).FullName!)!;
        return (bool)settings.GetProperty(setting)!.GetValue(null)!;
    }

    // Uno's hosts name the app's package after the entry assembly (AppStat) when they start.
    private static void UsePackageOf(Type package, Assembly assembly) =>
        package.GetMethod("SetEntryAssembly", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [assembly]);

    private sealed class Restart() : AssemblyLoadContext(isCollectible: true)
    {
        protected override Assembly? Load(AssemblyName name) =>
            name.Name is "AppStat" or "Uno.WinRT" ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
    }
}
