/*
 * Announces this machine on the LAN with signed UDP broadcasts, listens on the same port for other
 * hosts' announcements and for wake-up requests, and keeps a table of the hosts it hears. Start
 * binds one socket that a timer-driven sender, a receive loop and a prune loop all use. Stop
 * clears the running flag and closes that socket, which ends all three. Each packet is accepted
 * only if it has a known header line, an HMAC-SHA256 over everything before "HMAC:" keyed with the
 * shared secret, and a timestamp within the replay window. Announcements update the peer table,
 * and a wake-up naming this machine raises WakeupReceived with the address and port it carries.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace DorriDor;

/// <summary>
/// Announces this machine on the local network with HMAC-signed UDP broadcasts, keeps a list of
/// the peers it hears from, and raises <see cref="WakeupReceived"/> when a signed wake-up names it.
/// </summary>
internal static class LanDiscovery {
    /// <summary>
    /// Used both as the bind port and as the broadcast destination, so every instance sends and
    /// listens on one port.
    /// </summary>
    public  const int  DiscoveryPort       = 14444;
    private const int  BroadcastIntervalMs = 30000;
    /// <summary>
    /// PruneLoop checks only every 30 s, so a silent peer can stay listed for up to about 330 s.
    /// </summary>
    private const int  PeerTtlSec          = 300;
    private const long ReplayWindowTicks   = 600000000L;   // 60 s

    private static volatile bool s_running;
    private static UdpClient? s_udp;
    private static System.Threading.Timer? s_broadcastTimer;
    private static volatile bool s_busy;

    /// <summary>
    /// Blocks every outgoing announcement, including the one from SetBusy. Receiving is unaffected.
    /// </summary>
    public static volatile bool AnnounceSuppressed;

    public static event Action<string, int>? WakeupReceived;

    private static string s_secret   = "";
    private static string s_hostname = "";
    private static Action<string> s_log = _ => { };
    /// <summary>
    /// Keyed by role in upper case, then "|", then host, e.g. "DDC|PC1". Both background loops use
    /// this table, so every access takes s_peersLock.
    /// </summary>
    private static readonly Dictionary<string, Peer> s_peers = new();
    private static readonly object s_peersLock = new();

    public static void Start(string secret, Action<string>? log = null) {
        // A second call while running does nothing and keeps the earlier secret and log.
        if (s_running) return;

        s_secret   = secret ?? "";
        s_hostname = Environment.MachineName;
        s_log      = log ?? (_ => { });

        try {
            s_udp = new UdpClient(AddressFamily.InterNetwork);
            s_udp.EnableBroadcast = true;
            s_udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            s_udp.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
            // Set before the timer and loops start, because SendBroadcast and both loops exit at
            // once while it is false.
            s_running = true;

            // A due time of 0 sends the first announcement immediately, then one every 30 s.
            s_broadcastTimer = new System.Threading.Timer(_ => SendBroadcast(), null, 0, BroadcastIntervalMs);
            Task.Run(ReceiveLoop);
            Task.Run(PruneLoop);

            s_log($"[DISCO] Started on UDP {DiscoveryPort} as DDC '{s_hostname}'.");
        } catch (Exception ex) {
            s_log("[DISCO] Start failed: " + ex.Message);
            Stop();
        }
    }

    public static void Stop() {
        // When the socket closes, ReceiveLoop either gets ObjectDisposedException and breaks, or
        // sees s_running false after logging another error. PruneLoop exits after its current
        // delay. The peer table is kept.
        s_running = false;
        try { s_broadcastTimer?.Dispose(); } catch { /* ignore */ }
        try { s_udp?.Close(); } catch { /* ignore */ }
        s_broadcastTimer = null;
        s_udp            = null;
    }

    public static void SetBusy(bool busy) {
        // Only a real change triggers an immediate announcement, so peers see the new state
        // without waiting for the timer.
        if (s_busy == busy) return;
        s_busy = busy;
        SendBroadcast();
    }

    public static List<Peer> GetPeers() {
        lock (s_peersLock) {
            // The list is a copy, but the Peer objects are shared and ReceiveLoop may keep
            // changing them after this returns.
            return new List<Peer>(s_peers.Values);
        }
    }

    private static void SendBroadcast() {
        if (!s_running || s_udp == null) return;
        if (AnnounceSuppressed) return;

        try {
            var sb = new StringBuilder();
            sb.Append("DDMS-DISCO/1\n");
            sb.Append("ROLE: DDC\n");
            sb.Append($"HOST: {s_hostname}\n");
            sb.Append($"BUSY: {(s_busy ? "1" : "0")}\n");
            // UTC ticks (100 ns units), compared against the receiver's clock.
            sb.Append($"TS: {DateTime.UtcNow.Ticks}\n");

            string body  = sb.ToString();
            // The receiver hashes the raw text before the first "HMAC:", so the signed part is
            // exactly this body with its trailing newline.
            string hmac  = ComputeHmacHex(body);
            byte[] bytes = Encoding.UTF8.GetBytes(body + "HMAC: " + hmac + "\n");
            s_udp.Send(bytes, bytes.Length, new IPEndPoint(DDMMSConfig.LanBroadcastAddress, DiscoveryPort));
        } catch (Exception ex) {
            s_log("[DISCO] Broadcast send failed: " + ex.Message);
        }
    }

    private static async Task ReceiveLoop() {
        while (s_running && s_udp != null) {
            UdpReceiveResult result;
            try {
                result = await s_udp.ReceiveAsync().ConfigureAwait(false);
            } catch (ObjectDisposedException) {
                break;
            } catch (Exception ex) {
                s_log("[DISCO] recv error: " + ex.Message);
                continue;
            }

            try {
                HandleIncoming(result.Buffer, result.RemoteEndPoint);
            } catch (Exception ex) {
                s_log("[DISCO] handle error: " + ex.Message);
            }
        }
    }

    private static void HandleIncoming(byte[] buffer, IPEndPoint from) {
        string text = Encoding.UTF8.GetString(buffer);
        // Line splitting tolerates CR, but the signature is checked over the raw text, so the
        // bytes must arrive exactly as they were signed.
        string[] lines = text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 2) return;

        bool isDisco = lines[0] == "DDMS-DISCO/1";
        bool isWake  = lines[0] == "DDMS-WAKE/1";
        if (!isDisco && !isWake) return;

        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? hmac = null;
        for (int i = 1; i < lines.Length; i++) {
            int colon = lines[i].IndexOf(':');
            // Lines with no colon, or with a colon first, are skipped. A repeated key keeps its
            // last value.
            if (colon <= 0) continue;

            string key   = lines[i].Substring(0, colon).Trim();
            string value = lines[i].Substring(colon + 1).Trim();
            if (string.Equals(key, "HMAC", StringComparison.OrdinalIgnoreCase)) {
                hmac = value;
                // Anything after the HMAC line is ignored.
                break;
            }
            fields[key] = value;
        }
        if (hmac == null) return;

        int signedLength = text.IndexOf("HMAC:", StringComparison.Ordinal);
        if (signedLength < 0) return;
        // ComputeHmacHex returns upper-case hex and the comparison is exact, so a lower-case
        // signature is rejected.
        if (!FixedTimeEquals(ComputeHmacHex(text.Substring(0, signedLength)), hmac)) return;

        if (!fields.TryGetValue("TS", out string? tsText) || !long.TryParse(tsText, out long ts)) return;
        // The check is absolute, so it applies to clocks skewed in either direction. Example: a
        // timestamp 30 s old is 300,000,000 ticks and is accepted; one 61 s old is rejected.
        if (Math.Abs(DateTime.UtcNow.Ticks - ts) > ReplayWindowTicks) return;

        if (isDisco) {
            if (!fields.TryGetValue("ROLE", out string? role)) return;
            if (!fields.TryGetValue("HOST", out string? host)) return;
            // A missing BUSY field, or any value but "1", counts as not busy.
            bool busy = fields.TryGetValue("BUSY", out string? busyText) && busyText == "1";

            // Only the role is upper-cased, so "ddc|PC1" merges with "DDC|PC1", but hosts "pc1"
            // and "PC1" stay separate.
            string peerKey = role.ToUpperInvariant() + "|" + host;
            lock (s_peersLock) {
                if (!s_peers.TryGetValue(peerKey, out var peer)) {
                    peer = new Peer { Role = role, Host = host };
                    s_peers[peerKey] = peer;
                }
                // The IP comes from the packet's source address, not from the payload.
                peer.Ip       = from.Address.ToString();
                peer.Busy     = busy;
                peer.LastSeen = DateTime.UtcNow;
            }
        } else if (isWake) {
            if (!fields.TryGetValue("TARGET", out string? target)) return;
            if (!string.Equals(target, s_hostname, StringComparison.OrdinalIgnoreCase)) return;
            if (!fields.TryGetValue("DDR-ADDR", out string? addr)) return;
            if (!fields.TryGetValue("DDR-PORT", out string? portText) || !int.TryParse(portText, out int port)) return;

            s_log($"[DISCO] WAKE-UP received from {from.Address}: → {addr}:{port}");
            // Raised on the receive thread. The address is passed on exactly as received.
            WakeupReceived?.Invoke(addr, port);
        }
    }

    private static async Task PruneLoop() {
        while (s_running) {
            // The delay comes first, so the first prune runs 30 s after Start.
            await Task.Delay(BroadcastIntervalMs).ConfigureAwait(false);
            DateTime now = DateTime.UtcNow;
            lock (s_peersLock) {
                var stale = new List<string>();
                foreach (var kv in s_peers) {
                    if ((now - kv.Value.LastSeen).TotalSeconds > PeerTtlSec) stale.Add(kv.Key);
                }
                foreach (string key in stale) s_peers.Remove(key);
            }
        }
    }

    private static string ComputeHmacHex(string preHmac) {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(s_secret));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(preHmac)));
    }

    private static bool FixedTimeEquals(string a, string b) {
        // The length check exits early. Otherwise every character is XORed, so the run time
        // doesn't depend on where the first mismatch is.
        if (a.Length != b.Length) return false;
        int diff = 0;
        for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    /// <summary>
    /// Mutable. ReceiveLoop updates peers under the lock, but callers of GetPeers read them without
    /// it.
    /// </summary>
    public sealed class Peer {
        public bool     Busy     { get; set; }
        public DateTime LastSeen { get; set; }
        public string   Role     { get; set; } = "";
        public string   Host     { get; set; } = "";
        public string   Ip       { get; set; } = "";
    }
}
