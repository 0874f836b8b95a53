/*
 * Monitors real child processes. A dd run that keeps writing checks three samples' values and
 * spacing when monitoring is cancelled. A short sleep checks that monitoring returns by itself
 * once the process exits.
 */
using System.Diagnostics;
using Xunit;

namespace AppStat.Tests;

public class ApplicationDetailTests
{
    [Fact]
    public async Task SamplesEverySecondUntilCancelled()
    {
        // dd reads random bytes (processor time) and writes each block straight to disk.
        var file = Path.GetTempFileName();
        using var child = Process.Start("dd", ["if=/dev/urandom", "of=" + file, "bs=4k", "count=250000", "oflag=dsync", "status=none"]);
        using var detail = new ApplicationDetail { ProcessId = (uint)child.Id };
        using var cancellation = new CancellationTokenSource();
        // Cancelling as the third sample is added makes the next one-second delay throw.
        detail.Logs.CollectionChanged += (_, _) => { if (detail.Logs.Count == 3) cancellation.Cancel(); };

        var started = DateTime.Now;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => detail.StartMonitoring(cancellation));
        child.Kill();
        File.Delete(file);

        Assert.Equal(3, detail.Logs.Count);
        // Three samples need three delays of about a second each, so less than 2.5 s would mean
        // samples came too fast.
        Assert.InRange((DateTime.Now - started).TotalSeconds, 2.5, 10);
        foreach (var log in detail.Logs)
        {
            Assert.InRange(log.CpuPercent, 0.01, 100.5);
            Assert.True(log.WorkingSetMB > 0);
            Assert.True(log.DiskWriteMBPerSec > 0);
            Assert.True(log.DiskReadMBPerSec >= 0);
            // dd runs on a single thread.
            Assert.Equal(1, log.ThreadCount);
            Assert.InRange(log.HandleCount, 3, 20);
            Assert.True(log.UserProcessorTime + log.SystemProcessorTime > TimeSpan.Zero);
        }
        Assert.True(detail.Logs[2].Timestamp - detail.Logs[1].Timestamp > TimeSpan.FromSeconds(0.9));
    }

    [Fact]
    public async Task EndsWhenTheProcessExits()
    {
        using var child = Process.Start("sleep", "2");
        using var detail = new ApplicationDetail { ProcessId = (uint)child.Id };

        var monitoring = detail.StartMonitoring(new CancellationTokenSource());

        // WhenAny returns the monitoring task only if it finished before the 10-second limit.
        Assert.Same(monitoring, await Task.WhenAny(monitoring, Task.Delay(TimeSpan.FromSeconds(10))));
        await monitoring;
        // sleep lives about two seconds, long enough for at least the first sample.
        Assert.NotEmpty(detail.Logs);
    }
}
