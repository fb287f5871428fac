namespace PriviRen.RC.Transfer;

using System;

/// <summary>
/// Finds out whether a stalled background loop was **slowed by garbage collection** or merely stopped.
///
/// A stop-the-world collection freezes every managed thread at once, so the growth of
/// <c>GC.GetTotalPauseDuration()</c> across a long gap between two passes is the managed share of that gap.
/// When it accounts for most of the gap the loop was suspended by a collection; when it does not, the
/// reason lies elsewhere — blocking I/O, a lock, or a machine too busy to run the loop.
/// </summary>
internal sealed class LoopStallWatch
{
    private readonly string _name;
    private readonly long _thresholdMs;
    private readonly long _repeatMs;
    private readonly Func<long> _nowMs;
    private readonly Func<TimeSpan> _gcPause;
    private readonly Action<string> _log;

    private TimeSpan _lastGcPause;
    private int _stallCount;
    private long _worstMs;
    /// <summary>
    /// -1 means not yet armed. The first Tick only records the baseline.
    /// </summary>
    private long _lastTickMs = -1;
    private long _lastReportMs = -1;

    /// <param name="name">Who stalled — names the loop in the log line.</param>
    /// <param name="thresholdMs">A gap below this is ordinary scheduling and ignored.</param>
    /// <param name="log">Where lines go; defaults to nothing.</param>
    /// <param name="repeatMs">
    /// At most one line per this interval while stalls keep being observed. The full count and worst gap are
    /// still kept and reported on the next line written.
    /// </param>
    /// <param name="nowMs">
    /// The clock, in milliseconds. Defaults to <c>Environment.TickCount64</c>; injectable for tests.
    /// </param>
    /// <param name="gcPause">The managed share of a gap, injectable for the same reason.</param>
    public LoopStallWatch(string name, long thresholdMs, Action<string>? log, long repeatMs = 10_000,
                          Func<long>? nowMs = null, Func<TimeSpan>? gcPause = null)
    {
        _name = name ?? "loop";
        // A threshold of zero or less falls back to 1000 ms, so an unarmed check can never flag
        // every pass.
        _thresholdMs = thresholdMs > 0 ? thresholdMs : 1000;
        _repeatMs = repeatMs > 0 ? repeatMs : 10_000;
        _log = log ?? (static _ => { });
        _nowMs = nowMs ?? (static () => Environment.TickCount64);
        _gcPause = gcPause ?? GC.GetTotalPauseDuration;
    }

    /// <summary>Stalls observed so far; distinguishes a watchdog that never fired from one that could not.</summary>
    public int StallCount => _stallCount;

    /// <summary>The longest gap so far, so a job log can record the worst case even between lines.</summary>
    public long WorstStallMs => _worstMs;

    /// <summary>
    /// One loop iteration — call it once per pass, and it decides whether the gap since the previous pass was
    /// a stall and what was responsible. The first call only arms the watch, because there is no gap to
    /// measure yet.
    /// </summary>
    public void Tick()
    {
        var now = _nowMs();
        var gc = _gcPause();
        if (_lastTickMs < 0) { _lastTickMs = now; _lastGcPause = gc; return; }

        var gapMs = now - _lastTickMs;
        // The difference in the cumulative pause. For example, 1.2 s then 1.5 s gives 300 ms of
        // this gap.
        var gcMs = (long)(gc - _lastGcPause).TotalMilliseconds;
        _lastTickMs = now;
        _lastGcPause = gc;

        // The baseline is already updated, so a short gap still resets the measurement for the
        // next pass.
        if (gapMs < _thresholdMs) return;
        _stallCount++;
        if (gapMs > _worstMs) _worstMs = gapMs;

        // Once per `RepeatMs` rather than once per stall. The count and the worst gap keep being recorded
        // above either way.
        if (_lastReportMs >= 0 && now - _lastReportMs < _repeatMs) return;
        _lastReportMs = now;

        // Clamped so that a pause source that goes backwards, such as an injected one, cannot
        // report a negative share.
        if (gcMs < 0) gcMs = 0;
        var reason = Explain(gapMs, gcMs);
        _log($"[STALL] {_name} did not run for {gapMs:N0} ms " +
             $"(GC accounted for {gcMs:N0} ms of it) — {reason}" +
             (_stallCount > 1 ? $" [{_stallCount:N0} stalls so far, worst {_worstMs:N0} ms]" : ""));
    }

    /// <summary>
    /// The decision, as a pure function: GC covering at least half the gap means a collection suspended
    /// the process, at least a tenth means partly, anything less means not GC.
    /// </summary>
    internal static string Explain(long gapMs, long gcMs)
    {
        // Tick never passes a gap below its positive threshold, so this branch serves only direct
        // callers.
        if (gapMs <= 0) return "no gap";
        // Multiplying avoids integer-division rounding. With a gap of 2000: gc 1000 means
        // suspended, gc 200 means partly, and gc 199 means not GC.
        if (gcMs * 2 >= gapMs)
            return "the process was SUSPENDED by garbage collection, not this loop being slow — every managed"
                 + " thread stopped together";
        if (gcMs * 10 >= gapMs)
            return "partly garbage collection; the rest is this loop or the machine being busy";
        return "NOT garbage collection — this loop was blocked, or the machine could not run it";
    }
}
