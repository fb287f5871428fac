// The stand-in viewer. The technician's viewer (DDR) is PriviRen's own program and cannot be had,
// so this small console program plays its part of a session for trying DDC out: it sends the signed
// LAN wake-up (DDMS-WAKE/1) to the address in DDC's settings file, accepts DDC's connection, sends
// what the technician would from typed commands, and prints every frame DDC sends back. It speaks
// the handshake written down beside DDC's reader (HeadlessContext.RunSession) and uses the
// library's own wire code (SessionTransport, SessionFrames, SessionCaps, InputWire). Offered MUX
// (`caps mux`), it opens its side of the direct lane DDC offers (SessionLanes) where the platform
// has ECDSA, and prints what arrives on it.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using DorriDor;
using PriviRen.RC;
using PriviRen.RC.Codec;
using PriviRen.RC.Crypto;
using PriviRen.RC.Direct;
using PriviRen.RC.Mux;
using PriviRen.RC.Transport;

namespace Viewer;

internal static class Program
{
    private static readonly object s_writeLock = new();
    private static volatile NetworkStream? s_session;
    private static volatile bool s_keepalive = true;
    private static volatile bool s_offeredMux;
    private static SessionTransport s_tx = null!;

    private const string Help =
        "Commands: caps [mux] | chat <text> | clip <text> | size <w> <h> | key <vk> | input <InputWire command> |\n" +
        "          keyframe | monitor <n> | screen 1|0 | silent (stop/start keepalives) | bye | wake | quit";

    private static int Main(string[] args)
    {
        string target = Environment.MachineName;
        int port = 0;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--target") target = args[i + 1];
            else if (args[i] == "--port") port = int.Parse(args[i + 1]);
        }
        DDMMSConfig.Load(Say);
        if (DDMMSConfig.Current.Serial.Length == 0)
        {
            Say($"No serial in {DDMMSConfig.SettingsFile}: DDC would not trust the wake-up. Set \"Serial\" there.");
            return 1;
        }
        s_tx = new SessionTransport(() => s_session, s_writeLock, Say);
        Files.Use(s_tx, Say);

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        int listenPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(() => AcceptLoop(listener)) { IsBackground = true }.Start();
        new Thread(KeepaliveLoop) { IsBackground = true }.Start();
        SendWake(target, listenPort);
        Say(Help + "\n" + Files.Help);

        for (string? line; (line = Console.ReadLine()) != null;)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, 2);
            string rest = w.Length > 1 ? w[1] : "";
            switch (w[0].ToLowerInvariant())
            {
                case "": break;
                case "caps": s_offeredMux = rest == "mux"; Command(SessionCaps.Format(SessionCaps.ProtocolCurrent, SessionCaps.DdrSupported, mux: rest == "mux")); break;
                case "chat": Command("RC_CHAT|" + B64(rest)); break;
                case "clip": Command("RC_CLIPTEXT|" + B64(rest)); break;
                case "size": Command("RC_VIEWER_SIZE|" + rest.Replace(' ', '|')); break;
                case "key":
                    if (ushort.TryParse(rest, out ushort vk))
                    {
                        Command(InputWire.FormatKey(vk, 0, 0, isDown: true));
                        Command(InputWire.FormatKey(vk, 0, 0, isDown: false));
                    }
                    else Say("key <virtual-key code, 0..255>");
                    break;
                case "input": Command(rest); break;
                case "keyframe": Command("RC_KEYFRAME"); break;
                case "monitor": Command("RC_MONITOR|" + rest); break;
                case "screen": Command("RC_SCREEN_WANTED|" + rest); break;
                case "silent":
                    s_keepalive = !s_keepalive;
                    Say(s_keepalive ? "Keepalives on." : "Keepalives off: DDC drops the session after its watchdog time.");
                    break;
                case "bye":
                    if (s_session is { } s)
                    {
                        s_tx.SendGoodbye("RC_PEER_BYE|viewer-disconnect");
                        Say("-> RC_PEER_BYE|viewer-disconnect");
                        s_session = null;
                        s.Close();
                    }
                    else Say("No session.");
                    break;
                case "wake": SendWake(target, listenPort); break;
                case "quit": return 0;
                default: if (!Files.Command(w[0].ToLowerInvariant(), rest)) Say(Help + "\n" + Files.Help); break;
            }
        }
        return 0;
    }

    /// <summary>DDMS-WAKE/1 to DDC's LAN discovery port, signed with the serial.</summary>
    private static void SendWake(string target, int port)
    {
        string body = "DDMS-WAKE/1\n" +
                      $"TARGET: {target}\n" +
                      $"DDR-ADDR: {IPAddress.Loopback}\n" +
                      $"DDR-PORT: {port}\n" +
                      $"TS: {DateTime.UtcNow.Ticks}\n";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(DDMMSConfig.Current.Serial));
        string sig = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(body))).Replace("-", "");
        byte[] bytes = Encoding.UTF8.GetBytes(body + "HMAC: " + sig + "\n");
        var to = new IPEndPoint(DDMMSConfig.LanBroadcastAddress, LanDiscovery.DiscoveryPort);
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        udp.Send(bytes, bytes.Length, to);
        Say($"Wake-up sent to {to} for '{target}': dial 127.0.0.1:{port}.");
    }

    private static void AcceptLoop(TcpListener listener)
    {
        while (true)
        {
            var tcp = listener.AcceptTcpClient();
            tcp.NoDelay = true;
            s_session?.Close();
            var s = tcp.GetStream();
            s_session = s;
            Say($"DDC connected from {tcp.Client.RemoteEndPoint}.");
            new Thread(() => PrintFrames(s)) { IsBackground = true }.Start();
        }
    }

    /// <summary>Print every frame DDC sends; heartbeats are counted and shown every tenth.</summary>
    private static void PrintFrames(NetworkStream s)
    {
        int beats = 0;
        try
        {
            while (SessionFrames.TryRead(s, out byte type, out byte[] body))
            {
                if (type == 4)
                {
                    if (++beats % 10 == 1) Say($"<- [4] heartbeat #{beats}");
                    continue;
                }
                if (Files.OnFrame(type, body)) continue;
                if (type != 9)
                {
                    Say($"<- [{type}] {PacketRouting.For(type).Name}{Picture(type, body)}, {body.Length} B");
                    continue;
                }
                string cmd = Encoding.UTF8.GetString(body);
                string shown = cmd.Length > 200 ? cmd.Substring(0, 200) + "…" : cmd;
                int bar = cmd.IndexOf('|');
                if (cmd.StartsWith("RC_LANE_OFFER|") && s_offeredMux) _ = Task.Run(() => OpenLaneAsync(cmd));
                if (cmd.StartsWith("RC_CHAT|") || cmd.StartsWith("RC_CLIPTEXT|"))
                    try { shown += "  = \"" + Encoding.UTF8.GetString(Convert.FromBase64String(cmd.Substring(bar + 1))) + "\""; } catch { }
                Say("<- [9] " + shown);
            }
            Say("DDC closed the session.");
        }
        catch (Exception ex) { Say(ReferenceEquals(s_session, s) ? $"Session over ({ex.GetType().Name}: {ex.Message})." : "Session closed."); }
        finally { if (ReferenceEquals(s_session, s)) s_session = null; }
    }

    /// <summary>What a screen frame's header says: the picture's size, and for a block frame its
    /// block count and whether it is a keyframe.</summary>
    private static string Picture(byte type, byte[] b)
    {
        if (type == 13 && BlockFrameHeader.TryParse(b, out var h))
            return $" {h.FrameW}x{h.FrameH}, {h.BlockCount} blocks" + ((h.Flags & BlockFrameFlags.KeyFrame) != 0 ? ", keyframe" : "");
        if (type is 5 or 11 or 14 && b.Length >= 4)
            return $" {BitConverter.ToUInt16(b, 0)}x{BitConverter.ToUInt16(b, 2)}" + (type == 5 && b.Length >= 6 ? $", {BitConverter.ToUInt16(b, 4)} parts" : "");
        return "";
    }

    /// <summary>RC_LANE_OFFER|nonce|DDC's key|port|ips: send this viewer's key (RC_LANE_KEY), dial
    /// the one mux connection and print the frames on its lanes. The viewer's own frames stay on
    /// the session connection.</summary>
    private static async Task OpenLaneAsync(string offer)
    {
        string[] p = offer.Split('|');
        if (p.Length < 5 || !int.TryParse(p[3], out int port)) { Say("RC_LANE_OFFER is malformed — no direct lane."); return; }
        PeerAuth.Identity me;
        try
        {
            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            me = new PeerAuth.Identity { SigningKey = key, PubSpki = key.ExportSubjectPublicKeyInfo() };
        }
        catch (Exception ex)
        {
            Say($"No ECDSA on this platform ({ex.GetType().Name}) — no direct lane; the session stays on the bridge.");
            return;
        }
        Command("RC_LANE_KEY|" + Convert.ToBase64String(me.PubSpki));
        var at = p[4].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(ip => new DirectLane.Candidate(ip, IPAddress.TryParse(ip, out var a) && PunchEndpoints.IsPublicRoutable(a))).ToList();
        var lane = await DirectLane.DialLaneAsync(DirectLane.LaneMuxTag, at, port, p[1], me, DDMMSConfig.Current.Serial,
            Convert.FromBase64String(p[2]), Say, CancellationToken.None);
        if (lane == null) { Say("The direct lane did not come up — the session stays on the bridge."); return; }
        var mux = new MuxConnection(lane.Stream, LaneMux.Specs, () => lane.Tcp.Close());
        mux.Start();
        foreach (var tag in new[] { DirectLane.LaneData, DirectLane.LaneAudio, DirectLane.LaneFile })
        {
            var st = mux.Stream(LaneMux.IdFor(tag));
            _ = DirectLane.ReadPacketsAsync(st, mux.Dispose, () => st.PositionText, new DirectChannel { Tag = tag },
                (t, b) => Say($"<- [{t}] {b.Length} B on the {tag} lane"), Say, CancellationToken.None);
        }
    }

    private static void KeepaliveLoop()
    {
        while (true)
        {
            Thread.Sleep(HealthPolicy.Session.HeartbeatMs);
            if (s_keepalive && s_session != null)
                try { s_tx.Send(RcPacket.KeepaliveFromDdr, Array.Empty<byte>(), 0); } catch { }
        }
    }

    private static void Command(string cmd)
    {
        if (s_session == null) { Say("No session yet (type 'wake' to send the wake-up again)."); return; }
        Say(s_tx.SendCommand(cmd) ? "-> " + cmd : "Not sent: " + cmd);
    }

    private static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    private static void Say(string line) => Console.WriteLine(line);
}
