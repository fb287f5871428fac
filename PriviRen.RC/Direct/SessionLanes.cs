using System.Net;
using System.Security.Cryptography;
using PriviRen.RC.Crypto;

namespace PriviRen.RC.Direct;

/// <summary>
/// The direct lanes of one viewer session: DDC's lane listener, the lanes it accepts or dials, run
/// as one multiplexed connection or one connection per lane, and the punch toward the viewer.
/// Frames then ride a lane that is up (<c>SessionTransport</c>) and fall back to the bridge when it
/// drops.
/// </summary>
/// <remarks>
/// What the lanes need travels on the session connection as control commands (type 9):
/// <list type="number">
///   <item>The viewer offers lanes in its caps: <c>RC_CAPS|…|MUX=1</c> (data, audio and file as
///   streams of one connection, <see cref="LaneMux"/>) and/or <c>PUNCH=&lt;ip:port&gt;</c> (a public
///   endpoint where it accepts lanes). Caps with neither keep the session on the bridge.</item>
///   <item>DDC reserves its listener (<see cref="DirectLane.ReserveListener"/>), mints the session's
///   nonce and sends <c>RC_LANE_OFFER|&lt;nonce&gt;|&lt;base64 SPKI of DDC's machine
///   identity&gt;|&lt;port&gt;|&lt;ip&gt;,&lt;ip&gt;,…</c>.</item>
///   <item>The viewer answers <c>RC_LANE_KEY|&lt;base64 SPKI of its identity&gt;</c>, the key DDC
///   pins, then dials the offered addresses with that nonce, lane <c>mux</c> (or <c>data</c>,
///   <c>audio</c> and <c>file</c>, one connection each), and pins DDC's key. Both proofs are made
///   over the customer's serial as the root.</item>
///   <item>Where the viewer named a punch endpoint (PUNCH= or a later <c>RC_PUNCH|&lt;ip:port&gt;</c>),
///   DDC answers <c>RC_PUNCH|&lt;its public ip&gt;:&lt;port&gt;</c> when it has a public address and
///   dials that endpoint, the same way: at once when the last session's lane came up by punch,
///   else when the viewer's dials brought no lane up within <see cref="WalkMs"/> (<see cref="PunchPolicy"/>).</item>
/// </list>
/// </remarks>
internal sealed class SessionLanes
{
    /// <summary>How long the viewer's caps, its lane key and its dials are each waited for.</summary>
    internal const int CapsWaitMs = 10_000, KeyWaitMs = 10_000, WalkMs = 10_000;

    // Punch history across sessions (PunchPolicy's inputs).
    private static bool s_lastPunched;
    private static int s_punchFailures;

    private readonly Func<PeerAuth.Identity> _identity;
    private readonly string _caRoot, _viewerHost;
    private readonly int _viewerPort;
    private readonly Action<string> _send, _log;
    private readonly Action<byte, byte[]> _sink;
    private readonly object _gate = new();
    private readonly TaskCompletionSource<byte[]> _viewerKey = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<bool> _laneUp = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Lanes for the session with the viewer at <paramref name="viewerHost"/>:<paramref name="viewerPort"/>.
    /// <paramref name="identity"/> gives this machine's peer-auth identity, <paramref name="caRoot"/>
    /// the root both proofs are made over, <paramref name="send"/> sends a control command on the
    /// session, and <paramref name="sink"/> takes each frame the viewer sends on a lane.</summary>
    public SessionLanes(Func<PeerAuth.Identity> identity, string caRoot, string viewerHost, int viewerPort,
        Action<string> send, Action<byte, byte[]> sink, Action<string> log)
    {
        _identity = identity; _caRoot = caRoot; _viewerHost = viewerHost; _viewerPort = viewerPort;
        _send = send; _sink = sink; _log = log;
    }

    /// <summary>RC_LANE_KEY: the viewer's identity key (base64 SPKI), the one its lanes must prove.</summary>
    public void NoteViewerKey(string b64)
    {
        byte[] key;
        try { key = Convert.FromBase64String(b64); }
        catch (FormatException) { _log("[DIRECT] RC_LANE_KEY from the viewer is not base64 — ignored."); return; }
        if (key.Length == 0 || !_viewerKey.TrySetResult(key))
            _log("[DIRECT] RC_LANE_KEY from the viewer is empty or a second one — ignored.");
    }

    /// <summary>Run the lanes until <paramref name="ct"/> ends the session.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            bool mux = await DirectChannels.OperatorOffersMuxAsync(CapsWaitMs, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;
            if (!mux && DirectChannels.OperatorPunchEndpoint.Length == 0)
            {
                _log("[DIRECT] The viewer offers no direct lane (no MUX or PUNCH in its caps) — the session runs over the bridge.");
                return;
            }
            DirectChannels.State = DirectChannels.Phase.Trying;
            PeerAuth.Identity me;
            try { me = _identity(); }
            catch (Exception ex) { Down($"this machine has no peer-auth identity ({ex.GetType().Name}: {ex.Message})"); return; }

            var listener = DirectLane.ReserveListener(_log);
            if (listener == null) { Down("no lane port is free"); return; }
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var addrs = new List<string> { DirectLane.DefaultSourceIp(_viewerHost, _viewerPort) };
            addrs.AddRange(DirectLane.LocalIPv4s().Select(a => a.ToString()));
            addrs = addrs.Where(a => a.Length > 0).Distinct().ToList();
            string nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
            _send($"RC_LANE_OFFER|{nonce}|{Convert.ToBase64String(me.PubSpki)}|{port}|{string.Join(",", addrs)}");
            _log($"[DIRECT] Lane listener on port {port}, offered to the viewer at {string.Join(", ", addrs)} ({(mux ? "one mux connection" : "one connection per lane")}).");

            var keyTask = _viewerKey.Task;
            if (await Task.WhenAny(keyTask, Task.Delay(KeyWaitMs, ct)).ConfigureAwait(false) != keyTask)
            {
                listener.Stop();
                if (!ct.IsCancellationRequested) Down($"the viewer sent no lane key within {KeyWaitMs / 1000} s");
                return;
            }
            byte[] viewerKey = keyTask.Result;
            long started = MonoClock.Ticks;
            var listening = DirectLane.ListenLanesAsync(listener, nonce, me, _caRoot, viewerKey,
                (tag, s) => Adopt(tag, s, mux, viewerKey, ct), _log, ct);

            bool punchOffered = DirectChannels.OperatorPunchEndpoint.Length > 0, punched = false;
            if (PunchPolicy.PunchFirst(punchOffered, s_lastPunched, s_punchFailures)
                || (!await LaneUpWithin(WalkMs, ct).ConfigureAwait(false) && PunchPolicy.PunchAfterWalk(punchOffered, s_punchFailures)))
                punched = await PunchAsync(mux, nonce, me, viewerKey, port, ct).ConfigureAwait(false);
            int left = PunchPolicy.OutcomeGraceMs(WalkMs, punchOffered) - (int)MonoClock.Since(started).TotalMilliseconds;
            if (await LaneUpWithin(Math.Max(0, left), ct).ConfigureAwait(false)) s_lastPunched = punched;
            else if (!ct.IsCancellationRequested) Down("no lane came up", stillListening: true);
            await listening.ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Down($"the lanes failed ({ex.GetType().Name}: {ex.Message})"); }
    }

    /// <summary>Answer the viewer's punch endpoint with this machine's public one (when it has one)
    /// and dial it. True when a lane came up that way.</summary>
    private async Task<bool> PunchAsync(bool mux, string nonce, PeerAuth.Identity me, byte[] viewerKey, int port, CancellationToken ct)
    {
        if (!PunchEndpoints.TryParse(DirectChannels.OperatorPunchEndpoint, out var ep)) return false;
        if (IPAddress.TryParse(DirectLane.DefaultSourceIp(ep.Address.ToString(), ep.Port), out var mine) && PunchEndpoints.IsPublicRoutable(mine))
            DirectChannels.PunchAnswerSender?.Invoke(PunchEndpoints.FormatAnswer(new IPEndPoint(mine, port)));
        else _log($"[DIRECT] This machine has no public address to answer the viewer's punch with — dialling {ep} only.");
        var at = new[] { new DirectLane.Candidate(ep.Address.ToString(), true, ep.Port) };
        bool any = false;
        foreach (var tag in mux ? new[] { DirectLane.LaneMuxTag } : new[] { DirectLane.LaneData, DirectLane.LaneAudio, DirectLane.LaneFile })
        {
            if (mux ? DirectChannels.AnyLaneUp : DirectChannels.ByTag(tag)!.Up) continue;
            var s = await DirectLane.DialLaneAsync(tag, at, ep.Port, nonce, me, _caRoot, viewerKey, _log, ct).ConfigureAwait(false);
            if (s != null) any |= Adopt(tag, s, mux, viewerKey, ct);
        }
        s_punchFailures = PunchPolicy.NextFailures(s_punchFailures, any);
        return any;
    }

    /// <summary>Take a lane that came up: the mux connection's streams, or one lane, read into the
    /// sink until it ends. A lane the session does not need is closed. True when taken.</summary>
    private bool Adopt(string tag, DirectLane.Session s, bool mux, byte[] viewerKey, CancellationToken ct)
    {
        Task run;
        lock (_gate)
        {
            var chan = DirectChannels.ByTag(tag);
            bool wanted = mux ? tag == DirectLane.LaneMuxTag && !DirectChannels.AnyLaneUp : chan is { Up: false };
            if (!wanted || ct.IsCancellationRequested)
            {
                _log($"[DIRECT] '{tag}' lane from {s.PeerAddr} is not needed (this session runs {(mux ? "one mux connection" : "one connection per lane")}, or it is up already) — closed.");
                try { s.Tcp.Close(); } catch { }
                return false;
            }
            if (mux) run = DirectLane.RunMuxLanesAsync(s, _ => _sink, _log, ct);
            else
            {
                chan!.SetUp(s.Stream, s.IsPublic ? "INTERNET" : "LAN", s.PeerAddr, pinned: true);
                run = DirectLane.ReadFramesAsync(s, chan, _sink, _log, ct);
            }
            DirectChannels.State = DirectChannels.Phase.Up;
            DirectChannels.LastError = "";
            Link.ReportE2E(true, "ECDH P-256", "AES-256-GCM", "ECDSA P-256/SHA-256", Convert.ToBase64String(viewerKey));
        }
        _laneUp.TrySetResult(true);
        _ = run.ContinueWith(_ =>
        {
            if (ct.IsCancellationRequested || DirectChannels.AnyLaneUp) return;
            Link.ReportE2E(false, "", "", "", "");
            Down($"the '{tag}' lane dropped", stillListening: true);
        }, TaskScheduler.Default);
        return true;
    }

    private async Task<bool> LaneUpWithin(int ms, CancellationToken ct)
    {
        var up = _laneUp.Task;
        return up.IsCompleted || await Task.WhenAny(up, Task.Delay(ms, ct)).ConfigureAwait(false) == up;
    }

    private void Down(string why, bool stillListening = false)
    {
        DirectChannels.State = DirectChannels.Phase.Down;
        DirectChannels.LastError = why;
        _log($"[DIRECT] {char.ToUpperInvariant(why[0]) + why.Substring(1)} — frames go over the bridge" +
             (stillListening ? "; the lane listener stays open for the rest of the session." : "."));
    }
}
