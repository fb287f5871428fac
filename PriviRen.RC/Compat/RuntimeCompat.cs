// Compat: members of newer .NET that .NET Framework 4.8 lacks and Polyfill does not fill, each
// named exactly as the API it stands for and doing what that API does, as far as .NET
// Framework can tell.
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace PriviRen.RC.Compat;

internal static class RuntimeCompat
{
    extension(Environment)
    {
        /// <summary>Milliseconds on the monotonic clock (since system start where the
        /// platform's high-resolution counter counts from there).</summary>
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
    }

    extension(BitOperations)
    {
        /// <summary>The integer base-2 logarithm; 0 for 0.</summary>
        public static int Log2(uint value)
        {
            int r = 0;
            while ((value >>= 1) != 0) r++;
            return r;
        }
    }

    extension(Volatile)
    {
        /// <summary>Volatile read through a read-only reference.</summary>
        public static int Read(in int location) => Volatile.Read(ref Unsafe.AsRef(in location));

        /// <summary>Volatile read through a read-only reference.</summary>
        public static long Read(in long location) => Volatile.Read(ref Unsafe.AsRef(in location));
    }

    extension(ThreadPool)
    {
        /// <summary>Pool threads at work. .NET Framework does not tell how many pool threads
        /// exist, only how many of its allowed threads are busy; that is the count given.</summary>
        public static int ThreadCount
        {
            get
            {
                ThreadPool.GetMaxThreads(out int maxWorker, out int maxIo);
                ThreadPool.GetAvailableThreads(out int freeWorker, out int freeIo);
                return (maxWorker - freeWorker) + (maxIo - freeIo);
            }
        }

        /// <summary>Work items waiting for a thread; -1 where the runtime does not keep the count
        /// (.NET Framework).</summary>
        public static long PendingWorkItemCount => -1;

        /// <summary>Work items run since start; -1 where the runtime does not keep the count
        /// (.NET Framework).</summary>
        public static long CompletedWorkItemCount => -1;
    }

    extension(GC)
    {
        /// <summary>Total time the runtime paused threads for collections. .NET Framework keeps
        /// no such total, so no pause time can be attributed and it stays zero.</summary>
        public static TimeSpan GetTotalPauseDuration() => TimeSpan.Zero;
    }
}
