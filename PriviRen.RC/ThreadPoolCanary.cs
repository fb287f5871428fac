using System;
using System.Diagnostics;
using System.Threading;

namespace PriviRen.RC;

/// <summary>
/// A live-process watchdog for thread-pool starvation.
///
/// Every 5 s it queues a work item that does nothing on the ordinary thread pool and
/// measures how long it waits to be scheduled. A wait of 1 s or more is logged with the
/// pool's thread count, queue length and completed-item delta; a standing stall is
/// repeated at most every 30 s while it lasts, and recovery is logged too.
/// </summary>
internal static class ThreadPoolCanary
{
    private const int TickMs = 5000;             // a new canary every 5 s
    private const double WarnMs = 1000;          // …warn above 1 s of wait
    private const double RepeatMs = 30_000;      // …repeat a standing stall every 30 s

    static Thread? s_thread;
    static Action<string>? s_log;

    // Stopwatch timestamps, read and written with Volatile; nothing here blocks.
    static long s_queuedTs;     // Stopwatch.GetTimestamp() when an item was queued
    static long s_ranTs;        // Stopwatch.GetTimestamp() when that item actually ran
    static int  s_inFlight;     // nonzero while the current canary has not run yet
    static long s_lastCompleted;
    static double s_worstMs;
    static bool s_starved;
    static long s_lastReportTs;     // Stopwatch.GetTimestamp() of the last stall line

    /// <summary>Milliseconds elapsed since Stopwatch timestamp <paramref name="t"/>.</summary>
    private static double MsSince(long t) => (Stopwatch.GetTimestamp() - t) * 1000.0 / Stopwatch.Frequency;

    /// <summary>Milliseconds between Stopwatch timestamps a and b — Stopwatch ticks only, never DateTime.</summary>
    private static double MsBetween(long a, long b) => (b - a) * 1000.0 / Stopwatch.Frequency;

    public static void Start(Action<string> log)
    {
        if (s_thread != null) return;
        s_log = log;
        s_lastCompleted = ThreadPool.CompletedWorkItemCount;
        // A dedicated thread: the probe must not itself depend on the pool it measures.
        s_thread = new Thread(Loop) { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = "PoolCanary" };
        s_thread.Start();
    }

    private static void Loop()
    {
        while (true)
        {
            try { Tick(); } catch { /* the watchdog must not be able to crash its host */ }
            Thread.Sleep(TickMs);
        }
    }

    private static void Tick()
    {
        // Still waiting on the last canary → the pool has not drained it. THIS is the signal:
        // it fires while the stall is happening, not after.
        if (Volatile.Read(in s_inFlight) == 1)
        {
            Report(MsSince(Volatile.Read(in s_queuedTs)), stillWaiting: true);
            return;
        }

        // Last canary ran — how long did it take?
        long q = Volatile.Read(in s_queuedTs);
        if (q != 0)
        {
            double waited = MsBetween(q, Volatile.Read(in s_ranTs));
            if (waited >= WarnMs) Report(waited, stillWaiting: false);
            else if (s_starved) Recovered(waited);
        }

        // Queue the next one on the ordinary thread pool.
        Volatile.Write(ref s_inFlight, 1);
        Volatile.Write(ref s_queuedTs, Stopwatch.GetTimestamp());
        ThreadPool.QueueUserWorkItem(_ => { Volatile.Write(ref s_ranTs, Stopwatch.GetTimestamp()); Volatile.Write(ref s_inFlight, 0); });
    }

    private static void Report(double waitedMs, bool stillWaiting)
    {
        if (waitedMs > s_worstMs) s_worstMs = waitedMs;

        // A standing stall gets one line per RepeatMs, not one per 5000 ms tick —
        // otherwise a 20-minute stall buries the support log it is meant to surface in.
        bool wasStarved = s_starved; s_starved = true;
        if (wasStarved && MsSince(s_lastReportTs) < RepeatMs) return;
        s_lastReportTs = Stopwatch.GetTimestamp();

        s_log?.Invoke(
            $"[POOL] ⚠ STARVED — a work item that does nothing {(stillWaiting ? "has waited" : "waited")} {waitedMs:F0} ms to be scheduled. " +
            $"Queued work is not being dispatched, so every " +
            $"`await` continuation in this process is stalled by the same amount. " +
            $"{PoolFacts()} " +
            $"Usual cause: something borrowed a pool thread and never gave it back — see " +
            $"Shared/LongRunning.cs. Blocking inside an async method does it too.");
    }

    private static void Recovered(double waitedMs)
    {
        s_starved = false;
        s_lastReportTs = 0;
        s_log?.Invoke($"[POOL] Recovered — work items are being scheduled again ({waitedMs:F0} ms). " +
                      $"Worst wait seen this run: {s_worstMs:F0} ms.");
    }

    /// Thread count, queue length and completed work-item delta, so a stall line says
    /// which state the pool is in.
    private static string PoolFacts()
    {
        long done = ThreadPool.CompletedWorkItemCount;
        long delta = done - s_lastCompleted;
        s_lastCompleted = done;
        return $"Pool: threads={ThreadPool.ThreadCount}, queued={ThreadPool.PendingWorkItemCount}, " +
               $"completed +{delta} since the last check.";
    }
}
