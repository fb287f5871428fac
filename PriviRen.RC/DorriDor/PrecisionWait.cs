using System.Runtime.InteropServices;

namespace DorriDor;

/// <summary>
/// Waitable-timer frame pacer for DDC's capture loop, so waits are not quantised to the
/// ~15.6 ms system tick that `Thread.Sleep` is bound to.
/// </summary>
sealed class PrecisionWait : IDisposable
{
    private const uint CreateHighResolution = 0x00000002;
    private const uint TimerAllAccess = 0x1F0003;

    private readonly Microsoft.Win32.SafeHandles.SafeWaitHandle? _handle;
    private readonly TimerWaitHandle? _wait;

    [DllImport("kernel32.dll", EntryPoint = "CreateWaitableTimerExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeWaitHandle CreateWaitableTimerEx(
        IntPtr timerAttributes, string? timerName, uint flags, uint desiredAccess);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetWaitableTimer(
        Microsoft.Win32.SafeHandles.SafeWaitHandle timer, ref long dueTime, int period,
        IntPtr completionRoutine, IntPtr completionArg, bool resume);

    /// <summary>"high-resolution" when the sub-ms timer is available.</summary>
    public string Mode { get; }

    public PrecisionWait(Action<string> log)
    {
        Microsoft.Win32.SafeHandles.SafeWaitHandle h = CreateWaitableTimerEx(
            IntPtr.Zero, null, CreateHighResolution, TimerAllAccess);
        if (h.IsInvalid)
        {
            int err = Marshal.GetLastWin32Error();
            h.Dispose();
            // Fall back to a coarse timer rather than none.
            h = CreateWaitableTimerEx(IntPtr.Zero, null, 0, TimerAllAccess);
            if (h.IsInvalid)
            {
                h.Dispose();
                Mode = "Thread.Sleep";
                log($"[PACE] No waitable timer (err {err}) — falling back to Thread.Sleep; " +
                    $"frame pacing will be quantised to the ~15.6 ms system tick (expect ~24 fps at a 30 fps target).");
                return;
            }
            _handle = h;
            _wait = new TimerWaitHandle(h);
            Mode = "coarse timer";
            log($"[PACE] High-resolution timer unavailable (err {err}) — using a coarse waitable timer; " +
                $"pacing stays quantised to the ~15.6 ms system tick.");
            return;
        }
        _handle = h;
        _wait = new TimerWaitHandle(h);
        Mode = "high-resolution";
        log("[PACE] Frame pacing on a high-resolution waitable timer (sub-ms wake, no spin).");
    }

    /// <summary>Block for <paramref name="ms"/> with resolution-independent-of-the-system-tick timing.</summary>
    public void Wait(int ms)
    {
        if (ms <= 0) return;
        if (_handle == null || _wait == null) { Thread.Sleep(ms); return; }
        long due = -(ms * TimeSpan.TicksPerMillisecond); // negative = relative, 100 ns units
        if (!SetWaitableTimer(_handle, ref due, 0, IntPtr.Zero, IntPtr.Zero, false))
        {
            Thread.Sleep(ms);
            return;
        }
        _wait.WaitOne(ms + 50);
    }

    public void Dispose()
    {
        try { _wait?.Dispose(); } catch { }
        // _handle is owned/disposed by _wait; the SafeWaitHandle above is the same object.
    }

    /// <summary>Wraps the raw timer handle in a WaitHandle.</summary>
    private sealed class TimerWaitHandle : WaitHandle
    {
        internal TimerWaitHandle(Microsoft.Win32.SafeHandles.SafeWaitHandle h) { SafeWaitHandle = h; }
    }
}
