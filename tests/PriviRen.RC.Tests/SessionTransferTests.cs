using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DorriDor;
using PriviRen.RC.Fs;
using PriviRen.RC.Transfer;
using PriviRen.RC.Transport;
using Xunit;

namespace PriviRen.RC.Tests;

/// <summary>Remote files through a viewer session over loopback, against the agent the tray stand-in started.</summary>
[Collection(TrayStandIn.Collection)]
public sealed class SessionTransferTests : IDisposable
{
    private readonly TrayStandIn _tray;
    private readonly string _root = Path.Combine(Path.GetTempPath(), "rc-sxfer-" + Guid.NewGuid().ToString("N"));

    public SessionTransferTests(TrayStandIn tray)
    {
        _tray = tray;
        _tray.Control("RC-ENABLE");
        _tray.Expect("DDC-RC-ACCEPT/1", "STATE: on");
        _tray.Control("SET-XFER-ALLOWED", "1");   // other tests turn transfers off
        _tray.Expect("DDC-PW-STATE/1", "XFER-ALLOWED: 1");
        Directory.CreateDirectory(_root);
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch { }
    }

    /// <summary>The viewer's end: DDC dials it; its commands are queued and its transfer frames go
    /// to its own <see cref="TransferSession"/>, as the stand-in viewer's do.</summary>
    private sealed class Viewer : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly BlockingCollection<string> _cmds = new();
        private readonly NetworkStream _s;
        private readonly SessionTransport _tx;
        public readonly TransferSession Xfer;
        public volatile int OfferId;

        public Viewer()
        {
            _listener.Start();
            HeadlessContext.DialViewer("127.0.0.1", ((IPEndPoint)_listener.LocalEndpoint).Port, "test");
            var accept = _listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(10000), "DDC did not dial the viewer");
            _s = accept.Result.GetStream();
            _tx = new SessionTransport(() => _s, new object(), _ => { });
            Xfer = new TransferSession(b => _tx.Send(10, b, b.Length), null);
            Task.Run(() =>
            {
                try
                {
                    while (SessionFrames.TryRead(_s, out byte type, out byte[] body))
                    {
                        if (type == 9) _cmds.Add(Encoding.UTF8.GetString(body));
                        if (type != 10) continue;
                        if (TransferChannel.LooksLikeOffer(body)) OfferId = TransferProtocol.PeekTransferId(body);
                        Xfer.PushInbound(body);
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            });
        }

        public void Send(string cmd) => Assert.True(_tx.SendCommand(cmd));

        /// <summary>The next command from DDC that starts with <paramref name="prefix"/>; fails after 10 s.</summary>
        public string Next(string prefix)
        {
            var until = DateTime.UtcNow.AddSeconds(10);
            while (_cmds.TryTake(out var c, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
                if (c.StartsWith(prefix, StringComparison.Ordinal)) return c;
            throw new Xunit.Sdk.XunitException($"no {prefix} from DDC");
        }

        /// <summary>Ask DDC for <paramref name="path"/> (RC_FS_PULL + RC_FS_PULL_GO), received into
        /// <paramref name="saveDir"/>; <paramref name="progress"/> sees the receive's bytes.</summary>
        public Task<List<string>> Pull(string path, string saveDir, Action<long>? progress = null)
        {
            var got = new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
            Xfer.ReceiveHandler = async (ch, ct) =>
                got.TrySetResult(await TransferEngine.ReceiveAsync(ch.Rx, ch.Tx, saveDir, (_, done, _) => progress?.Invoke(done), ct: ct));
            Send($"RC_FS_PULL|7|0|{Convert.ToBase64String(FsBrowseProtocol.PackPaths(new[] { path }, 0, out _))}");
            Send("RC_FS_PULL_GO|7|1");
            return got.Task;
        }

        public void Dispose()
        {
            _s.Dispose();
            _listener.Stop();
            Xfer.Dispose();
            Assert.True(SpinWait.SpinUntil(() => HeadlessContext._activeDdrStream == null, 10000), "the session did not end");
        }
    }

    private string Put(string rel, int size, int seed = 1) => TransferTests.PutFile(_root, rel, size, seed);

    /// <summary>Push <paramref name="path"/> from the viewer: true when DDC confirmed every file.</summary>
    private static Task<bool> Push(Viewer v, string path, Action<int>? id = null, string? destPath = null,
                                   Action<string>? refused = null, Func<bool>? paused = null, Action<long>? progress = null)
    {
        var inv = TransferWalk.Walk(new[] { path }, null, null, default).ToList();
        bool ok = false;
        return v.Xfer.TryRunSendAsync(async (ch, xid, ct) =>
        {
            id?.Invoke(xid);
            ok = await TransferEngine.SendAsync(ch.Tx, ch.Rx, inv, (_, sent, _) => progress?.Invoke(sent), ct: ct,
                contentHash: true, pauseRequested: paused, destFolderToken: destPath, destIsPath: destPath != null,
                transferId: xid, refusalReason: refused);
        }).ContinueWith(t => t.Result && ok);
    }

    private static async Task<T> Within<T>(Task<T> t)
    {
        Assert.True(await Task.WhenAny(t, Task.Delay(30000)) == t, "timed out");
        return await t;
    }

    [Fact]
    public async Task APushedFolderLandsInTheInboxAndAPulledFileComesBackByteIdentical()
    {
        string label = "Tree-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Put(label + "/a.txt", 10);
        string b = Put(label + "/sub/b.bin", 300_000, 2);
        Put(label + "/sub/deeper/c.dat", 70_000, 3);
        Put(label + "/empty.txt", 0);
        string inbox = Path.Combine(HeadlessContext.s_dducDownloads!, "PriviRen", "RC");
        string? landed = null;
        try
        {
            using var v = new Viewer();
            Assert.True(await Within(Push(v, Path.Combine(_root, "src", label))));
            landed = Directory.GetDirectories(inbox, label, SearchOption.AllDirectories).Single();
            TransferTests.AssertSameTree(Path.Combine(_root, "src", label), landed);

            string back = Path.Combine(_root, "back");
            Assert.Equal(new[] { Path.Combine(back, "b.bin") }, await Within(v.Pull(b, back)));
            Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(Path.Combine(back, "b.bin")));
        }
        finally { if (landed != null) Directory.Delete(Path.GetDirectoryName(landed)!, true); }
    }

    [Fact]
    public async Task TransfersAreRefusedWhileTheCustomerHasThemTurnedOff()
    {
        string file = Put("x.txt", 100);
        var v = new Viewer();
        try
        {
            _tray.Control("SET-XFER-ALLOWED", "0");
            v.Next("RC_XFER_ALLOWED|0");
            string? why = null;
            Assert.False(await Within(Push(v, file, refused: r => why = r)));
            Assert.StartsWith("file transfers are turned off on that computer", why);

            v.Send($"RC_FS_PULL|3|0|{Convert.ToBase64String(FsBrowseProtocol.PackPaths(new[] { file }, 0, out _))}");
            v.Send("RC_FS_PULL_GO|3|1");
            Assert.StartsWith("RC_PULL_NONE_WHY|OFF|file transfers are turned off on that computer — ", v.Next("RC_PULL_NONE_WHY|"));
            Assert.Equal("RC_PULL_NONE", v.Next("RC_PULL_NONE"));
        }
        finally
        {
            v.Dispose();   // allowing transfers again is refused during a session
            _tray.Control("SET-XFER-ALLOWED", "1");
        }
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(false, true)]   // the viewer holds its push, then cancels it with RC_XFER_CTRL
    [InlineData(true, false)]
    [InlineData(true, true)]    // the viewer cancels DDC's send with RC_XFER_CTRL
    public async Task TheTrayFollowsOneTransferFromStartToDoneOrFail(bool pull, bool cancel)
    {
        string file = Put("big.bin", 2 << 20);
        string save = Path.Combine(_root, "in");
        Directory.CreateDirectory(save);
        _tray.Control("GET-TRUSTLIST");   // drops the frames before this transfer
        using var v = new Viewer();
        int id = 0;
        long bytes = 0;
        var held = new ManualResetEventSlim();
        var release = new ManualResetEventSlim(!cancel);
        void Progress(long done)
        {
            Interlocked.Exchange(ref bytes, done);
            if (!pull || release.IsSet) return;
            held.Set();
            release.Wait(10000);   // the viewer stops writing, so DDC still waits for its answer
        }
        Task done = pull
            ? v.Pull(file, save, Progress)
            : Push(v, file, i => id = i, save, paused: () => cancel && Interlocked.Read(ref bytes) >= 1 << 20,
                   progress: done => { Progress(done); if (done >= 1 << 20) held.Set(); });

        string start = _tray.Expect("DDC-XFER-STATE/1", "PHASE: start\nDIR: " + (pull ? "up" : "down"));
        Assert.Contains("FILES-TOTAL: 1\nCUR-FILE: big.bin\n", start);
        if (cancel)
        {
            Assert.True(held.Wait(10000), "the transfer did not get going");
            v.Send(XferControl.Format(XferVerb.Cancel, pull ? v.OfferId : id, "test"));
        }
        string end = _tray.Expect("DDC-XFER-STATE/1", "PHASE: " + (cancel ? "fail" : "done"));
        release.Set();
        Assert.Contains("FILES-DONE: " + (cancel ? 0 : 1), end);
        Assert.Contains("RESERVE: ", end);
        await Within(done.ContinueWith(_ => 0));
        if (!pull) Assert.Equal(cancel ? 0 : 1, Directory.GetFiles(save).Length);   // a cancelled file leaves no part behind
    }
}
