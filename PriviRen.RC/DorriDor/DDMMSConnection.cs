using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using PriviRen.RC;
using PriviRen.RC.Shared;
using PriviRen.RC.Wire;

namespace DorriDor;

/// <summary>
/// The agent's standing link to the broker (DDMMS): dial the host and port of
/// <see cref="DDMMSConfig"/>, pinned TLS (<see cref="BrokerPin"/>), a hello, then read the
/// broker's messages, keeping the link alive, and dial again after <see cref="ReconnectSpread"/>'s
/// wait whenever it drops. Everything after TLS works on a plain <see cref="Stream"/>.
/// </summary>
/// <remarks>
/// What this side sends, one broker text frame each (<see cref="BrokerWire"/>):
/// <list type="bullet">
///   <item><c>DDMMS-HELLO/1</c> on connect and <c>DDMMS-REHELLO/1</c> when a setting changes:
///   ROLE (DDC), SERIAL, MACHINE-ID, HOST, VER (<see cref="InstalledVersionBundle"/>), TEMP-PW (1/0),
///   TEMP-PW-LEN, TEMP-PW-CHARSET, DIRECT-LANE (1/0), UNATTENDED-HASH
///   (<c>pbkdf2-sha256:&lt;iterations&gt;:&lt;salt&gt;:&lt;hash&gt;</c>, base64, only when a password is
///   set) and NEW-TEMP-PW: 1 when the customer asked for a fresh temp code;</item>
///   <item><c>DDMMS-NEW-ID/1</c>; <c>DDMMS-CONSENT/1</c> TOKEN, ACTION (accept,
///   decline, blocked, off; or ask while the customer is being asked, with AUDIENCE present or
///   signedout), TRUST; <c>DDMMS-ABUSE-REPORT/1</c>
///   COMPANYID, COMPANY; <c>DDMMS-UPDATE-FAILED/1</c> COMMIT, PHASE, REASON;</item>
///   <item><c>DDMMS-PING/1</c> after <see cref="HealthPolicy.BrokerIdle.PingIntervalMs"/> without a
///   word from the broker, answered by <c>DDMMS-PONG/1</c> (and the same the other way). After
///   <see cref="HealthPolicy.BrokerIdle.LivenessMs"/> of silence the link is dropped.</item>
/// </list>
/// What the broker sends, and where it goes, is written at <see cref="OnMessage"/>.
/// </remarks>
internal static class DDMMSConnection
{
    private static readonly SemaphoreSlim s_writeGate = new(1, 1);
    private static readonly Random s_rng = new();
    private static volatile Stream? s_stream;
    private static long s_lastSeenTicks;
    private static Action<string> s_log = _ => { };
    private static int s_started;

    /// <summary>Whether the link to the broker is up (hello sent, not dropped).</summary>
    public static bool IsConnected => s_stream != null;

    /// <summary>Whether a session is running through the broker's bridge right now.</summary>
    public static bool BridgeLive { get; set; }

    /// <summary>When the broker was last heard from, in <see cref="MonoClock"/> ticks; 0 = never.</summary>
    public static long LastSeenTicks => Volatile.Read(ref s_lastSeenTicks);

    /// <summary>The company of the current (or last asked-for) session; empty when none.</summary>
    public static string CurrentCompanyId { get; set; } = "";

    /// <summary>That company's display name.</summary>
    public static string CurrentCompanyName { get; set; } = "";

    /// <summary>Start the dial loop on its own thread (once per process).</summary>
    public static void Start(Action<string> log)
    {
        if (Interlocked.Exchange(ref s_started, 1) != 0) return;
        s_log = log;
        LongRunning.Start(() => DialLoopAsync().GetAwaiter().GetResult());
    }

    private static async Task DialLoopAsync()
    {
        long downSince = MonoClock.Ticks;
        while (true)
        {
            var cfg = DDMMSConfig.Current;
            if (cfg.DDMMSHost.Length == 0)
            {
                s_log($"[DDMMS] No broker host in {DDMMSConfig.SettingsFile} — the broker link stays down.");
                return;
            }
            var cause = ReconnectCause.AttemptFailed;
            try
            {
                using var tcp = new TcpClient { NoDelay = true };
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                {
                    IPAddress[] addrs = await Dns.GetHostAddressesAsync(cfg.DDMMSHost, cts.Token).ConfigureAwait(false);
                    if (addrs.Length == 0) throw new IOException("the name resolves to no address");
                    s_log($"[DDMMS] Dialling the broker at {cfg.DDMMSHost}:{cfg.DDMMSPort} ({addrs[0]}).");
                    await tcp.ConnectAsync(addrs[0], cfg.DDMMSPort, cts.Token).ConfigureAwait(false);
                }
                using var tls = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var ssl = await WrapTlsAsync(tcp, cfg.DDMMSHost, tls.Token).ConfigureAwait(false);
                cause = ReconnectCause.LostIdleConnection;
                await RunAsync(ssl, CancellationToken.None).ConfigureAwait(false);
                downSince = MonoClock.Ticks;
            }
            catch (Exception ex)
            {
                s_log($"[DDMMS] The broker link {(cause == ReconnectCause.AttemptFailed ? "could not be made" : "failed")}: {ex.GetType().Name}: {ex.Message}");
                if (cause != ReconnectCause.AttemptFailed) downSince = MonoClock.Ticks;
            }
            var wait = ReconnectSpread.Decide(cause, (MonoClock.Ticks - downSince) / TimeSpan.TicksPerMillisecond, s_rng.NextDouble());
            s_log($"[DDMMS] Dialling again in {wait.WaitMs / 1000.0:0.0} s ({wait.Reason}).");
            await Task.Delay(wait.WaitMs).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// One link over <paramref name="s"/> (the stream after TLS): send the hello, then read the
    /// broker's messages until it closes, goes silent or <paramref name="ct"/> ends. While it runs
    /// the link counts as up and the outbound members send on it.
    /// </summary>
    internal static async Task RunAsync(Stream s, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var _ = linked.Token.Register(() => { try { s.Dispose(); } catch { } });
        Volatile.Write(ref s_lastSeenTicks, MonoClock.Ticks);
        try
        {
            await WriteAsync(s, "DDMMS-HELLO/1", HelloFields(forceNewPassword: false), linked.Token).ConfigureAwait(false);
            s_stream = s;
            Link.ReportBroker(true, DDMMSConfig.Current.DDMMSHost, MonoClock.Ticks);
            s_log("[DDMMS] Link up — hello sent as DDC.");
            HeadlessContext.OnBrokerLink(true);
            Task keepAlive = KeepAliveAsync(s, linked.Token);
            while (true)
            {
                BrokerMessage? m;
                try { m = await ReadMessageAsync(s, linked.Token).ConfigureAwait(false); }
                catch (ObjectDisposedException) { m = null; }
                if (m == null) break;
                Volatile.Write(ref s_lastSeenTicks, MonoClock.Ticks);
                Link.ReportBrokerAlive();
                OnMessage(s, m);
            }
            s_log("[DDMMS] Link down — the broker closed it or it was dropped.");
        }
        finally
        {
            s_stream = null;
            linked.Cancel();
            Link.ReportBroker(false, null, LastSeenTicks);
            HeadlessContext.OnBrokerLink(false);
        }
    }

    /// <summary>
    /// What the broker says on the standing link, one text frame each, and where it goes. Unknown
    /// headers are logged and ignored.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    ///   <item><c>DDMMS-ID/1</c> ID: this machine's ID, the one a technician dials, after each hello
    ///   and after <c>DDMMS-NEW-ID/1</c>. Kept and shown in the tray.</item>
    ///   <item><c>RC_SET_TEMP_PW/1</c> PW: the temp code the broker minted (on connect, and after a
    ///   re-hello that changed its settings or asked for NEW-TEMP-PW). Kept and shown in the tray.</item>
    ///   <item><c>DDMMS-RC-REQUEST/1</c>: a technician asks to connect. TOKEN (the request's id),
    ///   COMPANYID, COMPANY, STARS, PHONE, LOCATION, RCCOUNT, HALO (what the consent popup shows),
    ///   OLD-COMPANYID when the broker has renamed the company, PASSWORD when the technician gave
    ///   the unattended password, DDR-ADDR and DDR-PORT (where the viewer is reached). It goes
    ///   through the consent gate (<see cref="HeadlessContext.OnConnectRequest"/>), which answers
    ///   with <c>DDMMS-CONSENT/1</c>.</item>
    ///   <item><c>RC_RECONNECT_REQUEST/1</c>: the same, plus PROOF, the one-time reconnect token
    ///   (base64) the technician was given for the session before. It lets the request in once.</item>
    ///   <item><c>DDMMS-RC-REQUEST-CLOSE/1</c> TOKEN: the request needs no answer any more; the
    ///   tray's popup closes.</item>
    ///   <item><c>DDMMS-RECONNECT-OFFER/1</c> HASH: base64 SHA-256 of the reconnect token minted for
    ///   the running session. Stored.</item>
    ///   <item><c>DDMMS-LOG-REQUEST/1</c> REQUEST (<c>lr_</c> and 22 characters), NOTE: the operator
    ///   asks for this computer's logs. The customer is asked; on yes the logs go up with
    ///   LOG-REQUEST.</item>
    ///   <item><c>DDMMS-UPDATE-OFFER/1</c> RELEASE, COMMIT, VER, SEQ: a new build is ready. It goes
    ///   to the update flow, <see cref="HeadlessContext.OnUpdateOffer"/>.</item>
    ///   <item><c>DDMMS-PING/1</c> and <c>DDMMS-PONG/1</c>: liveness.</item>
    /// </list>
    /// </remarks>
    private static void OnMessage(Stream s, BrokerMessage m)
    {
        switch (m.Header.ToUpperInvariant())
        {
            case "DDMMS-PING/1":
                _ = WriteAsync(s, "DDMMS-PONG/1", new List<(string, string)>(), CancellationToken.None);
                break;
            case "DDMMS-PONG/1":
                break;
            case "DDMMS-ID/1":
                HeadlessContext.OnBrokerId(m.Get("ID") ?? "");
                break;
            case "RC_SET_TEMP_PW/1":
                HeadlessContext.OnBrokerTempPw(m.Get("PW") ?? "");
                break;
            case "DDMMS-RC-REQUEST/1":
                HeadlessContext.OnConnectRequest(m.Fields, reconnect: false);
                break;
            case "RC_RECONNECT_REQUEST/1":
                HeadlessContext.OnConnectRequest(m.Fields, reconnect: true);
                break;
            case "DDMMS-RC-REQUEST-CLOSE/1":
                HeadlessContext.CloseHeldConsentRequest(m.Get("TOKEN") ?? "", "the broker closed it");
                break;
            case "DDMMS-RECONNECT-OFFER/1":
                HeadlessContext.StoreReconnectOffer(m.Get("HASH") ?? "");
                break;
            case "DDMMS-LOG-REQUEST/1":
                HeadlessContext.OnLogRequest(m.Get("REQUEST") ?? "", m.Get("NOTE") ?? "");
                break;
            case "DDMMS-UPDATE-OFFER/1":
                HeadlessContext.OnUpdateOffer(m);
                break;
            default:
                s_log($"[DDMMS] '{m.Header}' from the broker is not handled by this build — ignored.");
                break;
        }
    }

    private static async Task KeepAliveAsync(Stream s, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(HealthPolicy.BrokerIdle.PingIntervalMs, ct).ConfigureAwait(false);
                long silentMs = (MonoClock.Ticks - LastSeenTicks) / TimeSpan.TicksPerMillisecond;
                if (silentMs >= HealthPolicy.BrokerIdle.LivenessMs)
                {
                    s_log($"[DDMMS] Nothing from the broker for {silentMs / 1000} s — dropping the link.");
                    try { s.Dispose(); } catch { }
                    return;
                }
                if (silentMs >= HealthPolicy.BrokerIdle.PingIntervalMs)
                    await WriteAsync(s, "DDMMS-PING/1", new List<(string, string)>(), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { s_log($"[DDMMS] Keepalive stopped: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>The hello's fields: who this machine is and the customer's settings the broker
    /// acts on.</summary>
    internal static List<(string, string)> HelloFields(bool forceNewPassword)
    {
        var cfg = DDMMSConfig.Current;
        var (tempOn, tempLen, tempCharset) = HeadlessContext.GetTempPwConfigForHello();
        var f = new List<(string, string)>
        {
            ("ROLE", "DDC"),
            ("SERIAL", cfg.Serial),
            ("MACHINE-ID", LogUpload.MachineId()),
            ("HOST", Environment.MachineName),
            ("VER", InstalledVersionBundle()),
            ("TEMP-PW", tempOn ? "1" : "0"),
            ("TEMP-PW-LEN", tempLen.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("TEMP-PW-CHARSET", tempCharset),
            ("DIRECT-LANE", HeadlessContext.GetDirectLaneForHello() ? "1" : "0"),
        };
        var (salt, hash, iterations) = HeadlessContext.GetUnattendedHashForHello();
        if (!string.IsNullOrEmpty(hash)) f.Add(("UNATTENDED-HASH", $"pbkdf2-sha256:{iterations}:{salt}:{hash}"));
        if (forceNewPassword) f.Add(("NEW-TEMP-PW", "1"));
        return f;
    }

    /// <summary>The versions of the installed modules, <c>Module=version</c> joined by <c>;</c>:
    /// this agent first, then each other reported module found in the install root.</summary>
    public static string InstalledVersionBundle()
    {
        var parts = new List<string> { RcModules.Client + "=" + BuildInfo.Stamp("0.0.0") };
        try
        {
            string? root = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            foreach (string m in RcModules.Reported)
            {
                if (m == RcModules.Client || root == null) continue;
                string exe = Path.Combine(root, m, m + ".exe");
                if (!File.Exists(exe)) continue;
                string? v = FileVersionInfo.GetVersionInfo(exe).ProductVersion;
                if (!string.IsNullOrWhiteSpace(v)) parts.Add(m + "=" + v!.Trim());
            }
        }
        catch (Exception ex) { s_log($"[DDMMS] Could not read the installed module versions: {ex.Message}"); }
        return string.Join(";", parts);
    }

    /// <summary>Ask the broker for a new ID for this machine.</summary>
    public static void RequestNewId() => _ = PostAsync("DDMMS-NEW-ID/1", new List<(string, string)>(), "new-ID request");

    /// <summary>Tell the broker the settings changed (DDMMS-REHELLO/1); with
    /// <paramref name="forceNewPassword"/> it also mints a fresh temp code.</summary>
    public static void RequestReHello(bool forceNewPassword)
    {
        if (!IsConnected)
        {
            s_log("[DDMMS] Settings changed while the broker link is down — the next hello carries them.");
            return;
        }
        _ = PostAsync("DDMMS-REHELLO/1", HelloFields(forceNewPassword), forceNewPassword ? "re-hello (new temp code)" : "re-hello");
    }

    /// <summary>Send the answer to the connect request <paramref name="token"/>; while the customer
    /// is being asked (ACTION ask), <paramref name="audience"/> says who.</summary>
    public static void SendConsentAction(string action, bool trust, string token = "", string audience = "")
    {
        var f = new List<(string, string)> { ("TOKEN", token), ("ACTION", action), ("TRUST", trust ? "1" : "0") };
        if (audience.Length > 0) f.Add(("AUDIENCE", audience));
        _ = PostAsync("DDMMS-CONSENT/1", f, "consent answer (" + action + ")");
    }

    /// <summary>Report a company the customer blocked in an emergency.</summary>
    public static void SendAbuseReport(string companyId, string companyName) =>
        _ = PostAsync("DDMMS-ABUSE-REPORT/1", new List<(string, string)> { ("COMPANYID", companyId), ("COMPANY", companyName ?? "") }, "abuse report");

    /// <summary>Tell the broker an update failed, and where.</summary>
    public static Task SendUpdateFailedAsync(string commit, string phase, string reason, CancellationToken ct) =>
        PostAsync("DDMMS-UPDATE-FAILED/1", new List<(string, string)>
            { ("COMMIT", commit), ("PHASE", phase), ("REASON", (reason ?? "").Replace('\n', ' ').Replace('\r', ' ')) },
            "update failure report", ct);

    /// <summary>Write one broker frame to <paramref name="ssl"/> and flush.</summary>
    public static Task SendAsync(Stream ssl, string header, Dictionary<string, string> fields, CancellationToken ct) =>
        BrokerWire.SendMultiAsync(ssl, header, fields.Select(kv => (kv.Key, kv.Value)).ToList(), ct, true);

    /// <summary>Read one broker frame, stopping at its blank line; null when the stream ended.</summary>
    public static Task<BrokerMessage?> ReadMessageAsync(Stream ssl, CancellationToken ct) =>
        BrokerWire.ReadMessageAsync(ssl, ct);

    /// <summary>TLS 1.2/1.3 over <paramref name="tcp"/>, accepting only a broker key pinned in
    /// this program.</summary>
    public static async Task<SslStream> WrapTlsAsync(TcpClient tcp, string host, CancellationToken ct)
    {
        var ssl = new SslStream(tcp.GetStream(), false, (_, cert, _, _) => BrokerPin.Check(cert, "[DDMMS]", s_log));
        try
        {
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            }, ct).ConfigureAwait(false);
        }
        catch { ssl.Dispose(); throw; }
        var cert = ssl.RemoteCertificate as X509Certificate2;
        Link.ReportTls(ssl.SslProtocol.ToString(), ssl.CipherAlgorithm.ToString(), true,
                       cert?.Subject ?? "", cert?.NotAfter ?? default);
        return ssl;
    }

    private static async Task<bool> PostAsync(string header, List<(string, string)> fields, string what,
                                              CancellationToken ct = default)
    {
        var s = s_stream;
        if (s == null)
        {
            s_log($"[DDMMS] {what} not sent — the broker link is down.");
            return false;
        }
        try
        {
            await WriteAsync(s, header, fields, ct).ConfigureAwait(false);
            s_log($"[DDMMS] {what} sent.");
            return true;
        }
        catch (Exception ex)
        {
            s_log($"[DDMMS] {what} could not be sent: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    private static async Task WriteAsync(Stream s, string header, List<(string, string)> fields, CancellationToken ct)
    {
        await s_writeGate.WaitAsync(ct).ConfigureAwait(false);
        try { await BrokerWire.SendMultiAsync(s, header, fields, ct, true).ConfigureAwait(false); }
        finally { s_writeGate.Release(); }
    }
}
