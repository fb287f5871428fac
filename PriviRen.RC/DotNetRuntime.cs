using System.Reflection;
using System.Runtime.InteropServices;

namespace PriviRen.RC;

/// <summary>What runtime this process runs on, for the log, and its warm-up before the
/// first window and pipe.</summary>
internal static class DotNetRuntime
{
    /// <summary>One line: the runtime, its version, the process and OS bitness, the CPUs.</summary>
    public static string Summary() =>
        RuntimeInformation.FrameworkDescription.Trim() + ", CLR " + Environment.Version +
        (Type.GetType("Mono.Runtime") != null ? " (Mono)" : "") +
        ", " + (Environment.Is64BitProcess ? "64" : "32") + "-bit process on " +
        RuntimeInformation.OSDescription.Trim() + ", " + Environment.ProcessorCount + " CPUs";

    /// <summary>Which runtime files this process is bound to: what a check that could not
    /// run needs to be told apart from a fault in the build.</summary>
    public static string PinReport()
    {
        Assembly core = typeof(object).Assembly;
        return "runtime pinned to " + core.GetName().Name + " " + core.GetName().Version +
               " from " + Path.GetDirectoryName(core.Location) + "; " + Summary();
    }

    /// <summary>Give the thread pool enough threads to start the pipe and link loops at once,
    /// so the first burst of work does not wait for the pool to grow.</summary>
    public static void WarmUp(Action<string> log)
    {
        long t0 = MonoClock.Ticks;
        ThreadPool.GetMinThreads(out int worker, out int io);
        int want = Math.Max(worker, Math.Min(32, Environment.ProcessorCount * 4));
        ThreadPool.SetMinThreads(want, Math.Max(io, want));
        log("[ENV] Runtime warm-up: thread-pool minimum " + worker + " -> " + want + " worker threads, " +
            (long)MonoClock.Since(t0).TotalMilliseconds + " ms.");
    }
}
