namespace AppStat;

/// <summary>
/// The tops of the detail graphs' right axes.
/// </summary>
public static class Utils
{
    public static double GetCpuMaxScaled(double peak) => Math.Min(100, RoundUp(peak, 1));

    public static double GetMemoryMaxScaled(double peak) => RoundUp(peak, 10);

    public static double GetIoMaxScaled(double peak) => RoundUp(peak, 0.1);

    public static double GetThreadsMaxScaled(double peak) => RoundUp(peak, 10);

    /// <summary>
    /// The smallest of 1, 2 and 5 times a power of ten that is at or above both the peak and the
    /// least top.
    /// </summary>
    private static double RoundUp(double peak, double leastTop)
    {
        var value = Math.Max(peak, leastTop);
        var power = Math.Pow(10, Math.Floor(Math.Log10(value)));
        return new[] { 1, 2, 5, 10 }.Select(step => step * power).First(top => top >= value);
    }
}
