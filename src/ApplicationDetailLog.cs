namespace AppStat;

/// <summary>
/// One sample of a monitored process.
/// </summary>
public class ApplicationDetailLog
{
    public DateTime Timestamp { get; init; }

    /// <summary>
    /// Processor time used since the last sample, as a share of all processors over that time.
    /// </summary>
    public double CpuPercent { get; init; }

    public TimeSpan UserProcessorTime { get; init; }
    public TimeSpan SystemProcessorTime { get; init; }
    public double WorkingSetMB { get; init; }
    public double DiskReadMBPerSec { get; init; }
    public double DiskWriteMBPerSec { get; init; }
    public int ThreadCount { get; init; }
    public int HandleCount { get; init; }
}
