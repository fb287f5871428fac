using System.Diagnostics;

namespace PriviRen.RC;

/// <summary>
/// The process's monotonic clock, in <see cref="TimeSpan"/> ticks (100 ns), so a reading can be
/// compared with <c>TimeSpan.Ticks</c> and handed to <c>TimeSpan.FromTicks</c>. It never jumps
/// with the wall clock.
/// </summary>
internal static class MonoClock
{
    private static readonly double s_ticksPerStopwatchTick = (double)TimeSpan.TicksPerSecond / Stopwatch.Frequency;

    /// <summary>Now, in TimeSpan ticks since an arbitrary fixed start.</summary>
    public static long Ticks => (long)(Stopwatch.GetTimestamp() * s_ticksPerStopwatchTick);

    /// <summary>Time elapsed since an earlier <see cref="Ticks"/> reading.</summary>
    public static TimeSpan Since(long ticks) => TimeSpan.FromTicks(Ticks - ticks);
}
