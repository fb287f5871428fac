/*
 * Keeps one process-wide picture of a remote link and hands out copies of it that do not change.
 * The reporting methods on Link update static fields under a single lock. A few hot counters and
 * marks use Interlocked or Volatile instead, so callers can write them without taking the lock.
 * Snapshot copies everything into a LinkSnapshot, whose derived properties compute ages, totals
 * and a one-line summary from that copy. Phase changes go through Enter, which appends a LinkEdge
 * to a fixed ring of recent transitions; EndSession clears per-session facts and then enters a
 * phase, and ResetAll returns every field, the ring included, to its starting value.
 */
using System.Text.Json;

namespace PriviRen.RC;

/// <summary>
/// One recorded phase change; a default instance has AtTicks zero, which AgeMs treats as never.
/// </summary>
internal readonly struct LinkEdge
{
    public readonly LinkPhase From, To;
    public readonly string Reason;
    public readonly long AtTicks;

    public LinkEdge(LinkPhase from, LinkPhase to, string reason, long atTicks)
    {
        // A null reason becomes empty, so ToString and Describe never print null.
        From = from; To = to; Reason = reason ?? ""; AtTicks = atTicks;
    }

    /// <summary>
    /// Divides the elapsed MonoClock ticks by TimeSpan.TicksPerMillisecond, so 25,000,000 elapsed
    /// ticks give 2500; zero ticks yields long.MaxValue, so an unset edge reads as infinitely old.
    /// </summary>
    public long AgeMs => AtTicks == 0 ? long.MaxValue : (MonoClock.Ticks - AtTicks) / TimeSpan.TicksPerMillisecond;

    public override string ToString() => $"{From}->{To} ({Reason})";
}

/// <summary>
/// Last reported state of one lane, stored in Link keyed by Tag; every string is normalised to
/// empty, so no field is null.
/// </summary>
internal readonly struct LaneFacts
{
    public readonly string Tag;
    public readonly bool Up;
    public readonly string Transport, PeerAddr;
    public readonly bool Pinned;
    public readonly long BytesSent, BytesRecv, LastTxTicks, LastRxTicks, DownCount;

    public LaneFacts(string tag, bool up, string transport, string peerAddr, bool pinned,
                     long bytesSent, long bytesRecv, long lastTxTicks, long lastRxTicks, long downCount)
    {
        Tag = tag ?? ""; Up = up;
        Transport = transport ?? ""; PeerAddr = peerAddr ?? "";
        Pinned = pinned;
        BytesSent = bytesSent; BytesRecv = bytesRecv;
        LastTxTicks = lastTxTicks; LastRxTicks = lastRxTicks; DownCount = downCount;
    }

    /// <summary>
    /// Placeholder for an unknown tag: down, no transport, not pinned, and all counters zero.
    /// </summary>
    public static LaneFacts None(string tag) => new(tag, false, "", "", false, 0, 0, 0, 0, 0);
}

/// <summary>
/// Holds a TLS half and an end-to-end half; Link rebuilds the whole struct when either half changes
/// and carries the other half over.
/// </summary>
internal readonly struct CryptoFacts
{
    public readonly string TlsProtocol, TlsCipher;
    public readonly bool TlsPinned;
    public readonly string CertSubject;
    public readonly DateTime CertNotAfter;
    public readonly bool E2eActive;
    public readonly string E2eKex, E2eCipher, E2eSig, PeerKeyB64;

    public CryptoFacts(string tlsProtocol, string tlsCipher, bool tlsPinned,
                       string certSubject, DateTime certNotAfter,
                       bool e2eActive, string e2eKex, string e2eCipher, string e2eSig, string peerKeyB64)
    {
        TlsProtocol = tlsProtocol ?? ""; TlsCipher = tlsCipher ?? "";
        TlsPinned = tlsPinned;
        CertSubject = certSubject ?? ""; CertNotAfter = certNotAfter;
        E2eActive = e2eActive;
        E2eKex = e2eKex ?? ""; E2eCipher = e2eCipher ?? "";
        E2eSig = e2eSig ?? ""; PeerKeyB64 = peerKeyB64 ?? "";
    }

    /// <summary>
    /// Empty value with CertNotAfter at default(DateTime); each access builds a new instance.
    /// </summary>
    public static CryptoFacts None => new("", "", false, "", default, false, "", "", "", "");
}

/// <summary>
/// Copy of Link's state taken under its lock; the init-only properties stay fixed after Snapshot
/// builds it, but the age properties read the clock each time they are evaluated.
/// </summary>
internal sealed class LinkSnapshot
{
    public LinkPhase Phase { get; init; }
    public string Reason { get; init; } = "";
    public long SinceTicks { get; init; }
    public string DdrId { get; init; } = "";
    public string Serial { get; init; } = "";
    public string PeerId { get; init; } = "";
    public bool BrokerUp { get; init; }
    public string BrokerHost { get; init; } = "";
    public long BrokerLastOkTicks { get; init; }
    /// <summary>Payload bytes moved through the broker.</summary>
    public long RelayedIn { get; init; }
    public long RelayedOut { get; init; }
    public LaneFacts[] Lanes { get; init; } = Array.Empty<LaneFacts>();
    public CryptoFacts Crypto { get; init; } = CryptoFacts.None;
    public int CapsProtocol { get; init; }
    public string CapsChannels { get; init; } = "";
    /// <summary>Last round trip in milliseconds; -1 while unknown.</summary>
    public long RttMs { get; init; } = -1;
    public long SendRefusals { get; init; }
    public string LastRefusalWhat { get; init; } = "";
    public string LastRefusalReason { get; init; } = "";
    public long LastRefusalTicks { get; init; }
    public LinkEdge[] RecentEdges { get; init; } = Array.Empty<LinkEdge>();

    public long LastRefusalAgoMs => LastRefusalTicks == 0
        ? long.MaxValue
        : (MonoClock.Ticks - LastRefusalTicks) / TimeSpan.TicksPerMillisecond;

    /// <summary>
    /// Returns long.MaxValue when the broker has never been marked alive; Describe prints that case
    /// as never.
    /// </summary>
    public long BrokerSilenceMs => BrokerLastOkTicks == 0
        ? long.MaxValue
        : (MonoClock.Ticks - BrokerLastOkTicks) / TimeSpan.TicksPerMillisecond;

    /// <summary>
    /// Returns 0 rather than MaxValue before any phase has been entered, so a fresh or reset state
    /// reads as just started.
    /// </summary>
    public long InPhaseMs => SinceTicks == 0
        ? 0
        : (MonoClock.Ticks - SinceTicks) / TimeSpan.TicksPerMillisecond;

    public bool AnyLaneUp
    {
        get { foreach (var l in Lanes) if (l.Up) return true; return false; }
    }

    /// <summary>
    /// Direct traffic is the sum over the lanes in this snapshot, so bytes of a lane removed by
    /// DropLane or EndSession are no longer counted.
    /// </summary>
    public long DirectIn { get { long s = 0; foreach (var l in Lanes) s += l.BytesRecv; return s; } }
    public long DirectOut { get { long s = 0; foreach (var l in Lanes) s += l.BytesSent; return s; } }
    /// <summary>
    /// Adds broker-relayed bytes to direct lane bytes; for example, RelayedIn 300 plus two lanes
    /// that received 200 and 500 gives 1000.
    /// </summary>
    public long TotalIn => RelayedIn + DirectIn;
    public long TotalOut => RelayedOut + DirectOut;

    /// <summary>
    /// Linear search using ordinal string equality; a missing tag yields LaneFacts.None rather than
    /// an exception.
    /// </summary>
    public LaneFacts Lane(string tag)
    {
        foreach (var l in Lanes) if (l.Tag == tag) return l;
        return LaneFacts.None(tag);
    }

    /// <summary>
    /// Builds one log line with these parts in order: the phase and an optional reason, the time
    /// spent in it, broker state and silence, the up lanes as tag:transport joined by commas (or
    /// none), and relayed and direct in/out byte counts.
    /// </summary>
    public string Describe()
    {
        string up = "none";
        if (AnyLaneUp)
        {
            var parts = new System.Collections.Generic.List<string>(Lanes.Length);
            foreach (var l in Lanes) if (l.Up) parts.Add(l.Tag + ":" + l.Transport);
            up = string.Join(",", parts);
        }
        string why = string.IsNullOrEmpty(Reason) ? "" : $" ({Reason})";
        string silence = BrokerSilenceMs == long.MaxValue ? "never" : BrokerSilenceMs + "ms";
        return $"{Phase}{why} for {InPhaseMs}ms | broker {(BrokerUp ? "up" : "down")}, silent {silence} | lanes {up} | relayed {RelayedIn}/{RelayedOut} B, direct {DirectIn}/{DirectOut} B";
    }
}

/// <summary>
/// Process-wide record of this machine's link state: the current phase, its recent transitions
/// and the facts of the current session (broker, lanes, crypto, counters).
/// </summary>
/// <remarks>
/// Lock discipline: one leaf lock, held only for dictionary copies and state updates.
/// Phase reads go through Volatile.
/// </remarks>
internal static class Link
{
    /// <summary>
    /// Guards every field below; the fields that are also written with Interlocked or Volatile can
    /// change without it.
    /// </summary>
    private static readonly object s_gate = new();

    private static LinkPhase s_phase = LinkPhase.Unknown;
    private static string s_reason = "";
    /// <summary>
    /// MonoClock reading taken when s_phase was entered; it stays zero until the first transition.
    /// </summary>
    private static long s_sinceTicks;
    // Mirror of s_phase for lock-free readers. Only ever written under s_gate, and always
    // equal to (int)s_phase.
    private static int s_phaseFast = (int)LinkPhase.Unknown;

    private static string s_ddrId = "";
    private static string s_serial = "";
    private static string s_peerId = "";

    private static bool s_brokerUp;
    private static string s_brokerHost = "";
    private static long s_brokerLastOkTicks;
    private static long s_relayedIn, s_relayedOut;

    /// <summary>
    /// Current lanes by tag; the ordinal comparer treats tags that differ only in case as separate
    /// lanes.
    /// </summary>
    private static readonly Dictionary<string, LaneFacts> s_lanes = new(StringComparer.Ordinal);
    private static CryptoFacts s_crypto = CryptoFacts.None;
    private static int s_capsProtocol;
    private static string s_capsChannels = "";
    private static long s_rttMs = -1;
    private static long s_sendRefusals;
    private static string s_lastRefusalWhat = "";
    private static string s_lastRefusalReason = "";
    private static long s_lastRefusalTicks;

    /// <summary>
    /// Size of the transition ring; once it is full, the oldest edge is overwritten.
    /// </summary>
    internal const int EdgeHistory = 16;
    private static readonly LinkEdge[] s_edges = new LinkEdge[EdgeHistory];
    /// <summary>
    /// s_edgeNext is the slot the next edge goes into; s_edgeCount stops growing at EdgeHistory.
    /// </summary>
    private static int s_edgeNext;
    private static int s_edgeCount;

    /// <summary>
    /// Holding the lock makes phase, lanes, crypto and edges agree with each other; the counters
    /// and marks written outside the lock are read atomically but may be newer than the rest.
    /// </summary>
    internal static LinkSnapshot Snapshot()
    {
        lock (s_gate)
        {
            // Copying the values into a fresh array keeps later ReportLane or DropLane calls from
            // changing a snapshot that has already been handed out.
            var lanes = new LaneFacts[s_lanes.Count];
            s_lanes.Values.CopyTo(lanes, 0);
            return new LinkSnapshot
            {
                Phase = s_phase,
                Reason = s_reason,
                SinceTicks = s_sinceTicks,
                DdrId = s_ddrId,
                Serial = s_serial,
                PeerId = s_peerId,
                BrokerUp = s_brokerUp,
                BrokerHost = s_brokerHost,
                BrokerLastOkTicks = Volatile.Read(ref s_brokerLastOkTicks),
                RelayedIn = Interlocked.Read(ref s_relayedIn),
                RelayedOut = Interlocked.Read(ref s_relayedOut),
                Lanes = lanes,
                Crypto = s_crypto,
                CapsProtocol = s_capsProtocol,
                CapsChannels = s_capsChannels,
                RttMs = s_rttMs,
                SendRefusals = Interlocked.Read(ref s_sendRefusals),
                LastRefusalWhat = Volatile.Read(ref s_lastRefusalWhat),
                LastRefusalReason = Volatile.Read(ref s_lastRefusalReason),
                LastRefusalTicks = Volatile.Read(ref s_lastRefusalTicks),
                RecentEdges = EdgesNewestFirstLocked(),
            };
        }
    }

    /// <summary>
    /// Reads the mirror without the lock, for callers that need only the phase; use Snapshot when
    /// the phase must agree with other facts.
    /// </summary>
    internal static LinkPhase Phase => (LinkPhase)Volatile.Read(ref s_phaseFast);

    internal static string Describe() => Snapshot().Describe();

    // ------------------------------------------------------------------ phase

    internal static void Enter(LinkPhase phase, string reason)
    {
        reason ??= "";
        lock (s_gate)
        {
            // Entering the current phase again records no edge and leaves s_sinceTicks, and so
            // InPhaseMs, unchanged.
            if (s_phase == phase)
            {
                s_reason = reason; // re-entry keeps the original clock
                return;
            }
            // The edge carries the old phase, so the first transition after start or ResetAll has
            // From equal to Unknown.
            var edge = new LinkEdge(s_phase, phase, reason, MonoClock.Ticks);
            s_edges[s_edgeNext] = edge;
            // With EdgeHistory at 16, slot 15 wraps to 0, and the seventeenth edge overwrites the
            // first.
            s_edgeNext = (s_edgeNext + 1) % EdgeHistory;
            if (s_edgeCount < EdgeHistory) s_edgeCount++;
            s_phase = phase;
            s_reason = reason;
            // Reusing the edge's timestamp keeps InPhaseMs equal to the newest edge's AgeMs.
            s_sinceTicks = edge.AtTicks;
            Volatile.Write(ref s_phaseFast, (int)phase);
        }
    }

    // ------------------------------------------------------------------ facts

    internal static void ReportIdentity(string? ddrId, string? serial)
    {
        // A null argument leaves that value unchanged, so one of the two can be reported without
        // clearing the other; an empty string does overwrite it.
        lock (s_gate)
        {
            if (ddrId != null) s_ddrId = ddrId;
            if (serial != null) s_serial = serial;
        }
    }

    internal static void ReportPeer(string? peerId)
    {
        // Unlike ReportIdentity, a null here clears the peer to empty.
        lock (s_gate) s_peerId = peerId ?? "";
    }

    internal static void ReportBroker(bool up, string? host, long lastOkTicks)
    {
        lock (s_gate)
        {
            // The up flag always follows the caller, and the host is kept when the new one is null
            // or empty. The liveness mark only moves forward: a stored 500 is not replaced by a
            // reported 400.
            s_brokerUp = up;
            if (!string.IsNullOrEmpty(host)) s_brokerHost = host;
            if (lastOkTicks > s_brokerLastOkTicks) Volatile.Write(ref s_brokerLastOkTicks, lastOkTicks);
        }
    }

    /// <summary>Broker liveness mark: one lock-free write, no logging, never blocks behind the lock.</summary>
    internal static void ReportBrokerAlive() => Volatile.Write(ref s_brokerLastOkTicks, MonoClock.Ticks);

    /// <summary>
    /// Zero or negative amounts are ignored, so these counters fall only through EndSession or
    /// ResetAll.
    /// </summary>
    internal static void AddRelayedIn(long n) { if (n > 0) Interlocked.Add(ref s_relayedIn, n); }
    internal static void AddRelayedOut(long n) { if (n > 0) Interlocked.Add(ref s_relayedOut, n); }

    /// <summary>Counts a refused send and remembers what was refused and why.</summary>
    internal static void NoteSendRefused(string what, string reason)
    {
        // Uses no lock: refusals are counted and described with atomic and volatile writes, so a
        // sender never waits on s_gate.
        Interlocked.Increment(ref s_sendRefusals);
        Volatile.Write(ref s_lastRefusalWhat, what ?? "");
        Volatile.Write(ref s_lastRefusalReason, reason ?? "");
        Volatile.Write(ref s_lastRefusalTicks, MonoClock.Ticks);
    }

    internal static void ReportLane(string tag, bool up, string transport, string peerAddr, bool pinned,
                                    long bytesSent, long bytesRecv, long lastTxTicks, long lastRxTicks, long downCount)
    {
        // A null or empty tag is ignored, since the tag is the dictionary key.
        if (string.IsNullOrEmpty(tag)) return;
        var f = new LaneFacts(tag, up, transport, peerAddr, pinned, bytesSent, bytesRecv, lastTxTicks, lastRxTicks, downCount);
        // Replaces the whole entry; the counters passed in overwrite the stored ones rather than
        // being added to them.
        lock (s_gate) s_lanes[tag] = f;
    }

    internal static void DropLane(string tag)
    {
        if (string.IsNullOrEmpty(tag)) return;
        // Removing a tag that is not present does nothing.
        lock (s_gate) s_lanes.Remove(tag);
    }

    internal static void ReportTls(string protocol, string cipher, bool pinned, string certSubject, DateTime certNotAfter)
    {
        lock (s_gate)
        {
            // Replaces only the TLS fields and keeps the current E2E ones; doing this under the
            // lock means a concurrent ReportE2E is not lost.
            var c = s_crypto;
            s_crypto = new CryptoFacts(protocol, cipher, pinned, certSubject, certNotAfter,
                                       c.E2eActive, c.E2eKex, c.E2eCipher, c.E2eSig, c.PeerKeyB64);
        }
    }

    internal static void ReportE2E(bool active, string kex, string cipher, string sig, string peerKeyB64)
    {
        lock (s_gate)
        {
            // Works the other way from ReportTls: the TLS fields are carried over and the E2E
            // fields replaced.
            var c = s_crypto;
            s_crypto = new CryptoFacts(c.TlsProtocol, c.TlsCipher, c.TlsPinned, c.CertSubject, c.CertNotAfter,
                                       active, kex, cipher, sig, peerKeyB64);
        }
    }

    internal static void ReportCaps(int protocol, string channels)
    {
        lock (s_gate) { s_capsProtocol = protocol; s_capsChannels = channels ?? ""; }
    }

    internal static void ReportRtt(long ms)
    {
        lock (s_gate) s_rttMs = ms;
    }

    /// <summary>Teardown facts (lanes, counters, caps) — but NOT the declared identity: a
    /// connect-failed session line must still carry the right serial/DdrId.</summary>
    internal static void EndSession(string reason)
    {
        lock (s_gate)
        {
            // Lanes, peer, caps and RTT go back to their empty values; identity, broker state and
            // the edge ring are left as they are.
            s_lanes.Clear();
            s_peerId = "";
            s_capsProtocol = 0;
            s_capsChannels = "";
            s_rttMs = -1;
            // Channel truth is per-connection: keep only what survives the transport (TLS cert /
            // pin) and drop the tunnel crypto, which belongs to the session that just ended.
            var c = s_crypto;
            s_crypto = new CryptoFacts(c.TlsProtocol, c.TlsCipher, c.TlsPinned, c.CertSubject, c.CertNotAfter,
                                       false, "", "", "", "");
            // The relayed and refusal counters are per session, so they restart from zero.
            Interlocked.Exchange(ref s_relayedIn, 0);
            Interlocked.Exchange(ref s_relayedOut, 0);
            Interlocked.Exchange(ref s_sendRefusals, 0);
            Volatile.Write(ref s_lastRefusalWhat, "");
            Volatile.Write(ref s_lastRefusalReason, "");
            Volatile.Write(ref s_lastRefusalTicks, 0);
        }
        // Runs after the lock block, and Enter takes s_gate again itself. The next phase depends
        // on whether the broker was last reported up; if the link is already in that phase, only
        // the reason changes.
        Enter(s_brokerUp ? LinkPhase.BrokerUp : LinkPhase.Offline, reason ?? "session ended");
    }

    /// <summary>Returns every fact to a known starting point.</summary>
    internal static void ResetAll()
    {
        lock (s_gate)
        {
            // The phase is set straight to Unknown with no edge recorded, and the ring is emptied
            // below, so Snapshot shows no history afterwards.
            s_phase = LinkPhase.Unknown; Volatile.Write(ref s_phaseFast, (int)LinkPhase.Unknown); s_reason = ""; s_sinceTicks = 0;
            s_ddrId = s_serial = s_peerId = s_brokerHost = "";
            s_brokerUp = false; Volatile.Write(ref s_brokerLastOkTicks, 0);
            Interlocked.Exchange(ref s_relayedIn, 0); Interlocked.Exchange(ref s_relayedOut, 0);
            Interlocked.Exchange(ref s_sendRefusals, 0);
            Volatile.Write(ref s_lastRefusalWhat, ""); Volatile.Write(ref s_lastRefusalReason, ""); Volatile.Write(ref s_lastRefusalTicks, 0);
            s_lanes.Clear();
            s_crypto = CryptoFacts.None;
            s_capsProtocol = 0; s_capsChannels = "";
            s_rttMs = -1;
            Array.Clear(s_edges, 0, s_edges.Length);
            s_edgeNext = s_edgeCount = 0;
        }
    }

    /// <summary>
    /// Callers must hold s_gate. Walks backwards from the last slot written: after 17 edges,
    /// s_edgeNext is 1 and s_edgeCount is 16, so slots 0, 15, 14 and so on down to 1 are read,
    /// newest first.
    /// </summary>
    private static LinkEdge[] EdgesNewestFirstLocked()
    {
        var outp = new LinkEdge[s_edgeCount];
        int idx = s_edgeNext - 1;
        for (int i = 0; i < s_edgeCount; i++)
        {
            if (idx < 0) idx += EdgeHistory;
            outp[i] = s_edges[idx];
            idx--;
        }
        return outp;
    }
}
