using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using PriviRen.RC.Crypto;
using PriviRen.RC.Direct;
using PriviRen.RC.Mux;
using PriviRen.RC.Transport;
using Xunit;

namespace PriviRen.RC.Tests;

/// <summary>Direct lanes over loopback: preamble, nonce, PeerAuth handshake, pin, frames, mux, and a
/// session's lanes (SessionLanes) under its SessionTransport.</summary>
public class DirectLaneTests
{
    private const string Nonce = "n-4711", CaRoot = "test-root";
    private readonly PeerAuth.Identity _agent = NewIdentity(), _viewer = NewIdentity(), _stranger = NewIdentity();
    private readonly List<string> _log = new();

    private static PeerAuth.Identity NewIdentity()
    {
        var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new PeerAuth.Identity { SigningKey = k, PubSpki = k.ExportSubjectPublicKeyInfo() };
    }

    private void Log(string line) { lock (_log) _log.Add(line); }
    private bool Logged(string part) { lock (_log) return _log.Any(l => l.Contains(part)); }

    /// <summary>The agent listens (pinning <paramref name="listenerPins"/>), the viewer dials
    /// (pinning <paramref name="dialerPins"/>). Returns both ends; the listener's may never come.</summary>
    private async Task<(DirectLane.Session? Dialed, Task<DirectLane.Session> Listened)> OpenAsync(
        string lane, string dialNonce, byte[] dialerPins, byte[] listenerPins, CancellationToken ct, PeerAuth.Identity? viewer = null)
    {
        var listener = DirectLane.ReserveListener(Log)!;
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var up = new TaskCompletionSource<DirectLane.Session>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = DirectLane.ListenLanesAsync(listener, Nonce, _agent, CaRoot, listenerPins, (_, s) => up.TrySetResult(s), Log, ct);
        var dialed = await DirectLane.DialLaneAsync(lane, new[] { new DirectLane.Candidate("127.0.0.1", false, port) },
            port, dialNonce, viewer ?? _viewer, CaRoot, dialerPins, Log, ct);
        return (dialed, up.Task);
    }

    private static Task<(byte Type, byte[] Body)> NextFrame(DirectLane.Session s, DirectChannel chan, CancellationToken ct)
    {
        var got = new TaskCompletionSource<(byte, byte[])>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = DirectLane.ReadFramesAsync(s, chan, (t, b) => got.TrySetResult((t, b)), _ => { }, ct);
        return got.Task;
    }

    [Fact]
    public async Task TwoIdentitiesOpenAPinnedLaneOverLoopbackAndExchangeFrames()
    {
        using var cts = new CancellationTokenSource(20_000);
        var (dialed, listened) = await OpenAsync(DirectLane.LaneData, Nonce, _agent.PubSpki, _viewer.PubSpki, cts.Token);
        Assert.NotNull(dialed);
        var agentEnd = await listened.WaitAsync(cts.Token);
        Assert.Equal(DirectLane.LaneData, agentEnd.Lane);

        var agentChan = new DirectChannel { Tag = "data" };
        var viewerChan = new DirectChannel { Tag = "data" };
        agentChan.SetUp(agentEnd.Stream, "LAN", agentEnd.PeerAddr, true);
        viewerChan.SetUp(dialed!.Stream, "LAN", dialed.PeerAddr, true);
        var atViewer = NextFrame(dialed, viewerChan, cts.Token);
        var atAgent = NextFrame(agentEnd, agentChan, cts.Token);

        var screen = new byte[100_000];
        new Random(7).NextBytes(screen);
        Assert.True(agentChan.TryWriteFrame(13, screen, screen.Length, Log));
        Assert.True(viewerChan.TryWriteFrame(9, "RC_CHAT|hi"u8.ToArray(), 10, Log));

        var (t1, b1) = await atViewer.WaitAsync(cts.Token);
        Assert.Equal(13, t1);
        Assert.Equal(screen, b1);
        var (t2, b2) = await atAgent.WaitAsync(cts.Token);
        Assert.Equal(9, t2);
        Assert.Equal("RC_CHAT|hi"u8.ToArray(), b2);
        Assert.Equal(5 + screen.Length, agentChan.BytesSent);
        cts.Cancel();
    }

    [Theory]
    [InlineData("nonce", "bad/absent nonce")]             // wrong nonce: the listener drops the dial
    [InlineData("dialer-pin", "pin mismatch")]            // the dialer meets an unexpected key
    [InlineData("listener-pin", "NOT the bridge peer")]   // the listener meets an unexpected key
    [InlineData("impostor", "key mismatch")]              // the dialer shows the pinned key but cannot sign with it
    public async Task AWrongNonceOrPeerKeyIsRefused(string wrong, string logged)
    {
        using var cts = new CancellationTokenSource(20_000);
        var (dialed, listened) = await OpenAsync(DirectLane.LaneData, wrong == "nonce" ? "n-other" : Nonce,
            wrong == "dialer-pin" ? _stranger.PubSpki : _agent.PubSpki,
            wrong == "listener-pin" ? _stranger.PubSpki : _viewer.PubSpki, cts.Token,
            wrong == "impostor" ? new PeerAuth.Identity { SigningKey = _stranger.SigningKey, PubSpki = _viewer.PubSpki } : _viewer);
        for (var i = 0; i < 100 && !Logged(logged); i++) await Task.Delay(50);
        Assert.True(Logged(logged));
        Assert.False(dialed != null && listened.IsCompleted, "a lane came up on both sides");
        cts.Cancel();
    }

    [Fact]
    public async Task TheLaneCarriesOnlyCiphertextAndRefusesAReplayedRecord()
    {
        using var cts = new CancellationTokenSource(20_000);
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var viewerTcp = new System.Net.Sockets.TcpClient();
        await viewerTcp.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, cts.Token);
        using var agentTcp = await listener.AcceptTcpClientAsync(cts.Token);
        listener.Stop();
        var agentRaw = agentTcp.GetStream();
        var viewerRaw = viewerTcp.GetStream();
        var agentAuth = PeerAuth.HandshakeAsync(agentRaw, true, _agent, CaRoot, Log, cts.Token);
        var viewerAuth = await PeerAuth.HandshakeAsync(viewerRaw, false, _viewer, CaRoot, Log, cts.Token);
        var agentEnc = (await agentAuth).Stream;
        Assert.Equal(_agent.PubSpki, viewerAuth.PeerPubSpki);

        var secret = "RC_CLIPTEXT|hunter2"u8.ToArray();
        agentEnc.Write(secret, 0, secret.Length);
        var record = new byte[4 + secret.Length + 16];
        await viewerRaw.ReadExactlyAsync(record, cts.Token);
        Assert.DoesNotContain("hunter2", System.Text.Encoding.ASCII.GetString(record));

        var got = new byte[secret.Length];
        agentRaw.Write(record);
        await viewerAuth.Stream.ReadExactlyAsync(got, cts.Token);
        Assert.Equal(secret, got);
        agentRaw.Write(record);   // the same record again: its sequence number is spent
        await Assert.ThrowsAsync<IOException>(async () => await viewerAuth.Stream.ReadExactlyAsync(got, cts.Token));
    }

    [Fact]
    public async Task ADroppedCarrierTakesEveryMuxLaneDownAndDirectChannelsReportsIt()
    {
        using var cts = new CancellationTokenSource(20_000);
        DirectChannels.ResetForNewSession();
        var (dialed, listened) = await OpenAsync(DirectLane.LaneMuxTag, Nonce, _agent.PubSpki, _viewer.PubSpki, cts.Token);
        var agentEnd = await listened.WaitAsync(cts.Token);
        var arrived = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var run = DirectLane.RunMuxLanesAsync(agentEnd, tag => tag == DirectLane.LaneFile ? (_, b) => arrived.TrySetResult(b) : null,
            Log, cts.Token);

        using var viewerMux = new MuxConnection(dialed!.Stream, LaneMux.Specs);
        viewerMux.Start();
        viewerMux.Stream(LaneMux.IdFor(DirectLane.LaneFile)).Write(new byte[] { 10, 3, 0, 0, 0, 1, 2, 3 }, 0, 8);
        Assert.Equal(new byte[] { 1, 2, 3 }, await arrived.Task.WaitAsync(cts.Token));
        Assert.True(DirectChannels.Data.Up && DirectChannels.Audio.Up && DirectChannels.File.Up);

        dialed.Tcp.Close();
        await run.WaitAsync(cts.Token);

        Assert.False(DirectChannels.AnyLaneUp);
        foreach (var chan in new[] { DirectChannels.Data, DirectChannels.Audio, DirectChannels.File })
            Assert.Equal(1, chan.DownCount);
        Assert.All(Link.Snapshot().Lanes.Where(l => l.Tag is "data" or "audio" or "file"), l => Assert.False(l.Up));
        Assert.True(Logged("lanes are down together"));
        Assert.False(DirectChannels.Data.TryWriteFrame(2, new byte[1], 1, Log));
    }

    /// <summary>A session over loopback whose lanes come up through <see cref="SessionLanes"/>: the
    /// test plays the viewer (MUX in its caps, RC_LANE_KEY, the mux dial to the offered listener).</summary>
    private async Task<(SessionTransport Tx, NetworkStream ViewerBridge, DirectLane.Session Lane, MuxConnection ViewerMux)> OpenSessionAsync(CancellationToken ct)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var viewerTcp = new TcpClient();
        await viewerTcp.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port, ct);
        var bridge = (await l.AcceptTcpClientAsync(ct)).GetStream();
        l.Stop();
        var viewerBridge = viewerTcp.GetStream();
        viewerBridge.ReadTimeout = 10_000;
        DirectChannels.ResetForNewSession();
        var tx = new SessionTransport(() => bridge, new object(), Log);
        var lanes = new SessionLanes(() => _agent, CaRoot, "127.0.0.1", 1, c => tx.SendCommand(c), (_, _) => { }, Log);
        _ = lanes.RunAsync(ct);
        DirectChannels.NoteOperatorOffersMux(true);

        Assert.True(SessionFrames.TryRead(viewerBridge, out var type, out var body));
        var offer = System.Text.Encoding.ASCII.GetString(body).Split('|');   // RC_LANE_OFFER|nonce|key|port|ips
        Assert.Equal((byte)9, type);
        Assert.Equal("RC_LANE_OFFER", offer[0]);
        lanes.NoteViewerKey(Convert.ToBase64String(_viewer.PubSpki));
        var lane = await DirectLane.DialLaneAsync(DirectLane.LaneMuxTag,
            offer[4].Split(',').Select(ip => new DirectLane.Candidate(ip, false)).ToList(), int.Parse(offer[3]),
            offer[1], _viewer, CaRoot, Convert.FromBase64String(offer[2]), Log, ct);
        Assert.NotNull(lane);
        var mux = new MuxConnection(lane!.Stream, LaneMux.Specs);
        mux.Start();
        Assert.True(SpinWait.SpinUntil(() => DirectChannels.Data.Up && DirectChannels.File.Up, 10_000), "the mux lanes did not come up");
        return (tx, viewerBridge, lane, mux);
    }

    [Fact]
    public async Task ASessionsFramesRideTheMuxLaneAndReturnToTheBridgeWhenItDrops()
    {
        using var cts = new CancellationTokenSource(30_000);
        var (tx, viewerBridge, lane, mux) = await OpenSessionAsync(cts.Token);

        Assert.True(tx.Send(13, new byte[] { 1, 2, 3 }, 3));
        var got = new byte[8];
        await mux.Stream(LaneMux.IdFor(DirectLane.LaneData)).ReadExactlyAsync(got, cts.Token);
        Assert.Equal(new byte[] { 13, 3, 0, 0, 0, 1, 2, 3 }, got);
        Assert.Equal(DirectChannels.Phase.Up, DirectChannels.State);

        lane.Tcp.Close();
        Assert.True(SpinWait.SpinUntil(() => !DirectChannels.AnyLaneUp, 10_000), "the lanes stayed up");
        Assert.True(tx.Send(13, new byte[] { 4, 5 }, 2));
        Assert.True(SessionFrames.TryRead(viewerBridge, out var type, out var body));
        Assert.Equal(13, type);
        Assert.Equal(new byte[] { 4, 5 }, body);
        Assert.True(SpinWait.SpinUntil(() => DirectChannels.State == DirectChannels.Phase.Down, 5_000));
        Assert.True(Logged("lane dropped"));
        cts.Cancel();
    }

    [Fact]
    public async Task AFileTransferPinnedToALaneThatDropsIsAborted()
    {
        using var cts = new CancellationTokenSource(30_000);
        var (tx, _, lane, _) = await OpenSessionAsync(cts.Token);
        DirectChannels.EnterFileTransfer();
        try
        {
            Assert.Equal(DirectChannels.FileRoute.MustUseLane, DirectChannels.FileEnvelopeRoute());
            Assert.True(tx.Send(10, new byte[] { 7 }, 1));
            Assert.Equal(6, DirectChannels.File.BytesSent);

            lane.Tcp.Close();
            Assert.True(SpinWait.SpinUntil(() => !DirectChannels.File.Up, 10_000), "the file lane stayed up");
            Assert.Equal(DirectChannels.FileRoute.TransportGone, DirectChannels.FileEnvelopeRoute());
            var ex = Assert.Throws<IOException>(() => tx.Send(10, new byte[] { 8 }, 1));
            Assert.Contains("changed under a transfer", ex.Message);
            Assert.Equal(DirectChannels.FileRoute.MustUseBridge, DirectChannels.FileEnvelopeRoute());
        }
        finally { DirectChannels.ExitFileTransfer(); }
        cts.Cancel();

        DirectChannels.EnterFileTransfer();
        DirectChannels.ResetForNewSession();   // the session ends under the transfer, which exits later
        DirectChannels.ExitFileTransfer();
        Assert.True(DirectChannels.FileTransferIdle);
    }
}
