/*
 * Records a running process's resource use as a growing list of samples. StartMonitoring opens the
 * process by ProcessId once and keeps it in a field. It records a baseline of processor time and
 * disk bytes, then on each pass works out rates from the difference to the previous pass.
 * ReadIoBytes supplies the disk counters from the kernel's per-process io file. Dispose releases
 * the process handle, and a later StartMonitoring opens it again from ProcessId.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Microsoft.UI.Xaml.Media;

namespace AppStat;

/// <summary>
/// A running application with a window, and the samples taken while it is monitored.
/// </summary>
public class ApplicationDetail : IDisposable
{
    /// <summary>
    /// Binary megabyte: 52,428,800 bytes divide to 50 MB.
    /// </summary>
    private const double BytesPerMB = 1024 * 1024;

    private Process? process;

    public uint ProcessId { get; set; }
    public string ProcessName { get; set; } = "";
    public string ExecutablePath { get; set; } = "";
    public string WindowTitle { get; set; } = "";
    public ulong WindowHandle { get; set; }
    public ImageSource? IconSource { get; set; }
    public ObservableCollection<ApplicationDetailLog> Logs { get; } = [];

    /// <summary>
    /// Samples the process once a second until it exits or the token is cancelled, which raises
    /// OperationCanceledException.
    /// </summary>
    public async Task StartMonitoring(CancellationTokenSource cancellationTokenSource)
    {
        var token = cancellationTokenSource.Token;
        // ProcessId must be set first; GetProcessById throws ArgumentException when no process has
        // that id.
        process ??= Process.GetProcessById((int)ProcessId);

        // The baseline is read before the first delay, so the very first sample already has a full
        // interval to compare against.
        var lastTime = DateTime.Now;
        var lastProcessorTime = process.TotalProcessorTime;
        var (lastRead, lastWrite) = ReadIoBytes();

        while (true)
        {
            // Cancelling the token makes this await throw, which is how the loop ends when the
            // process is still alive.
            await Task.Delay(TimeSpan.FromSeconds(1), token);
            // Without Refresh the Process object keeps returning values it cached earlier, so
            // HasExited, working set, threads and handles would not change.
            process.Refresh();
            if (process.HasExited) return;

            var now = DateTime.Now;
            // The real elapsed time is used rather than one second, so rates stay correct when the
            // delay runs long.
            var seconds = (now - lastTime).TotalSeconds;
            var processorTime = process.TotalProcessorTime;
            var (read, write) = ReadIoBytes();

            // For example, 0.5 s of new processor time over 1 s on 4 processors gives 0.5 / (1 ×
            // 4) × 100 = 12.5%, and 2,097,152 more bytes written over 1 s gives 2 MB/s.
            Logs.Add(new ApplicationDetailLog
            {
                Timestamp = now,
                CpuPercent = (processorTime - lastProcessorTime).TotalSeconds / (seconds * Environment.ProcessorCount) * 100,
                UserProcessorTime = process.UserProcessorTime,
                SystemProcessorTime = process.PrivilegedProcessorTime,
                WorkingSetMB = process.WorkingSet64 / BytesPerMB,
                DiskReadMBPerSec = (read - lastRead) / BytesPerMB / seconds,
                DiskWriteMBPerSec = (write - lastWrite) / BytesPerMB / seconds,
                ThreadCount = process.Threads.Count,
                HandleCount = process.HandleCount,
            });

            (lastTime, lastProcessorTime, lastRead, lastWrite) = (now, processorTime, read, write);
        }
    }

    /// <summary>
    /// The bytes the process has read from and written to storage, from /proc/&lt;pid&gt;/io.
    /// </summary>
    private (long Read, long Write) ReadIoBytes()
    {
        // Each line reads like "read_bytes: 4096"; splitting at the first colon only keeps the
        // value whole, and long.Parse accepts the space before it.
        var fields = File.ReadAllLines($"/proc/{ProcessId}/io")
            .Select(line => line.Split(':', 2))
            .ToDictionary(pair => pair[0], pair => long.Parse(pair[1]));
        // Only these two counters are used; a file without them throws KeyNotFoundException.
        return (fields["read_bytes"], fields["write_bytes"]);
    }

    public void Dispose()
    {
        process?.Dispose();
        // Clearing the field lets StartMonitoring's ??= open a fresh process object if it is
        // called again.
        process = null;
        GC.SuppressFinalize(this);
    }
}
