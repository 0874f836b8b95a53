/*
 * Tests the window list and the app's list page against real xterm windows. Each test starts two
 * xterms through links, so their process names differ. It polls the list until both appear. The
 * app itself is started once for all tests, on a background thread. The page's private refresh
 * handler is then driven on its UI thread through reflection. Dispose kills both xterms and
 * removes the links.
 */
using System.Diagnostics;
using System.Reflection;
using AppStat.Windows;
using AppStat.Windows.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Xunit;

namespace AppStat.Tests;

/// <summary>
/// Needs an X display (DISPLAY), libXRes and xterm. Two xterms run under names that sort the other
/// way round from their process ids, so each order is told apart.
/// </summary>
public sealed class ApplicationListTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("appstat-list").FullName;
    private readonly Process second, first;

    public ApplicationListTests()
    {
        // b is started before a, so its id is normally the lower one while its name sorts later.
        second = StartXterm("appstat-test-b");
        first = StartXterm("appstat-test-a");
    }

    [Fact]
    public void ListsAWindowWithItsProcessAndTitle()
    {
        // The name comes from the link, while the expected path is the program the link points to.
        var application = WaitForBoth(new ApplicationList()).Single(a => a.ProcessId == first.Id);

        Assert.Equal("appstat-test-a", application.ProcessName);
        Assert.Equal("title of appstat-test-a", application.WindowTitle);
        Assert.Equal("/usr/bin/xterm", application.ExecutablePath);
        Assert.NotEqual(0UL, application.WindowHandle);
    }

    [Theory]
    [InlineData(ApplicationListSort.NameAscending, "appstat-test-a")]
    [InlineData(ApplicationListSort.NameDescending, "appstat-test-b")]
    [InlineData(ApplicationListSort.ProcessIdAscending, "appstat-test-b")]
    [InlineData(ApplicationListSort.ProcessIdDescending, "appstat-test-a")]
    public void SortsBy(ApplicationListSort sortBy, string firstListed)
    {
        var applications = WaitForBoth(new ApplicationList { SortBy = sortBy });
        // Other programs' windows are ignored; only the two test xterms decide which comes first.
        var ours = applications.Where(a => a.ProcessName.StartsWith("appstat-test-")).Select(a => a.ProcessName);
        Assert.Equal(firstListed, ours.First());
    }

    [Fact]
    public void RefreshClickedTwiceListsEachWindowOnce()
    {
        var home = StartedApp.Value;
        WaitForBoth(new ApplicationList());
        // The handler is private, so it is found by reflection and invoked with null sender and
        // arguments.
        var refresh = typeof(Home).GetMethod("RefreshApplications", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Reads the repeater's source on the UI thread; null when it is not a List of
        // applications.
        List<uint>? Listed() => OnUi(home.DispatcherQueue, () =>
            (((ItemsRepeater)home.FindName("AppsContainer")).ItemsSource as List<ApplicationDetail>)?.Select(a => a.ProcessId).ToList());

        // The second click comes while the first load still awaits an xterm's icon.
        OnUi(home.DispatcherQueue, () =>
        {
            // Both calls run in one UI callback, so the second starts before the first can resume.
            refresh.Invoke(home, [null, null]);
            return refresh.Invoke(home, [null, null]);
        });
        // Polls up to 100 × 100 ms, or 10 s, for the first xterm to be listed.
        for (var attempt = 0; attempt < 100 && Listed()?.Contains((uint)first.Id) != true; attempt++) Thread.Sleep(100);
        // An extra second lets the other load finish too, so a duplicate entry would show up.
        Thread.Sleep(1000);

        var listed = Listed()!;
        Assert.Contains((uint)first.Id, listed);
        // The list equals its distinct values only if no process id appears twice.
        Assert.Equal(listed.Distinct(), listed);
    }

    // The program, started as its Main starts it, once for all tests, showing its list.
    private static readonly Lazy<Home> StartedApp = new(() =>
    {
        // A background thread keeps the blocking Main from holding the test host open.
        new Thread(Program.Main) { IsBackground = true }.Start();
        // Waits up to 300 × 100 ms, or 30 s, for Home to be shown.
        for (var attempt = 0; attempt < 300; attempt++)
        {
            Thread.Sleep(100);
            if ((Application.Current as App)?.GetMainWindow() is { } window &&
                OnUi(window.DispatcherQueue, () => (window.Content as FrameworkElement)?.FindName("ContentFrame") is Frame { Content: Home shown } ? shown : null) is { } home)
                return home;
        }
        throw new TimeoutException("AppStat did not show its list");
    });

    /// <summary>
    /// Runs read on the dispatcher's thread and blocks until it returns, so it must not be called
    /// from that thread.
    /// </summary>
    private static T OnUi<T>(Microsoft.UI.Dispatching.DispatcherQueue dispatcher, Func<T> read)
    {
        var result = new TaskCompletionSource<T>();
        dispatcher.TryEnqueue(() => result.SetResult(read()));
        return result.Task.Result;
    }

    private List<ApplicationDetail> WaitForBoth(ApplicationList list)
    {
        for (var attempt = 0; ; attempt++)
        {
            var applications = list.GetRunningApplications();
            // Stops once both xterms are listed or after 101 tries, and returns the last list
            // either way for the caller to assert on.
            if (applications.Count(a => a.ProcessId == first.Id || a.ProcessId == second.Id) == 2 || attempt == 100) return applications;
            Thread.Sleep(100);
        }
    }

    // A link to xterm gives the process the link's name.
    private Process StartXterm(string name)
    {
        var path = Path.Combine(folder, name);
        File.CreateSymbolicLink(path, "/usr/bin/xterm");
        // -T sets the xterm window's title.
        return Process.Start(path, ["-T", "title of " + name])!;
    }

    public void Dispose()
    {
        foreach (var process in new[] { first, second })
        {
            process.Kill();
            // Waiting for exit lets the xterms stop before their links are deleted.
            process.WaitForExit();
        }
        Directory.Delete(folder, true);
    }
}
