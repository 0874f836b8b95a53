using System.Diagnostics;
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
        second = StartXterm("appstat-test-b");
        first = StartXterm("appstat-test-a");
    }

    [Fact]
    public void ListsAWindowWithItsProcessAndTitle()
    {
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
        var ours = applications.Where(a => a.ProcessName.StartsWith("appstat-test-")).Select(a => a.ProcessName);
        Assert.Equal(firstListed, ours.First());
    }

    private List<ApplicationDetail> WaitForBoth(ApplicationList list)
    {
        for (var attempt = 0; ; attempt++)
        {
            var applications = list.GetRunningApplications();
            if (applications.Count(a => a.ProcessId == first.Id || a.ProcessId == second.Id) == 2 || attempt == 100) return applications;
            Thread.Sleep(100);
        }
    }

    // A link to xterm gives the process the link's name.
    private Process StartXterm(string name)
    {
        var path = Path.Combine(folder, name);
        File.CreateSymbolicLink(path, "/usr/bin/xterm");
        return Process.Start(path, ["-T", "title of " + name])!;
    }

    public void Dispose()
    {
        foreach (var process in new[] { first, second })
        {
            process.Kill();
            process.WaitForExit();
        }
        Directory.Delete(folder, true);
    }
}
