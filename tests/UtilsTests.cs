/*
 * Checks that every axis scale gives a positive top at or above a range of peaks, and that the CPU
 * top never passes 100.
 */
using Xunit;

namespace AppStat.Tests;

public class UtilsTests
{
    public static TheoryData<Func<double, double>> Scales => new()
    {
        Utils.GetCpuMaxScaled, Utils.GetMemoryMaxScaled, Utils.GetIoMaxScaled, Utils.GetThreadsMaxScaled,
    };

    [Theory]
    [MemberData(nameof(Scales))]
    public void TopIsAtOrAboveThePeakAndAboveZero(Func<double, double> scale)
    {
        Assert.True(scale(0) > 0);
        foreach (var peak in new[] { 0.03, 0.7, 1, 3.2, 57, 99.9 })
        {
            Assert.True(scale(peak) >= peak);
        }
    }

    [Fact]
    public void CpuTopStaysWithinOneHundred()
    {
        Assert.Equal(100, Utils.GetCpuMaxScaled(100));
        // 130 rounds up to 200 on the 100 power, and Math.Min caps it to 100.
        Assert.Equal(100, Utils.GetCpuMaxScaled(130));
    }
}
