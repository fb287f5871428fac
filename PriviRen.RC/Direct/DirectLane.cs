using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PriviRen.RC.Crypto;
using PriviRen.RC.Mux;
using PriviRen.RC.Wire;

namespace PriviRen.RC.Direct;

/// <summary>
/// The direct data plane: authenticated, end-to-end encrypted TCP lanes between the
/// peers (listener and dialer), their packet framing, and the multiplexed lane set.
/// </summary>
internal static class DirectLane
{
#region endpoint + transport

        // ---------------- candidate endpoint ----------------
        public readonly record struct Candidate(string Ip, bool IsPublic, int Port = 0);

        public const string LaneData = "data", LaneAudio = "audio", LaneFile = "file";
        /// <summary>Lane tag of the single connection that carries data, audio and file as substreams.</summary>
        public const string LaneMuxTag = "mux";
        private const int PreambleDeadlineMs = 5_000;
        private const int HandshakeRetryMs = 400;

        /// <summary>Set once the keepalive outcome has been logged, so it is reported only once per process.</summary>
        private static int s_keepAliveReported;

#endregion

#region session + tag handshake

        /// <summary>An established direct lane.</summary>
        public sealed class Session
        {
            public required PeerAuth.EncryptedStream Stream { get; init; }
            public required TcpClient Tcp { get; init; }
            public required string Lane { get; init; }      // "data" | "audio" | "file" | "mux"
            public required string PeerAddr { get; init; }
            public required bool IsPublic { get; init; }
            public Candidate Won { get; init; }

            /// <summary>The multiplexed connection, set when the lanes ride one carrier
            /// (see <see cref="RunMuxLanesAsync"/>); null for a plain socket per lane.</summary>
            public MuxConnection? Mux { get; set; }
        }

#endregion

        // ---------------- LISTENER side ----------------

        /// <summary>Lanes listen on 16 consecutive ports starting at 14447, so several
        /// sessions on one host can each hold their own port.</summary>
        public const int DefaultPort = 14447, PortRangeCount = 16;

        /// <summary>Bind the lane listener on the first free port of the ladder; null when
        /// every port is taken (the session stays on the broker).
        /// <paramref name="basePort"/> is a test seam; production passes none.</summary>
        public static TcpListener? ReserveListener(Action<string> log, int basePort = DefaultPort)
        {
            if (basePort < DefaultPort || basePort > 65520) basePort = DefaultPort;
            for (var port = basePort; port < basePort + PortRangeCount; port++)
            {
                TcpListener? l = null;
                try
                {
                    // ExclusiveAddressUse, NOT SO_REUSEADDR: another process must not be able
                    // to bind the same port and take the dials meant for this session.
                    l = new TcpListener(IPAddress.Any, port) { ExclusiveAddressUse = true };
                    l.Start();
                    return l;
                }
                catch (SocketException)
                {
                    // WSAEADDRINUSE/WSAEACCES — held by another DDRemote window: next port.
                    try { l?.Stop(); } catch { }
                }
                catch (Exception ex)
                {
                    try { l?.Stop(); } catch { }
                    log($"[DIRECT] reserve on :{port} failed ({ex.Message}) — trying next.");
                }
            }
            log($"[DIRECT] no free lane port in {basePort}..{basePort + PortRangeCount - 1} "
                + $"(all {PortRangeCount} in use by other DDRemote windows) — this session stays on the broker.");
            return null;
        }

        /// <summary>Accept inbound dials for the session's lifetime. Every connection
        /// is itself authenticated (nonce + mutual pinned-key proof).</summary>
        public static async Task ListenLanesAsync(TcpListener listener, string nonce, PeerAuth.Identity me,
            string caRoot, byte[] expectedPeerSpki, Action<string, Session> onLaneUp,
            Action<string> log, CancellationToken ct)
        {
            using var reg = ct.Register(() => { try { listener.Stop(); } catch { } });
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    TcpClient sock;
                    try { sock = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                    catch (ObjectDisposedException) { break; }
                    // Handshake OFF the accept loop: one silent socket must never stall the next accept.
                    _ = AdoptInboundAsync(sock, nonce, me, caRoot, expectedPeerSpki, onLaneUp, log, ct);
                }
            }
            finally
            {
                try { listener.Stop(); } catch { }
            }
        }

        /// <summary>Acceptance: DDMMS-DIRECT/1 preamble (lane from LANE:) → nonce check →
        /// mutual auth → pin against the expected peer.</summary>
        public static async Task AdoptInboundAsync(TcpClient sock, string nonce, PeerAuth.Identity me,
            string caRoot, byte[] expectedPeerSpki, Action<string, Session> onLaneUp, Action<string> log, CancellationToken ct)
        {
            try
            {
                sock.NoDelay = true;
                SetKeepAlive(sock, log);
                var raw = sock.GetStream();
                string laneTag;
                using (var preCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    preCts.CancelAfter(PreambleDeadlineMs);
                    var frame = await BrokerWire.ReadMessageAsync(raw, preCts.Token).ConfigureAwait(false);
                    if (frame == null || frame.Header != "DDMMS-DIRECT/1" || !NonceEquals(frame.Get("NONCE"), nonce))
                    {
                        log("[DIRECT] rejected inbound dial (bad/absent nonce) — dropping, still listening.");
                        try { sock.Close(); } catch { }
                        return;
                    }
                    laneTag = frame.Get("LANE") ?? LaneData;
                }
                // Authenticate under its OWN clock: the preamble deadline must not starve this.
                using var authCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                authCts.CancelAfter(PreambleDeadlineMs);
                var auth = await PeerAuth.HandshakeAsync(raw, isInitiator: true, me, caRoot, log, authCts.Token)
                                         .ConfigureAwait(false);
                if (!SpkiEquals(auth.PeerPubSpki, expectedPeerSpki))
                {
                    log("[DIRECT] inbound peer authenticated but is NOT the bridge peer — refusing (pin mismatch).");
                    try { sock.Close(); } catch { }
                    return;
                }
                var addr = sock.Client.RemoteEndPoint?.ToString() ?? "?";
                var isPub = !IsPrivateOrLoopback(addr);
                log(laneTag == LaneMuxTag
                    ? $"[DIRECT] ONE connection for data+audio+file UP (listener) — peer {addr} ({(isPub ? "INTERNET" : "LAN")}), E2E AES-256-GCM, peer-pinned ✓."
                    : $"[DIRECT] '{laneTag}' lane UP (listener) — peer {addr} ({(isPub ? "INTERNET" : "LAN")}), E2E AES-256-GCM, peer-pinned ✓.");
                onLaneUp(laneTag, new Session { Stream = auth.Stream, Tcp = sock, Lane = laneTag,
                                                PeerAddr = addr, IsPublic = isPub });
            }
            catch (Exception ex)
            {
                log($"[DIRECT] inbound dial failed validation ({ex.Message}) — dropping, still listening.");
                try { sock.Close(); } catch { }
            }
        }

#region dialer — ranked ladder + retry-on-late-listener

        /// <summary>Per-candidate connect timeout and the number of handshake retries on a
        /// candidate whose TCP connect succeeded but whose greeting/auth failed.</summary>
        private const int DialTimeoutMs = 1500, HandshakeRetries = 5;

        /// <summary>Walk the ranked candidates: connect → preamble (nonce + lane tag) →
        /// mutual auth → pin. Returns the first lane that comes up, or null.</summary>
        public static async Task<Session?> DialLaneAsync(string laneTag, IReadOnlyList<Candidate> candidates,
            int port, string nonce, PeerAuth.Identity me, string caRoot, byte[] expectedPeerSpki, Action<string> log,
            CancellationToken ct, Func<IPEndPoint, CancellationToken, Task<TcpClient>>? connector = null)
        {
            foreach (var cand in OrderCandidates(candidates))
            {
                if (ct.IsCancellationRequested) break;
                if (!IPAddress.TryParse(cand.Ip, out var ip)) continue;
                var candPort = cand.Port > 0 ? cand.Port : port;
                for (var attempt = 0; attempt <= HandshakeRetries; attempt++)
                {
                    if (ct.IsCancellationRequested) return null;
                    TcpClient? tcp = null;
                    var handshakeStarted = false;
                    var retryable = false;
                    try
                    {
                        if (connector != null)
                        {
                            // Test/alternate-transport seam.
                            tcp = await connector(new IPEndPoint(ip, candPort), ct).ConfigureAwait(false)
                                  ?? throw new SocketException(10060);
                            tcp.NoDelay = true;
                        }
                        else
                        {
                            tcp = new TcpClient { NoDelay = true };
                            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                            cts.CancelAfter(DialTimeoutMs);
                            await tcp.ConnectAsync(ip, candPort, cts.Token).ConfigureAwait(false);
                        }
                        handshakeStarted = true;
                        SetKeepAlive(tcp, log);
                        var raw = tcp.GetStream();

                        await WriteFrameAsync(raw, "DDMMS-DIRECT/1",
                            new() { ["NONCE"] = nonce, ["LANE"] = laneTag }, ct).ConfigureAwait(false);
                        using var authCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        authCts.CancelAfter(PreambleDeadlineMs);
                        var auth = await PeerAuth.HandshakeAsync(raw, isInitiator: false, me, caRoot, log, authCts.Token)
                                                 .ConfigureAwait(false);

                        if (!SpkiEquals(auth.PeerPubSpki, expectedPeerSpki)) // pin
                        {
                            log($"[DIRECT] dialed {cand.Ip}:{candPort} but peer is not the bridge peer — refusing (pin mismatch).");
                            try { tcp.Close(); } catch { }
                            break; // next candidate
                        }
                        var addr = $"{cand.Ip}:{candPort}";
                        log($"[DIRECT] '{laneTag}' lane UP (dialer) — {addr} ({(cand.IsPublic ? "internet" : "LAN")})"
                            + (attempt > 0 ? $" after {attempt} retr{(attempt == 1 ? "y" : "ies")}" : "")
                            + ", E2E AES-256-GCM, peer-pinned ✓.");
                        return new Session { Stream = auth.Stream, Tcp = tcp, Lane = laneTag, PeerAddr = addr,
                                             IsPublic = cand.IsPublic, Won = cand };
                    }
                    catch (Exception ex)
                    {
                        try { tcp?.Close(); } catch { }
                        // The session ended while this dial was in flight: say so, rather than
                        // reporting the address as unreachable.
                        if (ct.IsCancellationRequested)
                        {
                            log($"[DIRECT] '{laneTag}' probe ABANDONED at {cand.Ip}:{candPort} — the session ended "
                                + $"before the candidate walk finished. This says NOTHING about whether that address or port is reachable; candidates after this one were never tried.");
                            return null;
                        }
                        if (!handshakeStarted)
                        {
                            // Socket-level dial failure: next candidate, no retry.
                            log($"[DIRECT] '{laneTag}' candidate {cand.Ip}:{candPort} unreachable ({ex.Message}) — next.");
                            break;
                        }
                        // Transport is up; only greeting/auth failed — retry the same candidate.
                        if (attempt < HandshakeRetries)
                        {
                            log($"[DIRECT] '{laneTag}' {cand.Ip}:{candPort} reachable but not ready ({ex.Message}) — retry {attempt + 1}/{HandshakeRetries}.");
                            retryable = true;
                        }
                        else log($"[DIRECT] '{laneTag}' {cand.Ip}:{candPort} still not ready after {HandshakeRetries} retries ({ex.Message}) — next.");
                    }
                    if (retryable) { try { await Task.Delay(HandshakeRetryMs, ct).ConfigureAwait(false); } catch (OperationCanceledException) { return null; } continue; }
                    break; // retries exhausted: next candidate
                }
            }
            return null;
        }

#endregion

#region data + audio + file packet loops

        /// <summary>Frame loop for one lane: u8 type : u32 LE length : payload, through the
        /// encrypted stream. Returns when the lane ends.</summary>
        public static Task ReadFramesAsync(Session lane, DirectChannel chan,
            Action<byte, byte[]> onPacket, Action<string> log, CancellationToken ct) =>
            ReadPacketsAsync(lane.Stream, () => { try { lane.Tcp.Close(); } catch { } },
                () => $"stream {lane.Stream.RecvPosition}, {lane.Stream.SendPosition}", chan, onPacket, log, ct);

        /// <summary>Frame loop over any readable carrier — a lane's own stream or a
        /// multiplexed substream. Each packet is accounted on <c>chan</c> before
        /// <c>onPacket</c>; an out-of-range length drops the lane. Returns when the lane ends.</summary>
        public static async Task ReadPacketsAsync(Stream stream, Action closeCarrier,
            Func<string> positions, DirectChannel chan, Action<byte, byte[]> onPacket, Action<string> log, CancellationToken ct)
        {
            using var reg = ct.Register(closeCarrier);
            var hdr = new byte[5];
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    if (!await ReadExactlyAsync(stream, hdr, 5, ct).ConfigureAwait(false)) break;
                    var type = hdr[0];
                    var len = BinaryPrimitives.ReadInt32LittleEndian(hdr.AsSpan(1, 4));
                    if (len <= 0 || len > 64 * 1024 * 1024) { log($"[DIRECT:{chan.Tag}] bad frame len {len} (type {type}) — dropping lane."); break; }
                    var payload = new byte[len];
                    if (!await ReadExactlyAsync(stream, payload, len, ct).ConfigureAwait(false)) break;
                    Interlocked.Add(ref chan.BytesRecv, 5 + len);
                    chan.LastRxTicks = MonoClock.Ticks;
                    try { onPacket(type, payload); } catch (Exception ex) { log($"[DIRECT:{chan.Tag}] dispatch error (type {type}): {ex.Message}"); }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { log($"[DIRECT:{chan.Tag}] lane reader ended: {ex.Message} [lane {chan.BytesRecv:N0} B in / {chan.BytesSent:N0} B out; {positions()}]"); }
            finally { chan.SetDownIf(stream); try { closeCarrier(); } catch { } }
        }

#endregion

#region drain + multiplexed lanes

        /// <summary>Drain-only reader for a send-only lane: closes the lane when the peer
        /// closes or aborts. Returns when the lane ends.</summary>
        public static Task DrainAsync(Session lane, DirectChannel chan, Action<string> log, CancellationToken ct) =>
            DrainStreamAsync(lane.Stream, () => { try { lane.Tcp.Close(); } catch { } },
                () => $"stream {lane.Stream.SendPosition}", chan, log, ct);

        /// <summary>Drain-only reader over any carrier (lane stream or mux substream);
        /// <c>closeCarrier</c> on end.</summary>
        public static async Task DrainStreamAsync(Stream stream, Action closeCarrier,
            Func<string> positions, DirectChannel chan, Action<string> log, CancellationToken ct)
        {
            using var reg = ct.Register(closeCarrier);
            var buf = new byte[16 * 1024];
            try { while (!ct.IsCancellationRequested && await stream.ReadAsync(buf, ct).ConfigureAwait(false) > 0) { } }
            catch (OperationCanceledException) { }
            catch (Exception ex) { log($"[DIRECT:{chan.Tag}] lane read ended: {ex.Message} [lane {chan.BytesSent:N0} B out; {positions()}]"); }
            finally { chan.SetDownIf(stream); try { closeCarrier(); } catch { } }
        }

        /// <summary>Run data, audio and file as substreams of one multiplexed connection.
        /// A lane with a sink reads packets; one without is drained. Returns when the
        /// connection ends; the lanes go down together.</summary>
        public static async Task RunMuxLanesAsync(Session s, Func<string, Action<byte, byte[]>?> sinkFor,
            Action<string> log, CancellationToken ct)
        {
            var mux = new MuxConnection(s.Stream, LaneMux.Specs, () => { try { s.Tcp.Close(); } catch { } });
            s.Mux = mux;
            mux.Start();
            using var reg = ct.Register(() => { try { mux.Dispose(); } catch { } });
            var readers = new List<Task>();
            foreach (var tag in new[] { LaneData, LaneAudio, LaneFile })
            {
                var chan = DirectChannels.ByTag(tag);
                var st = mux.Stream(LaneMux.IdFor(tag));
                chan.SetUp(st, s.IsPublic ? "INTERNET" : "LAN", s.PeerAddr, true);
                Func<string> positions = () => st.PositionText;
                var sink = sinkFor(tag);
                readers.Add(sink != null
                    ? ReadPacketsAsync(st, mux.Dispose, positions, chan, sink, log, ct)
                    : DrainStreamAsync(st, mux.Dispose, positions, chan, log, ct));
            }
            await Task.WhenAll(readers).ConfigureAwait(false);
            await mux.Completion.ConfigureAwait(false);
            if (mux.Fault != null)
                log("[DIRECT] mux connection ended: " + mux.Fault.Message + " — data, audio and file lanes are down together.");
            try { s.Tcp.Close(); } catch { }
        }

#endregion

#region helpers (keepalive, framing, reachability)

        private static void SetKeepAlive(TcpClient tcp, Action<string>? log = null)
        {
            try
            {
                var route = TcpKeepAlive.Arm(tcp.Client, 15, 5, 9);
                if (log != null && Interlocked.Exchange(ref s_keepAliveReported, 1) == 0)
                    log($"[DIRECT] TCP keepalive armed on lane sockets ({TcpKeepAlive.Describe(route, 15, 5, 9)}).");
            }
            catch (Exception ex)
            {
                if (log != null && Interlocked.Exchange(ref s_keepAliveReported, 1) == 0)
                    log($"[DIRECT] ⚠ TCP keepalive could not be tuned ({ex.GetType().Name}: {ex.Message}) — "
                        + "idle lanes rely on the OS default and may linger half-open.");
            }
        }

        private static async Task<bool> ReadExactlyAsync(Stream s, byte[] buf, int count, CancellationToken ct)
        {
            var off = 0;
            while (off < count)
            {
                var n = await s.ReadAsync(buf.AsMemory(off, count - off), ct).ConfigureAwait(false);
                if (n <= 0) return false;
                off += n;
            }
            return true;
        }

        /// <summary>Candidate order: private addresses on one of our own /24 subnets first,
        /// then other private addresses, then public ones.</summary>
        private static IEnumerable<Candidate> OrderCandidates(IReadOnlyList<Candidate> cands)
        {
            var mine = LocalIPv4s();
            return cands.OrderBy(c =>
            {
                if (c.IsPublic) return 2;
                if (IPAddress.TryParse(c.Ip, out var ip) && mine.Any(m => SameSlash24(m, ip))) return 0;
                return 1;
            });
        }

        private static bool SameSlash24(IPAddress a, IPAddress b)
        {
            if (a.AddressFamily != AddressFamily.InterNetwork || b.AddressFamily != AddressFamily.InterNetwork) return false;
            var x = a.GetAddressBytes();
            var y = b.GetAddressBytes();
            return x[0] == y[0] && x[1] == y[1] && x[2] == y[2];
        }

        /// <summary>IPv4 addresses of the interfaces that are up (loopback excluded),
        /// optionally narrowed by <paramref name="filter"/>.</summary>
        public static List<IPAddress> LocalIPv4s(Func<NetworkInterface, bool>? filter = null)
        {
            var result = new List<IPAddress>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (filter != null && !filter(nic)) continue;
                    foreach (var uni in nic.GetIPProperties().UnicastAddresses)
                    {
                        var addr = uni.Address;
                        if (addr.IsIPv4MappedToIPv6) addr = addr.MapToIPv4();
                        if (addr.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(addr)) result.Add(addr);
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>The local IPv4 address the OS would use to reach host:port; "" when unknown.</summary>
        public static string DefaultSourceIp(string host, int port)
        {
            try
            {
                using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                sock.Connect(host, port);
                var ip = (sock.LocalEndPoint as IPEndPoint)?.Address.ToString() ?? "";
                return ip != "0.0.0.0" ? ip : "";
            }
            catch { return ""; }
        }

        private static bool IsPrivateOrLoopback(string ipPort)
        {
            if (!IPAddress.TryParse(ipPort.Contains(':') ? ipPort.Substring(0, ipPort.LastIndexOf(':')) : ipPort, out var ip))
                return true;
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            if (IPAddress.IsLoopback(ip)) return true;
            if (ip.AddressFamily != AddressFamily.InterNetwork) return true;
            var b = ip.GetAddressBytes();
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254);
        }

        private static bool NonceEquals(string? got, string expected) =>
            !string.IsNullOrEmpty(got) && !string.IsNullOrEmpty(expected)
            && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(got), Encoding.ASCII.GetBytes(expected));

        private static bool SpkiEquals(byte[] a, byte[] b) =>
            a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);

        private static async Task WriteFrameAsync(Stream s, string header, Dictionary<string, string> fields, CancellationToken ct)
        {
            var sb = new StringBuilder();
            sb.Append(header).Append('\n');
            foreach (var kv in fields)
                sb.Append(kv.Key).Append(": ").Append(kv.Value).Append('\n');
            sb.Append('\n');
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            await s.WriteAsync(bytes, ct).ConfigureAwait(false);
            await s.FlushAsync(ct).ConfigureAwait(false);
        }

#endregion
}
