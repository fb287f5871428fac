using System.Net.Sockets;
using System.Text;
using PriviRen.RC;
using PriviRen.RC.Config;
using PriviRen.RC.Direct;
using PriviRen.RC.Transport;

namespace DorriDor;

internal partial class HeadlessContext
{
    /// <summary>
    /// Start a viewer session: dial the viewer at <paramref name="host"/>:<paramref name="port"/> and
    /// run the session on its own thread. <paramref name="source"/> says who asked ("broker" for a
    /// grant, "lan-wake" for a signed LAN wake-up, "redial" for the last session's viewer). An empty
    /// host or a port of 0 means the configured controller (<see cref="ControllerHost"/>:<see
    /// cref="ControllerPort"/>). Refused while remote control is off or a session is running.
    /// </summary>
    internal static void DialViewer(string host, int port, string source)
    {
        if (string.IsNullOrWhiteSpace(host)) host = ControllerHost;
        if (port <= 0) port = ControllerPort;
        if (!_acceptConnections)
        {
            Log($"[SESSION] {source} asks for a session with {host}:{port}, but remote control is OFF on this machine — not dialling.");
            return;
        }
        if (port > 65535)
        {
            Log($"[SESSION] {source} names port {port}, which is not a port — not dialling.");
            return;
        }
        if (Interlocked.CompareExchange(ref s_sessionClaimed, 1, 0) != 0)
        {
            Log($"[SESSION] {source} asks for a session with {host}:{port}, but a session is already running — ignored.");
            return;
        }
        LongRunning.Start(() => RunSession(host, port, source));
    }

    /// <summary>Start taking sessions: signed LAN wake-ups, and the viewer of a session this
    /// process's predecessor was running when it stopped (<see cref="RedialStateFile"/>).</summary>
    private static void StartViewerSessions()
    {
        LanDiscovery.WakeupReceived += (addr, port) => DialViewer(addr, port, "lan-wake");
        var last = HardenedConfig.TryLoad<RedialState>(RedialStateFile, Log,
            r => !string.IsNullOrEmpty(r.Host) && r.Port is > 0 and <= 65535);
        if (last == null) return;
        var left = TimeSpan.FromTicks(last.UntilTicks - DateTime.UtcNow.Ticks);
        if (left <= TimeSpan.Zero)
        {
            Log($"[SESSION] The session with {last.Host}:{last.Port} that was running when DDC stopped is past its redial window — not dialling.");
            HardenedConfig.Delete(RedialStateFile);
            return;
        }
        Log($"[SESSION] DDC stopped during a session with {last.Host}:{last.Port} — dialling it again ({left.TotalSeconds:0} s of the window left).");
        DialViewer(last.Host, last.Port, "redial");
    }

    /// <summary>
    /// One session: dial, run the read loop until it ends, then tidy up.
    /// </summary>
    /// <remarks>
    /// The wake-up-to-session handshake, in full (the stand-in viewer in stubs/viewer speaks it):
    /// <list type="number">
    ///   <item>The viewer listens on TCP, then sends <see cref="LanDiscovery"/> one UDP datagram on
    ///   port 14444: <c>DDMS-WAKE/1</c>, <c>TARGET: &lt;this machine's name&gt;</c>,
    ///   <c>DDR-ADDR: &lt;address to dial&gt;</c>, <c>DDR-PORT: &lt;port&gt;</c>,
    ///   <c>TS: &lt;UTC DateTime ticks&gt;</c>, each line ending in LF, then
    ///   <c>HMAC: &lt;upper-case hex HMAC-SHA256 of everything before "HMAC:", keyed with the
    ///   serial&gt;</c>. A broker grant names the same address and port instead.</item>
    ///   <item>DDC dials that address. The accepted connection is the session; there is no hello.
    ///   From here both sides send frames <c>[type u8][len i32 LE][body]</c>.</item>
    ///   <item>DDC sends <c>RC_XFER_ALLOWED|1</c> (or <c>|0</c>), then a heartbeat (type 4, empty)
    ///   every <see cref="HealthPolicy.Session.HeartbeatMs"/>. The viewer sends <c>RC_CAPS|…</c>
    ///   (<see cref="SessionCaps"/>; silence means a legacy viewer) and a keepalive (type 11,
    ///   empty) about as often; after <see cref="HealthPolicy.PeerDrop.PeerGoneMs"/> without a word
    ///   DDC drops the session.</item>
    ///   <item>Control commands are type 9 text, see <see cref="HandleViewerCommand"/>. Either side
    ///   ends with <c>RC_PEER_BYE|&lt;reason&gt;</c> and closes.</item>
    /// </list>
    /// </remarks>
    private static void RunSession(string host, int port, string source)
    {
        var tcp = new TcpClient { NoDelay = true };
        string peer = host + ":" + port;
        try
        {
            Log($"[SESSION] Dialling the viewer at {peer} ({source}).");
            if (!tcp.ConnectAsync(host, port).Wait(DialTimeoutMs))
                throw new TimeoutException($"no answer within {DialTimeoutMs / 1000} s");
        }
        catch (Exception ex)
        {
            Exception e = ex is AggregateException { InnerException: { } inner } ? inner : ex;
            Log($"[SESSION] Could not reach the viewer at {peer}: {e.GetType().Name}: {e.Message}");
            tcp.Close();
            Volatile.Write(ref s_sessionClaimed, 0);
            return;
        }

        NetworkStream stream = tcp.GetStream();
        long startedTicks = MonoClock.Ticks;
        string why;
        try
        {
            BeginSession(stream, host, port, source);
            why = ReadViewerFrames(stream);
        }
        catch (Exception ex)
        {
            why = s_sessionEndReason ?? (SessionTransport.SessionIsOver(ex)
                ? "the connection was closed"
                : $"the connection failed ({ex.GetType().Name}: {ex.Message})");
        }
        tcp.Close();
        FinishSession(stream, peer, why, MonoClock.Since(startedTicks));
    }

    private static void BeginSession(NetworkStream stream, string host, int port, string source)
    {
        string peer = host + ":" + port;
        DirectChannels.ResetForNewSession();
        s_ddrCaps = SessionCaps.Legacy;
        s_viewerW = s_viewerH = 0;
        s_sessionEndReason = null;
        s_inputEvents = 0;
        Volatile.Write(ref s_lastViewerRxTicks, MonoClock.Ticks);
        _activeDdrStream = stream;
        DDMMSConnection.BridgeLive = true;
        Link.ReportPeer(peer);
        Link.Enter(LinkPhase.SessionLive, source + " session with " + peer);
        LanDiscovery.SetBusy(true);
        SaveRedialTarget(host, port);
        Log($"[SESSION] Session up with the viewer at {peer} ({source}).");
        PushRcStateToTray(true, host, port);
        PushXferAllowedToDdr();
        StartLanes(host, port);
        LongRunning.Start(() => HeartbeatLoop(stream, host, port));
        StartScreen();
    }

    /// <summary>Read the viewer's frames until the session ends; returns why it ended.</summary>
    private static string ReadViewerFrames(NetworkStream stream)
    {
        while (SessionFrames.TryRead(stream, out byte type, out byte[] body))
        {
            Volatile.Write(ref s_lastViewerRxTicks, MonoClock.Ticks);
            if (!OnViewerFrame(type, body)) return s_sessionEndReason ?? "the session was ended";
        }
        return s_sessionEndReason ?? "the viewer closed the connection";
    }

    /// <summary>One frame from the viewer, by type. False ends the session.</summary>
    private static bool OnViewerFrame(byte type, byte[] body)
    {
        switch (type)
        {
            case 9:
                return HandleViewerCommand(Encoding.UTF8.GetString(body));
            case RcPacket.KeepaliveFromDdr:
                return true;
            case 10:
                OnFileEnvelope(body);
                return true;
            default:
                Log($"[SESSION] Frame type {type} ({body.Length} B) from the viewer is not handled by this build — ignored.");
                return true;
        }
    }

    /// <summary>
    /// The viewer's control commands (type 9), <c>VERB|arg|…</c>. False ends the session.
    /// <list type="bullet">
    ///   <item><c>RC_CAPS|P=…|CH=…[|MUX=1][|PUNCH=ip:port]</c>: the viewer's capabilities.</item>
    ///   <item><c>RC_CHAT|&lt;base64 UTF-8&gt;</c>: a chat line for the customer (DDC-CHAT/1).</item>
    ///   <item><c>RC_CLIPTEXT|&lt;base64 UTF-8&gt;</c>: text for the customer's clipboard
    ///   (DDC-SET-CLIPBOARD-TEXT/1).</item>
    ///   <item><c>RC_FS_*</c> (browsing, pulls) and <c>RC_XFER_CTRL|…</c>: remote files, see
    ///   <see cref="TryHandleTransferCommand"/>; their transfer frames come as type 10.</item>
    ///   <item><c>RC_VIEWER_SIZE|&lt;w&gt;|&lt;h&gt;</c>: the viewer's canvas in pixels; the picture
    ///   is fitted into it.</item>
    ///   <item><c>RC_PEER_BYE|&lt;reason&gt;</c>: the viewer ends the session.</item>
    ///   <item><c>RC_LANE_KEY|…</c>, <c>RC_PUNCH|…</c>: direct lanes, see <see cref="SessionLanes"/>.</item>
    ///   <item>The <see cref="InputWire"/> verbs (KEYDOWN, MMOVE, …), positions in the picture's
    ///   pixels: to <see cref="DorriDor.Input.InputEngine"/>.</item>
    ///   <item><c>RC_KEYFRAME</c>, <c>RC_MONITOR|&lt;index&gt;</c>, <c>RC_SCREEN_WANTED|1|0</c>: to the
    ///   screen sender (<see cref="OnScreenRequest"/>).</item>
    /// </list>
    /// </summary>
    private static bool HandleViewerCommand(string cmd)
    {
        int bar = cmd.IndexOf('|');
        string verb = bar < 0 ? cmd : cmd.Substring(0, bar);
        string arg = bar < 0 ? "" : cmd.Substring(bar + 1);
        switch (verb)
        {
            case "RC_CAPS":
                OnViewerCaps(cmd);
                return true;
            case "RC_LANE_KEY":
            case "RC_PUNCH":
                OnLaneCommand(cmd, arg);
                return true;
            case "RC_CHAT":
                if (RelayToTray("DDC-CHAT/1", arg, MaxChatBase64Chars))
                    Log($"[CHAT] Chat line from the viewer relayed to the tray ({arg.Length} b64-chars).");
                return true;
            case "RC_CLIPTEXT":
                if (RelayToTray("DDC-SET-CLIPBOARD-TEXT/1", arg, int.MaxValue))
                    Log($"[CLIP] Clipboard text from the viewer passed to the tray ({arg.Length} b64-chars).");
                return true;
            case "RC_VIEWER_SIZE":
            {
                string[] p = arg.Split('|');
                if (p.Length >= 2 && int.TryParse(p[0], out int w) && int.TryParse(p[1], out int h) && w >= 0 && h >= 0)
                {
                    s_viewerW = w;
                    s_viewerH = h;
                    Log($"[SESSION] The viewer's canvas is {w}x{h}.");
                }
                else Log($"[SESSION] RC_VIEWER_SIZE '{arg}' is not a size — ignored.");
                return true;
            }
            case "RC_KEYFRAME":
            case "RC_MONITOR":
            case "RC_SCREEN_WANTED":
                OnScreenRequest(verb, arg);
                return true;
            case "RC_PEER_BYE":
                s_sessionEndReason = "the viewer said goodbye" + (arg.Length > 0 ? " (" + arg + ")" : "");
                return false;
        }
        if (TryHandleTransferCommand(cmd)) return true;
        if (verb.StartsWith("RC_", StringComparison.Ordinal))
        {
            Log($"[SESSION] '{verb}' from the viewer is not handled by this build — ignored.");
            return true;
        }
        if (_inputEngine.Handle(cmd, ViewerToDesktop))
        {
            Volatile.Write(ref s_lastInputTicks, MonoClock.Ticks);
            if (Interlocked.Increment(ref s_inputEvents) == 1)
                Log($"[INPUT] Input from the viewer reaches the input engine (first: {verb}).");
        }
        else Log($"[INPUT] '{verb}' from the viewer is not an input command or is malformed — ignored.");
        return true;
    }

    private static void OnViewerCaps(string cmd)
    {
        if (!SessionCaps.TryParse(cmd, out var caps)) return;
        s_ddrCaps = caps;
        DirectChannels.NoteOperatorOffersMux(caps.Mux);
        if (caps.PunchEndpoint.Length > 0) DirectChannels.NoteOperatorPunch(caps.PunchEndpoint);
        Link.ReportCaps(caps.Protocol, string.Join(",", caps.DeclaredChannels ?? SessionCaps.DdrSupported));
        Log($"[SESSION] Viewer capabilities: {caps.Describe()}.");
    }

    /// <summary>Hand a base64 payload on to the tray as <c>&lt;header&gt;</c> with a TEXT line.</summary>
    private static bool RelayToTray(string header, string b64, int maxChars)
    {
        if (b64.Length == 0 || b64.Length > maxChars || b64.IndexOfAny(new[] { '\n', '\r' }) >= 0)
        {
            Log($"[SESSION] {header} from the viewer dropped — {(b64.Length == 0 ? "empty" : b64.Length > maxChars ? $"{b64.Length} b64-chars is over the cap" : "not one line")}.");
            return false;
        }
        SendDducCommand($"{header}\nTEXT: {b64}\n\n");
        return true;
    }

    /// <summary>A position in the picture the viewer is sent, on the desktop: scaled from the
    /// encoded size onto the monitor (<see cref="s_frameGeom"/>), unchanged while no picture went out.</summary>
    private static (int X, int Y) ViewerToDesktop(int x, int y)
    {
        var g = s_frameGeom;
        if (g.EncW <= 0 || g.EncH <= 0 || g.Mon.IsEmpty) return (x, y);
        return (g.Mon.X + (int)((long)x * g.Mon.Width / g.EncW), g.Mon.Y + (int)((long)y * g.Mon.Height / g.EncH));
    }

    /// <summary>
    /// While the session runs: a heartbeat every <see cref="HealthPolicy.Session.HeartbeatMs"/>,
    /// the peer-drop watchdog, and the redial target kept fresh.
    /// </summary>
    private static void HeartbeatLoop(NetworkStream stream, string host, int port)
    {
        while (true)
        {
            Thread.Sleep(HealthPolicy.Session.HeartbeatMs);
            if (!ReferenceEquals(_activeDdrStream, stream)) return;
            string? gone = PeerDropVerdict();
            try
            {
                if (gone != null)
                {
                    s_sessionEndReason = gone;
                    Log($"[SESSION] Dropping the session: {gone}.");
                    stream.Close();
                    return;
                }
                s_tx.Send(4, Array.Empty<byte>(), 0);
            }
            catch (Exception ex)
            {
                s_sessionEndReason ??= $"the heartbeat could not be sent ({ex.GetType().Name}: {ex.Message})";
                try { stream.Close(); } catch { }
                return;
            }
            if (MonoClock.Ticks - _lastRedialPersistTicks >= RedialPersistIntervalTicks) SaveRedialTarget(host, port);
        }
    }

    /// <summary>Why the viewer counts as gone, or null while it is not: nothing from it on any path
    /// for <see cref="HealthPolicy.PeerDrop.PeerGoneMs"/>, or nothing on the session socket for
    /// <see cref="HealthPolicy.PeerDrop.RxSilenceBackstopMs"/> while only direct lanes speak.</summary>
    private static string? PeerDropVerdict()
    {
        long now = MonoClock.Ticks;
        long bridge = Volatile.Read(ref s_lastViewerRxTicks);
        long anyMs = (now - Math.Max(bridge, DirectChannels.NewestRxTicks)) / TimeSpan.TicksPerMillisecond;
        if (anyMs >= HealthPolicy.PeerDrop.PeerGoneMs) return $"nothing from the viewer for {anyMs / 1000} s";
        long bridgeMs = (now - bridge) / TimeSpan.TicksPerMillisecond;
        if (bridgeMs >= HealthPolicy.PeerDrop.RxSilenceBackstopMs)
            return $"nothing on the session connection for {bridgeMs / 1000} s, only on the direct lanes";
        return null;
    }

    /// <summary>Tidy up after a session; the next one may start once this returns.</summary>
    private static void FinishSession(NetworkStream stream, string peer, string why, TimeSpan lasted)
    {
        try
        {
            StopScreen();
            DDMMSConnection.BridgeLive = false;
            StopLanes();
            s_ddrCaps = SessionCaps.Legacy;
            s_viewerW = s_viewerH = 0;
            LanDiscovery.SetBusy(false);
            Link.EndSession(why);
            EndTransfers();
            // Ended while DDC runs: nothing for a later start to come back to.
            HardenedConfig.Delete(RedialStateFile);
            Log($"[SESSION] Session with {peer} ended after {lasted.TotalSeconds:0} s: {why}. {s_inputEvents} input event(s).");
            PushRcStateToTray(false, "", 0);
            if (s_tempPwReHelloPending)
            {
                s_tempPwReHelloPending = false;
                Log("[PW] Session over — the temp-code settings saved during it go to the broker now.");
                DDMMSConnection.RequestReHello(false);
            }
        }
        finally
        {
            Volatile.Write(ref s_sessionClaimed, 0);
            if (ReferenceEquals(_activeDdrStream, stream)) _activeDdrStream = null;
        }
    }

    /// <summary>Remember the viewer (<see cref="RedialStateFile"/>) for <see cref="ReconnectAuthWindow"/>
    /// from now, so a DDC that stops mid-session dials it again when it starts within that time.
    /// <see cref="RedialState.UntilTicks"/> is in UTC <see cref="DateTime"/> ticks, which hold across
    /// a restart.</summary>
    private static void SaveRedialTarget(string host, int port)
    {
        _lastRedialPersistTicks = MonoClock.Ticks;
        HardenedConfig.Save(RedialStateFile, new RedialState(host, port, DateTime.UtcNow.Add(ReconnectAuthWindow).Ticks), Log);
    }

    /// <summary>DDC-RC-STATE/1: whether a session is running, and with whom.</summary>
    private static void PushRcStateToTray(bool active, string host, int port) =>
        SendDducCommand($"DDC-RC-STATE/1\nSTATE: {(active ? "active" : "idle")}\n" +
                        $"TECH-ID: {(active ? host + ":" + port : "")}\nCOMPANY: {(active ? DDMMSConnection.CurrentCompanyName : "")}\n" +
                        $"TECH-NAME: {(active ? host : "")}\n\n");

    private const int DialTimeoutMs = 10000;
    private static int s_sessionClaimed;
    private static volatile string? s_sessionEndReason;
    private static int s_inputEvents;
    /// <summary>When the viewer last sent a frame on the session connection (<see cref="MonoClock"/> ticks).</summary>
    internal static long s_lastViewerRxTicks;
}
