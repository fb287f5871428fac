using System.Collections.Concurrent;

namespace PriviRen.RC;

internal readonly struct HealthProbe
{
    public readonly string Name;
    public readonly long LastOk;
    public readonly string State;
    public readonly long Progress;

    public HealthProbe(string name, long lastOk, string state, long progress)
    {
        Name = name; LastOk = lastOk; State = state; Progress = progress;
    }

    /// <summary>
    /// A LastOk of 0 means the probe never reported, and long.MaxValue carries that to ClassifyAge
    /// as Unknown. Example: 25,000,000 ticks since LastOk, at 10,000 per millisecond, is 2500 ms.
    /// </summary>
    public long AgeMs => LastOk == 0 ? long.MaxValue : (MonoClock.Ticks - LastOk) / TimeSpan.TicksPerMillisecond;
}

/// <summary>
/// Per-probe liveness ages: a (last_ok, age, state) triple per probe, so quietness and being
/// stuck can be told apart.
///
/// Lock discipline: Report/Get/All take no lock of their own — one Volatile access per field —
/// so the registry is callable from any thread.
/// </summary>
internal static class Health
{
    private sealed class Slot
    {
        public readonly string Name;
        public long LastOk;
        public string State;
        public long Progress;
        public Slot(string name) { Name = name; State = "?"; }
    }

    private static readonly ConcurrentDictionary<string, Slot> s_slots = new(StringComparer.Ordinal);

    /// <summary>A probe succeeded, or changed state at its own cadence. Lock-free.</summary>
    public static void Report(string name, string state, long progress = 0)
    {
        // Under a race the factory may run more than once, but only one Slot is stored, so every
        // writer shares it.
        var s = s_slots.GetOrAdd(name, static n => new Slot(n));
        Volatile.Write(ref s.State, state);
        Volatile.Write(ref s.Progress, progress);
        // LastOk is written last and Get reads it first, so the State and Progress seen are at
        // least as new as that LastOk. The three are still not one atomic snapshot.
        Volatile.Write(ref s.LastOk, MonoClock.Ticks);
    }

    /// <summary>
    /// Step one cycle of a forward-only ladder: LastOk advances and Progress rises by one, so a
    /// ladder cycling without progress can be told from one that moves forward.
    /// </summary>
    public static void Advance(string name, string state)
    {
        var s = s_slots.GetOrAdd(name, static n => new Slot(n));
        Volatile.Write(ref s.State, state);
        // Interlocked keeps concurrent Advance calls from losing a step. A Report on the same name
        // sets Progress outright.
        Interlocked.Increment(ref s.Progress);
        Volatile.Write(ref s.LastOk, MonoClock.Ticks);
    }

    /// <summary>
    /// A later Report or Advance recreates the slot, with State starting at "?" and Progress at 0.
    /// </summary>
    public static void Forget(string name) => s_slots.TryRemove(name, out _);

    public static HealthProbe? Get(string name)
    {
        if (!s_slots.TryGetValue(name, out var s)) return null;
        long ok = Volatile.Read(ref s.LastOk);
        var state = Volatile.Read(ref s.State);
        long prog = Volatile.Read(ref s.Progress);
        return new HealthProbe(s.Name, ok, state, prog);
    }

    /// <summary>All probes in ordinal name order.</summary>
    public static IReadOnlyList<HealthProbe> All()
    {
        var outp = new List<HealthProbe>(s_slots.Count);
        foreach (var kv in s_slots)
        {
            var s = kv.Value;
            outp.Add(new HealthProbe(s.Name, Volatile.Read(ref s.LastOk),
                Volatile.Read(ref s.State), Volatile.Read(ref s.Progress)));
        }
        // Dictionary enumeration order is not defined, so sorting gives callers a stable order.
        outp.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        return outp;
    }

    public static Liveness Classify(string name, int staleMs, int downMs)
    {
        var p = Get(name);
        return p == null ? Liveness.Unknown : ClassifyAge(p.Value.AgeMs, staleMs, downMs);
    }

    public static Liveness ClassifyAge(long ageMs, int staleMs, int downMs)
    {
        // This must come before the age checks, or a never-reported probe would classify as Down.
        if (ageMs == long.MaxValue) return Liveness.Unknown;
        // Bounds are inclusive. With staleMs 2000 and downMs 10000, an age of 2000 is Live, 5000
        // is Stale and 10001 is Down.
        if (ageMs <= staleMs) return Liveness.Live;
        if (ageMs <= downMs) return Liveness.Stale;
        return Liveness.Down;
    }
}
