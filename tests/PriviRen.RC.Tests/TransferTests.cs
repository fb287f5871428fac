using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using DorriDor;
using PriviRen.RC.Fs;
using PriviRen.RC.Transfer;
using Xunit;

namespace PriviRen.RC.Tests;

public sealed class TransferTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "rc-xfer-" + Guid.NewGuid().ToString("N"));
    private readonly TransferSession _a, _b;   // _a sends, _b receives

    public TransferTests()
    {
        Directory.CreateDirectory(_root);
        TransferSession? a = null, b = null;
        a = new TransferSession(f => b!.PushInbound(f), null);
        b = new TransferSession(f => a!.PushInbound(f), null);
        _a = a; _b = b;
    }

    public void Dispose()
    {
        _a.Dispose(); _b.Dispose();
        try { Directory.Delete(_root, true); } catch { }
    }

    private string Put(string rel, int size, int seed = 1) => PutFile(_root, rel, size, seed);

    /// <summary>Write <paramref name="size"/> seeded random bytes to <c>&lt;root&gt;/src/&lt;rel&gt;</c>.</summary>
    internal static string PutFile(string root, string rel, int size, int seed)
    {
        string p = Path.Combine(root, "src", rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        var data = new byte[size];
        new Random(seed).NextBytes(data);
        File.WriteAllBytes(p, data);
        return p;
    }

    private static List<FileEntry> Walk(string dir) => TransferWalk.Walk(new[] { dir }, null, null, default).ToList();

    /// <summary>What the receiving end saw, filled by its callbacks.</summary>
    private sealed class Inbox
    {
        public readonly TaskCompletionSource<IList<string>> Completed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<bool> Ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public volatile bool PeerAborted, PausedStop;
        public long Bytes;
        public (int ok, int bad) Verify = (-1, -1);
    }

    private Inbox Receive(string saveDir, Func<int, string, string?>? gate = null, long minFree = 0,
                          Func<int, long, Task<bool>>? consent = null, Func<bool>? beforeVerify = null)
    {
        var r = new Inbox();
        _b.ReceiveHandler = async (ch, ct) =>
        {
            await TransferEngine.ReceiveAsync(ch.Rx, ch.Tx, saveDir, ct: ct,
                progress: (_, done, _) => Interlocked.Exchange(ref r.Bytes, done),
                onCompleted: p => r.Completed.TrySetResult(p), admissionGate: gate, minFreeBytes: minFree,
                consent: consent, peerStillConnected: beforeVerify, verifyResult: (ok, bad) => r.Verify = (ok, bad),
                onPeerAbort: () => r.PeerAborted = true, onPausedStop: () => r.PausedStop = true);
            r.Ended.TrySetResult(true);
        };
        return r;
    }

    private async Task<bool> Send(IList<FileEntry> inv, Action<int, bool, string>? fileResult = null,
        Action<string>? refused = null, Func<bool>? paused = null, Action<int, long, long>? progress = null,
        bool verify = false, TransferSpool? growing = null)
    {
        bool ok = false;
        Assert.True(await Within(_a.TryRunSendAsync(async (ch, id, ct) =>
            ok = await TransferEngine.SendAsync(ch.Tx, ch.Rx, inv, progress, ct: ct, fileResult: fileResult,
                contentHash: true, verifyAfter: verify, pauseRequested: paused, transferId: id,
                growing: growing, refusalReason: refused)), 30));
        return ok;
    }

    private static async Task<T> Within<T>(Task<T> t, int seconds)
    {
        Assert.True(await Task.WhenAny(t, Task.Delay(seconds * 1000)) == t, "timed out");
        return await t;
    }

    internal static void AssertSameTree(string src, string dst)
    {
        var want = Directory.GetFiles(src, "*", SearchOption.AllDirectories).Select(f => f.Substring(src.Length)).OrderBy(f => f).ToList();
        var got = Directory.GetFiles(dst, "*", SearchOption.AllDirectories).Select(f => f.Substring(dst.Length)).OrderBy(f => f).ToList();
        Assert.Equal(want, got);
        foreach (var f in want) Assert.Equal(File.ReadAllBytes(src + f), File.ReadAllBytes(dst + f));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]   // sending while the walk is still filling the spool
    public async Task FolderTreeArrivesByteIdentical(bool growing)
    {
        Put("Tree/a.txt", 10);
        Put("Tree/sub/b.bin", 200_000, 2);
        Put("Tree/sub/deeper/c.dat", 70_000, 3);
        Put("Tree/empty.txt", 0);
        string save = Path.Combine(_root, "in");
        var inbox = Receive(save);
        var results = new ConcurrentDictionary<int, bool>();

        IList<FileEntry> inv = Walk(Path.Combine(_root, "src", "Tree"));
        TransferSpool? spool = null;
        if (growing)
        {
            spool = new TransferSpool(1, TransferDirection.CustomerToOperator);
            var walked = inv;
            _ = Task.Run(async () => { foreach (var e in walked) { spool.Add(e); await Task.Delay(20); } spool.CompleteWalk(); });
            inv = spool;
        }

        Assert.True(await Send(inv, (i, ok, _) => results[i] = ok, growing: spool));
        Assert.Equal(4, (await Within(inbox.Completed.Task, 10)).Count);
        Assert.Equal(4, results.Count(kv => kv.Value));
        AssertSameTree(Path.Combine(_root, "src"), save);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]   // the spool is closed instead
    public async Task EveryReaderWaitingOnTheSpoolWakesWhenTheWalkEnds(bool dispose)
    {
        var spool = new TransferSpool(1, TransferDirection.CustomerToOperator);
        var takes = Enumerable.Range(0, 3).Select(_ => spool.TakeAsync()).ToList();
        var counts = Enumerable.Range(0, 2).Select(_ => spool.WaitForCountAsync(1)).ToList();
        if (dispose) spool.Dispose(); else spool.CompleteWalk();
        Assert.All(await Within(Task.WhenAll(takes), 5), t => Assert.Equal(TakeStatus.Drained, t.Status));
        Assert.Equal(new[] { 0, 0 }, await Within(Task.WhenAll(counts), 5));
    }

    [Theory]
    [InlineData("gate", "file transfers are turned off on that computer")]
    [InlineData("consent", "the person at that computer declined the transfer")]
    [InlineData("space", "not enough free space on that computer")]
    public async Task RefusedOfferReachesTheSenderWithItsReason(string how, string reason)
    {
        Put("one.txt", 100);
        string save = Path.Combine(_root, "in");
        var inbox = Receive(save,
            gate: how == "gate" ? (_, _) => reason : null,
            consent: how == "consent" ? (_, _) => Task.FromResult(false) : null,
            minFree: how == "space" ? long.MaxValue / 4 : 0);
        string? heard = null;

        Assert.False(await Send(Walk(Path.Combine(_root, "src", "one.txt")), refused: r => heard = r));
        Assert.StartsWith(reason, heard);
        await Within(inbox.Ended.Task, 5);
        Assert.False(Directory.Exists(save));
    }

    // The control lines go through XferControl and the gate, as the viewer's commands do.
    private Action<string> Controls(int jobId, StrongBox<bool> paused)
    {
        var gate = new XferControlGate();
        Assert.True(gate.TryBeginJob(jobId));
        return line =>
        {
            Assert.True(XferControl.TryParse(line, out var cmd));
            if (gate.Decide(cmd) != XferControlAction.Act) return;
            if (cmd.Verb == XferVerb.Cancel) _a.BeginCancel();
            else paused.Value = cmd.Verb != XferVerb.Resume;
        };
    }

    [Fact]
    public async Task PauseHoldsTheTransferAndResumeFinishesIt()
    {
        Put("big.bin", 1_000_000);
        var paused = new StrongBox<bool>();
        var control = Controls(5, paused);
        var inbox = Receive(Path.Combine(_root, "in"));
        int first = 0;

        Task<bool> send = Send(Walk(Path.Combine(_root, "src", "big.bin")), paused: () => paused.Value,
            progress: (_, _, _) => { if (Interlocked.Exchange(ref first, 1) == 0) control(XferControl.Format(XferVerb.Pause, 5)); });
        long held = -1;
        for (int i = 0; i < 50 && (held <= 0 || held != Interlocked.Read(ref inbox.Bytes)); i++)
        {
            held = Interlocked.Read(ref inbox.Bytes);   // what was in flight at the pause lands, then nothing more
            await Task.Delay(300);
        }
        control(XferControl.Format(XferVerb.Cancel, 6, "another job"));   // not this job: remembered, not acted on
        await Task.Delay(300);
        Assert.Equal(held, Interlocked.Read(ref inbox.Bytes));
        Assert.True(held < 1_000_000);

        control(XferControl.Format(XferVerb.Resume, 5));
        Assert.True(await send);
        AssertSameTree(Path.Combine(_root, "src"), Path.Combine(_root, "in"));
    }

    [Fact]
    public async Task ThePipeStaysWithTheTransferThatHoldsItNow()
    {
        var s = new TransferSession(_ => { }, null);
        var oldMayEnd = new TaskCompletionSource<bool>();
        Task<bool> old = s.TryRunSendAsync(async (_, _, _) => await oldMayEnd.Task);
        s.ResetForNewSession();
        var newMayEnd = new TaskCompletionSource<bool>();
        Task<bool> next = s.TryRunSendAsync(async (_, _, _) => await newMayEnd.Task);
        oldMayEnd.SetResult(true);
        Assert.True(await Within(old, 5));
        Assert.False(await s.TryRunSendAsync((_, _, _) => Task.CompletedTask));   // the reset transfer's end freed nothing
        newMayEnd.SetResult(true);
        Assert.True(await Within(next, 5));

        // A send that ends at once starts the offer held meanwhile; waiting for idle waits for that one.
        s.ReceiveHandler = (_, _) => Task.Delay(500);
        Assert.True(await s.TryRunSendAsync((_, _, _) => { s.PushInbound(new byte[] { 1, 0, 0, 0, 0, 7, 0, 0, 0 }); return Task.CompletedTask; }));
        Assert.True(await s.WaitForIdleAsync(5000));
    }

    [Fact]
    public async Task CancelStopsBothEndsAndLeavesNoPartFile()
    {
        Put("big.bin", 1_000_000);
        var paused = new StrongBox<bool>();
        var control = Controls(9, paused);
        string save = Path.Combine(_root, "in");
        var inbox = Receive(save);
        int first = 0;

        Task<bool> send = Send(Walk(Path.Combine(_root, "src", "big.bin")), paused: () => paused.Value,
            progress: (_, _, _) => { if (Interlocked.Exchange(ref first, 1) == 0) control(XferControl.Format(XferVerb.Pause, 9)); });
        Assert.True(SpinWait.SpinUntil(() => paused.Value, 10000), "the transfer never paused");
        await Task.Delay(300);
        control(XferControl.Format(XferVerb.Cancel, 9, "operator | changed mind"));

        Assert.False(await send);
        await Within(inbox.Ended.Task, 5);
        Assert.True(inbox.PeerAborted);
        Assert.True(inbox.PausedStop);
        Assert.Empty(Directory.GetFiles(save, "*", SearchOption.AllDirectories));
        Assert.True(await _a.WaitForIdleAsync(2000));
    }

    [Fact]
    public async Task ATransferCancelledMidFrameLeavesNothingInThePipeForTheNext()
    {
        using var s = new TransferSession(_ => { }, null);
        static byte[] Frame(byte type, int id, byte[] payload)
        {
            var ms = new MemoryStream();
            TransferProtocol.WriteFrameAsync(ms, type, payload, id, default).Wait();
            return ms.ToArray();
        }
        var headerRead = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        s.ReceiveHandler = async (ch, ct) =>
        {
            await TransferProtocol.ReadFrameAsync(ch.Rx, ct);   // the offer
            await ch.Rx.ReadAsync(new byte[9], 0, 9, ct);       // the data frame's header, not its payload
            headerRead.SetResult(true);
            await Task.Delay(Timeout.Infinite, ct);
        };
        byte[] data = new byte[4 + 100];   // file index 0, then the file's bytes
        data.AsSpan(4).Fill(0x55);
        s.PushInbound(Frame(TransferProtocol.FrameOffer, 77, new byte[8]));
        s.PushInbound(Frame(TransferProtocol.FrameData, 77, data));
        s.PushInbound(Frame(TransferProtocol.FrameData, 77, data));   // queued behind it
        await Within(headerRead.Task, 5);
        s.BeginCancel();
        Assert.True(await s.WaitForIdleAsync(5000));

        byte? answer = null;
        Assert.True(await s.TryRunSendAsync(async (ch, id, ct) =>
        {
            await TransferProtocol.WriteFrameAsync(ch.Tx, TransferProtocol.FrameOffer, new byte[8], id, ct);
            s.PushInbound(Frame(TransferProtocol.FrameAccept, id, new byte[4]));   // the far end's answer
            answer = (await TransferProtocol.ReadFrameAsync(ch.Rx, ct))?.type;
        }));
        Assert.Equal(TransferProtocol.FrameAccept, answer);
    }

    [Fact]
    public async Task VerifyAfterCatchesAFileChangedOnDisk()
    {
        Put("V/keep.txt", 5000);
        Put("V/changed.txt", 5000, 2);
        string save = Path.Combine(_root, "in");
        var inbox = Receive(save, beforeVerify: () =>
        {
            File.WriteAllText(Path.Combine(save, "V", "changed.txt"), "tampered");
            return true;
        });
        var inv = Walk(Path.Combine(_root, "src", "V"));
        int changed = inv.FindIndex(e => e.RelativePath.EndsWith("changed.txt"));
        var failures = new ConcurrentDictionary<int, string>();

        Assert.True(await Send(inv, (i, ok, why) => { if (!ok) failures[i] = why; }, verify: true));   // all sent; verify reports apart
        await Within(inbox.Ended.Task, 5);
        Assert.Equal((1, 1), inbox.Verify);
        Assert.Equal(new[] { changed }, failures.Keys);
        Assert.StartsWith("[integrity]", failures[changed]);
    }

    [Fact]
    public async Task APathLeavingTheSaveFolderIsSkippedAndTheRestArrives()
    {
        string good = Put("good.txt", 300);
        string save = Path.Combine(_root, "in");
        var inbox = Receive(save);
        var inv = new List<FileEntry>
        {
            new() { RelativePath = "../escaped.txt", SourceFullPath = good, Size = 300 },
            new() { RelativePath = "good.txt", SourceFullPath = good, Size = 300 },
        };
        var results = new ConcurrentDictionary<int, string?>();

        Assert.False(await Send(inv, (i, ok, why) => results[i] = ok ? null : why));
        await Within(inbox.Completed.Task, 5);
        Assert.NotNull(results[0]);
        Assert.Null(results[1]);
        Assert.False(File.Exists(Path.Combine(_root, "escaped.txt")));
        Assert.Equal(File.ReadAllBytes(good), File.ReadAllBytes(Path.Combine(save, "good.txt")));
    }

    [Fact]
    public async Task FramesReadWholeAndADamagedStreamIsCaught()
    {
        var ms = new MemoryStream();
        await TransferProtocol.WriteFrameAsync(ms, 1, new byte[] { 7, 8 }, 42, default);
        byte[] wire = ms.ToArray();
        Assert.True(TransferChannel.LooksLikeOffer(wire));
        Assert.Equal(42, TransferProtocol.PeekTransferId(wire));

        var fr = await TransferProtocol.ReadFrameAsync(new MemoryStream(wire), default);
        Assert.Equal((byte)1, fr!.Value.type);
        Assert.Equal(new byte[] { 7, 8 }, fr.Value.payload);
        Assert.Null(await TransferProtocol.ReadFrameAsync(new MemoryStream(wire, 0, 10), default));   // ends mid-frame

        wire[4] = 0x80;   // length turns negative
        await Assert.ThrowsAsync<InvalidDataException>(() => TransferProtocol.ReadFrameAsync(new MemoryStream(wire), default));
    }

    // ---- remote browsing ------------------------------------------------------------------

    private readonly List<string> _fsSent = new();

    private FsBrowseServer Browser(BrowseUserFolders folders)
        => new(s => { lock (_fsSent) _fsSent.Add(s); return true; }, _ => { }, () => folders);

    private async Task<(string status, List<FsEntry> entries)> Listing(int id)
    {
        for (int t = 0; t < 250; t++)
        {
            string[] lines;
            lock (_fsSent) lines = _fsSent.ToArray();
            string? end = lines.FirstOrDefault(l => l.StartsWith($"RC_FS_LS_END|{id}|"));
            if (end != null)
            {
                var entries = lines.Where(l => l.StartsWith($"RC_FS_LS_CHUNK|{id}|"))
                    .SelectMany(l => FsBrowseProtocol.ParseEntries(Convert.FromBase64String(l.Split('|')[3]))!).ToList();
                return (end.Split('|')[2], entries);
            }
            await Task.Delay(20);
        }
        throw new TimeoutException("no RC_FS_LS_END for #" + id);
    }

    [Fact]
    public async Task BrowserAnswersHelloRootsAndListings()
    {
        string home = Path.Combine(_root, "home"), docs = Path.Combine(home, "Docs");
        Directory.CreateDirectory(Path.Combine(docs, "sub"));
        File.WriteAllBytes(Path.Combine(docs, "a.txt"), new byte[123]);
        var fs = Browser(new BrowseUserFolders { UserName = "ann", UserProfile = home, Documents = docs, Desktop = Path.Combine(home, "Desktop") });

        Assert.True(fs.TryHandle("RC_FS_HELLO|1"));
        Assert.Contains("RC_FS_CAPS|1|2|7", _fsSent);
        Assert.False(fs.TryHandle("RC_XFER_CTRL|CANCEL|1|"));

        fs.TryHandle("RC_FS_ROOTS|2");
        var (status, roots) = await Listing(2);
        Assert.Equal("ok", status);
        Assert.Equal(new[] { "This PC (ann)", "Documents" }, roots.Take(2).Select(e => e.Name));   // no Desktop: it isn't there
        Assert.Equal(docs, roots[1].FullPath);

        fs.TryHandle("RC_FS_LS|3|" + FsBrowseProtocol.Enc(docs));
        var (st3, list) = await Listing(3);
        Assert.Equal("ok", st3);
        Assert.Equal(123, list.Single(e => e.Name == "a.txt").Size);
        Assert.True(list.Single(e => e.Name == "sub").IsDirectory);

        fs.TryHandle("RC_FS_LS|4|" + FsBrowseProtocol.Enc(Path.Combine(home, "gone")));
        Assert.Equal("notfound", (await Listing(4)).status);
        fs.TryHandle("RC_FS_LS|5|" + FsBrowseProtocol.Enc("relative/path"));
        Assert.Equal("error", (await Listing(5)).status);
    }

    [Theory]
    [InlineData("New", false, "1|")]
    [InlineData("Old", true, "0|a folder with that name already exists")]
    [InlineData("..", false, "0|that name can't be used for a folder: it names a folder above")]
    [InlineData("a/b", false, "0|that name can't be used for a folder: it contains '/'")]
    public void MkdirCreatesOnlyANewSafeFolder(string name, bool exists, string answer)
    {
        if (exists) Directory.CreateDirectory(Path.Combine(_root, name));
        var fs = Browser(default);
        fs.TryHandle($"RC_FS_MKDIR|7|{FsBrowseProtocol.Enc(_root)}|{FsBrowseProtocol.Enc(name)}");
        string[] a = answer.Split('|');
        Assert.Equal($"RC_FS_OP_RESULT|7|{a[0]}|{FsBrowseProtocol.Enc(a[1])}", Assert.Single(_fsSent));
        if (a[0] == "1") Assert.True(Directory.Exists(Path.Combine(_root, name)));
    }

    [Fact]
    public void PullAssemblesChunksInOrderAndRefusesAnythingElse()
    {
        var fs = Browser(default);
        var pulled = new List<IReadOnlyList<string>>();
        fs.OnPullRequested = p => pulled.Add(p);
        string Chunk(params string[] paths) => Convert.ToBase64String(FsBrowseProtocol.PackPaths(paths, 0, out _));

        fs.TryHandle("RC_FS_PULL|1|0|" + Chunk(@"C:\a.txt", @"C:\b"));
        fs.TryHandle("RC_FS_PULL|1|1|" + Chunk(@"C:\c"));
        fs.TryHandle("RC_FS_PULL_GO|1|3");
        fs.TryHandle("RC_FS_PULL_GO|1|3");   // a repeated GO finds nothing: no second copy

        fs.TryHandle("RC_FS_PULL|2|1|" + Chunk(@"C:\x"));   // chunk 0 missing: dropped
        fs.TryHandle("RC_FS_PULL_GO|2");
        fs.TryHandle("RC_FS_PULL|3|0|" + Chunk(@"C:\y"));
        fs.TryHandle("RC_FS_PULL_GO|3|2");   // count mismatch: refused

        Assert.Equal(new[] { @"C:\a.txt", @"C:\b", @"C:\c" }, Assert.Single(pulled));
    }
}
