using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using DorriDor;
using PriviRen.RC.Direct;
using PriviRen.RC.Transport;
using Xunit;

namespace PriviRen.RC.Tests;

/// <summary>Viewer sessions over loopback, against the agent the tray stand-in started.</summary>
[Collection(TrayStandIn.Collection)]
public class SessionTests
{
    private readonly TrayStandIn _tray;

    public SessionTests(TrayStandIn tray)
    {
        _tray = tray;
        _tray.Control("RC-ENABLE");
        _tray.Expect("DDC-RC-ACCEPT/1", "STATE: on");
    }

    /// <summary>The viewer's end of one session: it listens, DDC dials it, and its frames are queued.</summary>
    private sealed class ViewerEnd : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly BlockingCollection<(byte Type, string Text)> _frames = new();
        private readonly NetworkStream _s;
        private readonly SessionTransport _tx;
        private readonly Task _reader;

        public readonly int Port;

        public ViewerEnd(Action<int> wake)
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            wake(Port);
            var accept = _listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(10000), "DDC did not dial the viewer");
            _s = accept.Result.GetStream();
            _tx = new SessionTransport(() => _s, new object(), _ => { });
            _reader = Task.Run(() =>
            {
                try
                {
                    while (SessionFrames.TryRead(_s, out byte type, out byte[] body))
                        _frames.Add((type, Encoding.UTF8.GetString(body)));
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
                _frames.CompleteAdding();
            });
            Assert.StartsWith("RC_XFER_ALLOWED|", Next(f => f.Type == 9).Text);
        }

        public ViewerEnd() : this(port => HeadlessContext.DialViewer("127.0.0.1", port, "test")) { }

        public void Send(string cmd) => Assert.True(_tx.SendCommand(cmd));

        public void Keepalive() => Assert.True(_tx.Send(RcPacket.KeepaliveFromDdr, Array.Empty<byte>(), 0));

        /// <summary>The next frame that matches, skipping others; fails after 10 s or at the end of the session.</summary>
        public (byte Type, string Text) Next(Func<(byte Type, string Text), bool> match)
        {
            var until = DateTime.UtcNow.AddSeconds(10);
            while (_frames.TryTake(out var f, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
                if (match(f)) return f;
            throw new Xunit.Sdk.XunitException("no such frame from DDC");
        }

        /// <summary>Whether DDC closes the session within <paramref name="ms"/>.</summary>
        public bool Closed(int ms) => _reader.Wait(ms);

        public void Dispose()
        {
            _s.Dispose();
            _listener.Stop();
            Assert.True(SpinWait.SpinUntil(() => HeadlessContext._activeDdrStream == null, 10000), "the session did not end");
        }
    }

    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    /// <summary>What the stand-in viewer sends to wake DDC: DDMS-WAKE/1 signed with the serial.</summary>
    private static void Wake(int port)
    {
        string body = $"DDMS-WAKE/1\nTARGET: {Environment.MachineName}\nDDR-ADDR: 127.0.0.1\nDDR-PORT: {port}\nTS: {DateTime.UtcNow.Ticks}\n";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("TEST-SERIAL"));
        byte[] b = Encoding.UTF8.GetBytes(body + "HMAC: " + BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(body))).Replace("-", "") + "\n");
        using var udp = new UdpClient();
        udp.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, LanDiscovery.DiscoveryPort));
    }

    [Fact]
    public async Task AWakeUpBringsASessionThatCarriesCapsHeartbeatsChatAndClipboardUntilTheViewerSaysGoodbye()
    {
        using var viewer = new ViewerEnd(Wake);
        _tray.Expect("DDC-RC-STATE/1", "STATE: active\nTECH-ID: 127.0.0.1:" + viewer.Port);
        Assert.Equal(LinkPhase.SessionLive, Link.Phase);
        Assert.True(File.Exists(TrayStandIn.StateFile("LastTarget.json")));

        viewer.Send(SessionCaps.Format(SessionCaps.ProtocolCurrent, new[] { "screen", "chat" }, mux: true));
        Assert.True(SpinWait.SpinUntil(() => Link.Snapshot().CapsProtocol == SessionCaps.ProtocolCurrent, 5000), "the caps were not taken");
        Assert.Equal(new[] { "chat", "screen" }, Link.Snapshot().CapsChannels.Split(',').OrderBy(c => c));
        Assert.True(await DirectChannels.OperatorOffersMuxAsync(0, default));
        viewer.Next(f => f.Type == 4);

        viewer.Send("RC_CHAT|" + B64("hello from the technician"));
        _tray.Expect("DDC-CHAT/1", "TEXT: " + B64("hello from the technician"));
        _tray.Control("RC-CHAT", B64("hi back"));
        viewer.Next(f => f.Text == "RC_CHAT|" + B64("hi back"));
        viewer.Send("RC_CLIPTEXT|" + B64("copied text"));
        _tray.Expect("DDC-SET-CLIPBOARD-TEXT/1", "TEXT: " + B64("copied text"));

        viewer.Send("RC_PEER_BYE|done");
        Assert.True(viewer.Closed(10000), "DDC did not close the session after the viewer's goodbye");
        _tray.Expect("DDC-RC-STATE/1", "STATE: idle");
        Assert.NotEqual(LinkPhase.SessionLive, Link.Phase);
        Assert.False(File.Exists(TrayStandIn.StateFile("LastTarget.json")));
    }

    [Fact]
    public void TheCustomerDisconnectingSaysGoodbyeToTheViewer()
    {
        using var viewer = new ViewerEnd();
        _tray.Control("RC-DISCONNECT");
        viewer.Next(f => f.Text == "RC_PEER_BYE|customer-disconnect");
        Assert.True(viewer.Closed(10000));
        _tray.Expect("DDC-RC-STATE/1", "STATE: idle");
    }

    [Fact]
    public void TheSessionsScreenSenderReachesTheViewerAndTakesItsKeyframeMonitorAndScreenRequests()
    {
        using (var viewer = new ViewerEnd())
        {
            Assert.True(SpinWait.SpinUntil(() => HeadlessContext.s_sender != null, 5000), "no screen sender with the session");
            var sender = HeadlessContext.s_sender!;
            using var picture = new System.Drawing.Bitmap(64, 48); // in place of the capture, which cannot run here

            // Each step's frame is a keyframe the request owes: an unchanged picture sends nothing (SenderTests).
            DeliverUntilAFrame(sender, picture, viewer);
            viewer.Send("RC_KEYFRAME");
            DeliverUntilAFrame(sender, picture, viewer);
            viewer.Send("RC_MONITOR|1");
            DeliverUntilAFrame(sender, picture, viewer);
            viewer.Send("RC_SCREEN_WANTED|0");
            Thread.Sleep(300); // the capture thread takes the pause on a tick
            viewer.Send("RC_SCREEN_WANTED|1");
            DeliverUntilAFrame(sender, picture, viewer);

            viewer.Next(f => f.Type == 4); // the session runs on without a captured picture
            viewer.Send("RC_PEER_BYE|done");
            Assert.True(viewer.Closed(10000));
        }
        Assert.Null(HeadlessContext.s_sender);
    }

    /// <summary>Hands the sender the picture every 50 ms until a block frame reaches the viewer.</summary>
    private static void DeliverUntilAFrame(DorriDor.Capture.ScreenSender sender, System.Drawing.Bitmap picture, ViewerEnd viewer)
    {
        using var stop = new CancellationTokenSource();
        var pump = Task.Run(() =>
        {
            while (!stop.IsCancellationRequested)
            {
                sender.Deliver(picture);
                Thread.Sleep(50);
            }
        });
        try { viewer.Next(f => f.Type == 13); }
        finally
        {
            stop.Cancel();
            pump.Wait();
        }
    }

    [Theory]
    [InlineData(21, 21, true)]   // nothing on any path for PeerGoneMs
    [InlineData(30, 0, false)]   // the session socket is quiet but a direct lane speaks
    [InlineData(46, 0, true)]    // the session socket quiet past the backstop
    public void TheWatchdogDropsAViewerThatWentSilent(int socketSilentS, int laneSilentS, bool dropped)
    {
        using var viewer = new ViewerEnd();
        long now = MonoClock.Ticks;
        Interlocked.Exchange(ref DirectChannels.Data.LastRxTicks, now - TimeSpan.FromSeconds(laneSilentS).Ticks);
        Interlocked.Exchange(ref HeadlessContext.s_lastViewerRxTicks, now - TimeSpan.FromSeconds(socketSilentS).Ticks);
        Assert.Equal(dropped, viewer.Closed(2500));
        if (dropped) return;
        viewer.Keepalive();
        Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref HeadlessContext.s_lastViewerRxTicks) > now, 5000), "the keepalive was not taken");
        viewer.Send("RC_PEER_BYE|done");
        Assert.True(viewer.Closed(10000));
    }

    [Fact]
    public void NoSessionIsDialledWhileRemoteControlIsOffOrAnotherRuns()
    {
        var other = new TcpListener(IPAddress.Loopback, 0);
        other.Start();
        int port = ((IPEndPoint)other.LocalEndpoint).Port;
        using (new ViewerEnd())
        {
            HeadlessContext.DialViewer("127.0.0.1", port, "test");
            Thread.Sleep(1500);
            Assert.False(other.Pending());
        }
        _tray.Control("RC-DISABLE");
        _tray.Expect("DDC-RC-ACCEPT/1", "STATE: off");
        HeadlessContext.DialViewer("127.0.0.1", port, "test");
        Thread.Sleep(1500);
        Assert.False(other.Pending());
        _tray.Control("RC-ENABLE");
        _tray.Expect("DDC-RC-ACCEPT/1", "STATE: on");
        other.Stop();
    }
}
