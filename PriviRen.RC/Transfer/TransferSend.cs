using System.Buffers;
using System.IO.Compression;
using System.Text;

namespace PriviRen.RC.Transfer;

// SEND SIDE. Run by whichever end is pushing data. That end holds the only clock that
// matters for the speed display — it timestamps the *end* of every socket.Send, i.e. when
// the far end has the bytes — so "Sent" is an ack, not a guess. It is also the end the
// user is looking at, so the clip-stall warning naturally lands next to the number.
internal static class TransferSend {
    private const int ANNOUNCE_BATCH = 1000;

    // -- the sending side -------------------------------------------------------

    // FileShare.ReadWrite | Delete lets us read a source that the user (or the OS) has
    // open elsewhere — a file mid-write by another editor is exactly when someone is most
    // likely to hit "send". Sharing ReadWrite means we see a consistent copy or recent
    // data rather than being refused outright.
    private static FileStream? OpenSourceOrNull(string path, out Exception? failure) {
        try {
            failure = null;
            return new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
        } catch (Exception ex) { failure = ex; return null; }
    }

    /// <summary>
    /// Offers <paramref name="inventory"/> on <paramref name="tx"/>, and once the receiver on
    /// <paramref name="rx"/> accepts, streams the list and every file, then waits for the
    /// receiver's COMPLETE (after its verify, when one was asked for). True when the receiver
    /// confirmed every file; per-file outcomes go to <see cref="SendOptions.FileResult"/>, and
    /// the verify outcome to <see cref="SendOptions.VerifyResult"/>.
    /// </summary>
    public static async Task<bool> SendAsync(Stream tx, Stream rx, IList<FileEntry> inventory, SendOptions opt, CancellationToken ct) {
        Action<string> log = opt.Log ?? (_ => { });
        TransferSpool? growing = opt.Growing;
        var st = new TransferSendState {
            tx = tx, rx = rx, opt = opt, inventory = inventory, txLock = new SemaphoreSlim(1, 1),
            xferId = opt.TransferId, log = log, ackLock = new object(), ackedIdx = new HashSet<int>(),
            growing = growing, peerSkipIdx = -1, stallWatch = new TransferProtocol.IoStallWatch(),
            sendFileResults = opt.FileResult != null,
        };

        bool walking = growing != null && !growing.WalkComplete;
        long totalBytes = 0;
        if (!walking) for (int i = 0; i < inventory.Count; i++) totalBytes += inventory[i].Size;
        int flags = (opt.ContentHash ? TransferProtocol.OfferContentHash : 0)
                  | (opt.VerifyAfter ? TransferProtocol.OfferVerifyAfter : 0)
                  | (opt.IsUpdatePayload ? TransferProtocol.OfferUpdatePayload : 0)
                  | (opt.DestIsPath ? TransferProtocol.OfferDestIsPath : 0);
        string label = inventory.Count > 0 ? inventory[0].RelativePath.Split('/')[0] : "";
        var offer = new TransferProtocol.Offer(flags, walking ? -1 : inventory.Count, walking ? -1 : totalBytes,
                                               opt.DestFolderToken ?? "", label);

        await st.SendFrameAsync(TransferProtocol.FrameOffer, TransferProtocol.BuildOffer(offer), ct).ConfigureAwait(false);
        log(walking ? $"[CLIP] offered '{label}' while it is still being listed — waiting for the far end to accept."
                    : $"[CLIP] offered {inventory.Count:N0} file(s), {TransferProtocol.FmtBytes(totalBytes)} — waiting for the far end to accept.");

        // The answer. Any frame from the far end shows it is alive (a consent prompt may be
        // open there), so the wait slides by OfferAcceptTimeoutMs up to OfferAcceptBudgetMs.
        (int flags, long free, long reserve)? accept = null;
        using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
            long started = Environment.TickCount64, lastSign = started;
            var read = TransferProtocol.ReadFrameAsync(rx, readCts.Token);
            while (accept is null) {
                long now = Environment.TickCount64;
                long window = Math.Min(lastSign + opt.OfferAcceptTimeoutMs, started + opt.OfferAcceptBudgetMs) - now;
                if (window <= 0 || await Task.WhenAny(read, Task.Delay((int)window, ct)).ConfigureAwait(false) != read) {
                    readCts.Cancel();
                    if (ct.IsCancellationRequested) {
                        log("[CLIP] transfer cancelled on this side before the far end answered.");
                        await AbortAsync(st, "the transfer was cancelled on the sending side").ConfigureAwait(false);
                        return false;
                    }
                    log($"[CLIP] ✗ the far end did not answer the offer within {(now - started) / 1000.0:0.#}s — giving up.");
                    try { opt.PeerStopped?.Invoke("the far end did not answer the offer"); } catch { }
                    return false;
                }
                var fr = await read.ConfigureAwait(false);
                if (fr is null) {
                    log("[CLIP] ✗ the far end closed the connection before answering the offer.");
                    try { opt.PeerStopped?.Invoke("the connection closed before the offer was answered"); } catch { }
                    return false;
                }
                lastSign = Environment.TickCount64;
                switch (fr.Value.type) {
                    case TransferProtocol.FrameAccept:
                        accept = TransferProtocol.ParseAccept(fr.Value.payload);
                        if (accept is null) log("[CLIP] ⚠ a damaged ACCEPT arrived — still waiting.");
                        break;
                    case TransferProtocol.FrameRefuse:
                    case TransferProtocol.FrameAbort: {
                        string why = TransferProtocol.DecodeReason(fr.Value.payload) ?? "no reason given";
                        log($"[CLIP] ✗ the far end refused the transfer: {why}");
                        try {
                            if (fr.Value.type == TransferProtocol.FrameRefuse) opt.RefusalReason?.Invoke(why);
                            else opt.PeerStopped?.Invoke(why);
                        } catch { }
                        return false;
                    }
                }
                if (accept is null) read = TransferProtocol.ReadFrameAsync(rx, readCts.Token);
            }
        }

        var (peerFlags, peerFree, peerReserve) = accept.Value;
        st.expectAcks = (peerFlags & TransferProtocol.AcceptAcks) != 0;
        st.peerCanSkip = (peerFlags & TransferProtocol.AcceptCanSkip) != 0;
        st.peerWantsIoStat = (peerFlags & TransferProtocol.AcceptWantsIoStat) != 0;
        try { opt.PeerSpaceReport?.Invoke(peerFree, peerReserve); } catch { }
        log($"[CLIP] the far end accepted{(peerFree >= 0 ? $" ({TransferProtocol.FmtBytes(peerFree)} free there)" : "")}.");

        st.ackCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        st.swCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        st.StartAckReader();
        Task keepAlive = st.RunKeepAliveAsync();
        var throttle = new SendThrottle(opt.MaxKBps, opt.LiveMaxKBps);
        var sentOk = new List<int>();
        int failed = 0;

        bool PeerGone() => Volatile.Read(ref st.peerAborted) == 1;
        bool Stopped() {
            string why = Volatile.Read(ref st.peerAbortReason) ?? "the far end stopped the transfer";
            log($"[CLIP] ✗ the far end stopped the transfer: {why}");
            try { opt.PeerStopped?.Invoke(why); } catch { }
            return false;
        }
        void Result(int i, bool ok, string? why) {
            try { opt.FileResult?.Invoke(i, ok, why); } catch { }
        }

        // PAUSE holds the loop between chunks. The far end is told, and the keepalive keeps
        // beating meanwhile, so the pause does not read as a dead link.
        async Task HoldWhilePausedAsync() {
            Func<bool>? paused = opt.PauseRequested;
            if (paused is null || !paused()) return;
            await st.SendFrameAsync(TransferProtocol.FramePause, new byte[] { 1 }, ct).ConfigureAwait(false);
            log("[CLIP] paused — holding the transfer until it is resumed.");
            while (paused() && !PeerGone()) await Task.Delay(100, ct).ConfigureAwait(false);
            await st.SendFrameAsync(TransferProtocol.FramePause, new byte[] { 0 }, ct).ConfigureAwait(false);
            log("[CLIP] resumed.");
        }

        // One file: FILE_BEGIN, DATA…, FILE_END. Returns null when it was sent whole,
        // otherwise why not.
        async Task<string?> SendFileAsync(int i, FileEntry e) {
            FileStream? fs = OpenSourceOrNull(e.SourceFullPath, out Exception? openErr);
            if (fs is null) {
                string why = "could not open the source: " + FileWalker.Describe(openErr!);
                await st.SendFrameAsync(TransferProtocol.FrameFileEnd,
                    TransferProtocol.BuildFileEnd(i, TransferProtocol.FileEndSourceFailed, null, why), ct).ConfigureAwait(false);
                return why;
            }
            using (fs) {
                st.ioDrive = Path.GetPathRoot(e.SourceFullPath) ?? "";
                await st.SendFrameAsync(TransferProtocol.FrameFileBegin, TransferProtocol.BuildFileBegin(i, e.Size), ct).ConfigureAwait(false);
                opt.Telemetry.BeginFile(ITransferTelemetry.PhaseSend, e.RelativePath, i, inventory.Count,
                                        Volatile.Read(ref st.bytesDone), totalBytes, e.Size);
                using var hasher = opt.ContentHash ? TransferProtocol.NewHasher() : null;
                var data = new byte[4 + TransferProtocol.ChunkBytes];
                BitConverter.GetBytes(i).CopyTo(data, 0);
                long fileDone = 0;
                while (true) {
                    if (Volatile.Read(ref st.peerSkipIdx) == i) {
                        await st.SendFrameAsync(TransferProtocol.FrameFileEnd,
                            TransferProtocol.BuildFileEnd(i, TransferProtocol.FileEndSkipped, null, null), ct).ConfigureAwait(false);
                        return "the far end skipped it: " + (st.peerSkipReason ?? "no reason given");
                    }
                    if (PeerGone()) return "the far end stopped the transfer";
                    await HoldWhilePausedAsync().ConfigureAwait(false);
                    int n;
                    st.stallWatch.BeginRead(Environment.TickCount64);
                    try { n = await fs.ReadAsync(data, 4, TransferProtocol.ChunkBytes, ct).ConfigureAwait(false); }
                    catch (IOException ex) {
                        string why = "reading the source failed: " + FileWalker.Describe(ex);
                        await st.SendFrameAsync(TransferProtocol.FrameFileEnd,
                            TransferProtocol.BuildFileEnd(i, TransferProtocol.FileEndSourceFailed, null, why), ct).ConfigureAwait(false);
                        return why;
                    }
                    finally { st.stallWatch.EndRead(); }
                    if (n <= 0) break;
                    hasher?.AppendData(data, 4, n);
                    await st.SendFrameAsync(TransferProtocol.FrameData,
                        n == TransferProtocol.ChunkBytes ? data : data.AsSpan(0, 4 + n).ToArray(), ct).ConfigureAwait(false);
                    fileDone += n;
                    long done = Interlocked.Add(ref st.bytesDone, n);
                    try { opt.Progress?.Invoke(i, done, Math.Max(totalBytes, done)); } catch { }
                    opt.Telemetry.Update(ITransferTelemetry.PhaseSend, e.RelativePath, i, inventory.Count,
                                         done, totalBytes, fileDone, e.Size);
                    await throttle.PaceAsync(done, ct).ConfigureAwait(false);
                }
                byte[]? hash = hasher?.GetHashAndReset();
                await st.SendFrameAsync(TransferProtocol.FrameFileEnd,
                    TransferProtocol.BuildFileEnd(i, TransferProtocol.FileEndOk, hash, null), ct).ConfigureAwait(false);
                if (hash != null) { try { opt.FileHashHex?.Invoke(i, TransferProtocol.HexOf(hash)); } catch { } }
                return null;
            }
        }

        opt.Telemetry.Reset(ITransferTelemetry.PhaseSend, inventory.Count, totalBytes);
        try {
            if (growing is null) {
                st.manifestHash = TransferProtocol.ComputeManifestHash(inventory, inventory.Count);
                await st.EndInventoryAsync(ct).ConfigureAwait(false);
            }
            for (int next = 0; ; next++) {
                int i = next;
                FileEntry e;
                if (growing != null) {
                    // Slots in walk order; announce the rows ahead of the data that needs them.
                    var (status, idx, entry) = await growing.TakeAsync(ct).ConfigureAwait(false);
                    if (status == TakeStatus.Cancelled) ct.ThrowIfCancellationRequested();
                    if (status != TakeStatus.Item) break;
                    i = idx; e = entry!;
                    if (st.announced <= i) await st.AnnounceUpToAsync(Math.Min(growing.DiscoveredCount, i + ANNOUNCE_BATCH), ct).ConfigureAwait(false);
                    totalBytes = Math.Max(totalBytes, growing.DiscoveredBytes);
                } else {
                    if (i >= inventory.Count) break;
                    e = inventory[i];
                }
                if (PeerGone()) return Stopped();
                await HoldWhilePausedAsync().ConfigureAwait(false);
                string? failure = await SendFileAsync(i, e).ConfigureAwait(false);
                if (PeerGone()) return Stopped();
                if (failure is null) {
                    sentOk.Add(i);
                    growing?.Report(i, true, e.Size);
                    if (!st.expectAcks) Result(i, true, null);   // legacy peer: marked sent optimistically
                    if (opt.LogEachFile) log($"[CLIP] sent {e.RelativePath} ({TransferProtocol.FmtBytes(e.Size)}).");
                } else {
                    failed++;
                    growing?.Report(i, false, 0);
                    Result(i, false, failure);
                    log($"[CLIP] ✗ {e.RelativePath}: {failure}");
                }
            }
            if (growing != null) await st.EndInventoryAsync(ct).ConfigureAwait(false);
            await st.SendFrameAsync(TransferProtocol.FrameDone, Array.Empty<byte>(), ct).ConfigureAwait(false);

            // The far end's ACKs, verify and COMPLETE arrive on the reader; it ends with COMPLETE.
            if (st.ackReader != null) await st.ackReader.WaitAsync(ct).ConfigureAwait(false);
            if (PeerGone()) return Stopped();
            bool completed = st.ackReader is null || Volatile.Read(ref st.peerCompleted) == 1;
            if (!completed) log("[CLIP] ✗ the far end went away before confirming the end of the transfer.");

            int unconfirmed = 0;
            if (st.expectAcks) {
                foreach (int i in sentOk) {
                    bool acked;
                    lock (st.ackLock) acked = st.ackedIdx.Contains(i);
                    if (acked) continue;
                    unconfirmed++;
                    Result(i, false, "the far end did not confirm it wrote this file");
                }
            }
            log(failed + unconfirmed == 0 && completed
                ? $"[CLIP] ✓ sent {sentOk.Count:N0} file(s), {TransferProtocol.FmtBytes(Volatile.Read(ref st.bytesDone))}."
                : $"[CLIP] ✗ sent {sentOk.Count - unconfirmed:N0} file(s); {failed + unconfirmed:N0} did not arrive.");
            return completed && failed == 0 && unconfirmed == 0;
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            log("[CLIP] transfer cancelled on this side — telling the far end.");
            await AbortAsync(st, "the transfer was cancelled on the sending side").ConfigureAwait(false);
            return false;
        } catch (Exception ex) when (ex is IOException or InvalidDataException or ObjectDisposedException) {
            log($"[CLIP] ✗ the send failed: {FileWalker.Describe(ex)}");
            await AbortAsync(st, "the sending side failed: " + FileWalker.Describe(ex)).ConfigureAwait(false);
            return false;
        } finally {
            try { st.swCts.Cancel(); st.ackCts.Cancel(); } catch { }
            try { await keepAlive.ConfigureAwait(false); } catch { }
            st.swCts.Dispose(); st.ackCts.Dispose();
            opt.Telemetry.Finish();
        }
    }

    // The ABORT frame, best effort and bounded: the stream may already be gone.
    private static async Task AbortAsync(TransferSendState st, string why) {
        try {
            using var t = new CancellationTokenSource(2000);
            await st.SendFrameAsync(TransferProtocol.FrameAbort, TransferProtocol.EncodeReason(why), t.Token).ConfigureAwait(false);
        } catch { }
    }

    private sealed class TransferSendState {
        // Shared by the sender and the ack reader task.
        public Stream tx = null!, rx = null!;
        public SendOptions opt = null!;
        public IList<FileEntry> inventory = null!;
        public SemaphoreSlim txLock = null!;
        public int xferId;
        public bool expectAcks, peerCanSkip, sendFileResults;
        public Action<string> log = null!;
        public Task? ackReader;
        public CancellationTokenSource? ackCts;

        // The far end's own word for an abort, recorded by the reader so the cause is
        // still known when the sender's next socket write fails.
        public string? peerAbortReason;
        public int peerAborted;

        public int verifyReported;
        public int peerCompleted;
        public string? peerSkipReason;
        public int peerSkipIdx;

        // One frame at a time on the shared stream.
        internal async Task SendFrameAsync(byte type, byte[] payload, CancellationToken c) {
            await txLock.WaitAsync(c).ConfigureAwait(false);
            try {
                await TransferProtocol.WriteFrameAsync(tx, type, payload, xferId, c).ConfigureAwait(false);
            } finally { try { txLock.Release(); } catch { } }
        }

        // ACKs flow back while we are still sending. We must read them or the peer's
        // stream backs up and it stops ACKing — after which every file looks merely
        // "written, unverified".
        public object ackLock = null!;
        public HashSet<int> ackedIdx = null!;
        public long lastAckTicks;

        public void StartAckReader() {
            if (!expectAcks && !peerCanSkip) {
                if (sendFileResults) log!("[CLIP] peer cannot confirm receipt — files marked sent optimistically (legacy behaviour).");
                return;
            }
            if (!expectAcks && sendFileResults) log!("[CLIP] peer cannot confirm receipt — files marked sent optimistically (legacy behaviour).");
            ackReader = Task.Run(async () => {
                try {
                    while (true) {
                        var fr = await TransferProtocol.ReadFrameAsync(rx, ackCts!.Token).ConfigureAwait(false);
                        if (fr is null) break;
                        if (fr.Value.type == TransferProtocol.FrameAbort) {
                            // Remember it BEFORE doing anything else. The next thing that
                            // happens might be the sender making a Send that succeeds
                            // into a socket the peer has already walked away from.
                            Volatile.Write(ref peerAbortReason, TransferProtocol.DecodeReason(fr.Value.payload));
                            Volatile.Write(ref peerAborted, 1);
                            return;
                        }
                        if (fr.Value.type == TransferProtocol.FrameIoStat) {
                            // The far end's disk on the far end's clock, for the meter in
                            // the middle. Nothing on the timing path waits for this.
                            var s = TransferProtocol.ParseIoStat(fr.Value.payload);
                            if (s is null) continue;
                            try { opt.IoStatReport?.Invoke(s.Value); } catch { /* a broken meter is not a broken send */ }
                            continue;
                        }
                        if (fr.Value.type == TransferProtocol.FrameVerifyProgress) {
                            var p = TransferProtocol.ParseVerifyProgress(fr.Value.payload);
                            if (p is null) continue;
                            try { opt.VerifyProgress?.Invoke(p.Value.Item1, p.Value.Item2, p.Value.Item3, p.Value.Item4); } catch { }
                            continue;
                        }
                        if (fr.Value.type == TransferProtocol.FrameVerifyResult) {
                            if (fr.Value.payload.Length < 8) continue;
                            var (okN, badN, badIdx) = TransferProtocol.ParseVerifyResult(fr.Value.payload);
                            Volatile.Write(ref verifyReported, 1);
                            if (okN + badN > 0) {
                                try { opt.VerifyResult?.Invoke(okN, badN); }
                                catch { }
                                log(badN == 0
                                    ? $"[CLIP] ✓ peer verified {okN:N0} file(s) against the source."
                                    : $"[CLIP] ✗ peer reports {badN:N0} file(s) FAILED verification ({okN:N0} matched).");
                                foreach (int bi in badIdx) {
                                    if (bi < 0 || bi >= inventory.Count) continue;
                                    try {
                                        opt.FileResult?.Invoke(bi, false, "[integrity] the far end re-read this file and it does not match the source");
                                    } catch { }
                                }
                            } else {
                                // Distinct from "verified": nothing was checked, nothing failed.
                                // The user asked "is it fine?" and must not hear a pass that was
                                // never run.
                                log("[CLIP] — peer had NOTHING TO VERIFY: no file landed there, so nothing was checked. This is NOT a clean verification result.");
                            }
                        } else if (fr.Value.type == TransferProtocol.FrameSkip) {
                            var sk = TransferProtocol.ParseSkipFile(fr.Value.payload);
                            if (sk is not null) {
                                peerSkipReason = sk.Value.reason;
                                Volatile.Write(ref peerSkipIdx, sk.Value.index);
                                // Deliberately NO FileResult here: the sender reads this
                                // same signal in its chunk loop and reports the file once.
                            }
                        } else if (fr.Value.type == TransferProtocol.FrameComplete) {
                            // The receiver is done: every file it will write is written.
                            Volatile.Write(ref peerCompleted, 1);
                            return;
                        } else if (fr.Value.type == TransferProtocol.FrameAck) {
                            var ack = TransferProtocol.ParseFileAck(fr.Value.payload);
                            if (ack is not null) {
                                int n = ack.Value.n;
                                // The peer's receive-side hash, for the [VERIFY] readout.
                                // A peer that did not compute it sends no hash and
                                // `peerHash` is null.
                                if (ack.Value.peerHash is not null) {
                                    try { opt.PeerFileHashHex?.Invoke(n, ack.Value.peerHash); }
                                    catch { }
                                }
                                bool set;
                                lock (ackLock) set = ackedIdx.Add(n);
                                Volatile.Write(ref lastAckTicks, Environment.TickCount64);
                                if (set) { try { opt.FileResult?.Invoke(n, true, null); } catch { } }
                            }
                        }
                    }
                } catch { /* peer gone; the send loop will learn via a failed write */ }
            });
        }

        // Stream the header strings as the walk goes — see SendOptions.Inventory.
        // `announced` counts the rows already out. `totalBytes` is running, so the
        // manifest still has its byte total without a second pass.
        public int announced;
        public long totalBytes;

        // The program is still reading its directories while sending.
        public TransferSpool? growing;

        // The manifest hash when the walk was already complete; while the walk is still
        // growing, the hash is computed once the last row is out (EndInventoryAsync).
        public byte[] manifestHash = null!;

        // Announce every row up to `need`, in frames of at most about 512 KiB.
        internal async Task AnnounceUpToAsync(int need, CancellationToken c) {
            while (announced < need) {
                using (var cms = new MemoryStream()) {
                    TransferProtocol.WriteInt32(cms, announced);
                    TransferProtocol.WriteInt32(cms, 0);   // row count, filled in below
                    int n = 0;
                    while (announced + n < need && cms.Length < 512 * 1024) {
                        FileEntry entry = inventory[announced + n];
                        byte[] name = Encoding.UTF8.GetBytes(entry.RelativePath);
                        TransferProtocol.WriteInt16(cms, (short)name.Length);
                        cms.Write(name, 0, name.Length);
                        TransferProtocol.WriteInt64(cms, entry.Size);
                        totalBytes += entry.Size;
                        n++;
                    }
                    if (n == 0) break;
                    byte[] frame = cms.ToArray();
                    BitConverter.GetBytes(n).CopyTo(frame, 4);
                    await SendFrameAsync(TransferProtocol.FrameRows, frame, c).ConfigureAwait(false);
                    announced += n;
                }
            }
        }

        // Announce the rest, then send the manifest with the exact count, byte total and hash.
        internal async Task EndInventoryAsync(CancellationToken c) {
            await AnnounceUpToAsync(inventory.Count, c).ConfigureAwait(false);
            int finalCount = announced;
            byte[] hash = growing != null ? TransferProtocol.ComputeManifestHash(inventory, finalCount) : manifestHash;
            using (var ems = new MemoryStream()) {
                TransferProtocol.WriteInt32(ems, finalCount);
                TransferProtocol.WriteInt64(ems, totalBytes);
                ems.WriteByte((byte)hash.Length);
                ems.Write(hash, 0, hash.Length);
                await SendFrameAsync(TransferProtocol.FrameManifest, ems.ToArray(), c).ConfigureAwait(false);
                log($"[CLIP] manifest streamed: {finalCount:N0} entries.");
            }
        }

        // Keepalives must run whenever either throttle is on. The keepalive rides the same
        // `txLock` the data does, so it interleaves *between* chunks and costs nothing real.
        public CancellationTokenSource? swCts;
        public bool peerWantsIoStat;
        public long bytesDone;
        public TransferProtocol.IoStallWatch stallWatch = null!;
        public string ioDrive = "";

        // Surface an IO_STAT beat where the user can see it: to the far end in a native
        // transfer, and in-process through `opt` — which is the ONLY route a clip gets,
        // because a clip's bridge is one-way and has no back-channel a beat could ride home
        // on.
        private async Task EmitIoStatAsync(IoStat st) {
            try { opt.IoStatReport?.Invoke(st); } catch { }
            if (!peerWantsIoStat) return;
            try {
                await txLock.WaitAsync(swCts!.Token).ConfigureAwait(false);
                try {
                    if (swCts.IsCancellationRequested) return;
                    await TransferProtocol.WriteFrameAsync(tx, TransferProtocol.FrameIoStat,
                        TransferProtocol.BuildIoStat(st.Writing, st.Drive, st.Micros, st.Phase, 0),
                        xferId, swCts.Token).ConfigureAwait(false);
                } finally { try { txLock.Release(); } catch { } }
            } catch { /* the keepalives are best-effort */ }
        }

        public async Task RunKeepAliveAsync() {
            long lastBeat = 0;
            long lastBeatProgress = -1;
            try {
                while (!swCts!.IsCancellationRequested) {
                    await Task.Delay(500, swCts.Token).ConfigureAwait(false);

                    if (peerWantsIoStat || opt.IoStatReport != null) {
                        // A stall wins over the idle beat: a lopsided transfer needs to say
                        // WHICH disk is holding it up. The basis test lives on IoStallWatch
                        // (TransferProtocol.IoStallWatch.cs).
                        long now = Environment.TickCount64;
                        long doneNow = Volatile.Read(ref bytesDone);
                        int? stuck = stallWatch.DueReport(now, doneNow);
                        if (stuck.HasValue) {
                            // SATURATE, not cast: the microseconds of a long stall do not
                            // fit in an int.
                            int stuckMs = stuck.GetValueOrDefault();
                            int report = (int)Math.Min(stuckMs * 1000L, int.MaxValue);
                            lastBeat = now;
                            await EmitIoStatAsync(new IoStat(false, false, ioDrive, report, IoPhase.Stalled, 0)).ConfigureAwait(false);
                            // A stall past two seconds is the difference between "big files
                            // are just like that" and a disk that has stopped.
                            if (stuckMs >= 2000) log($"[CLIP] still reading the same block after {stuckMs / 1000.0:0.#}s — " +
                                                     $"this disk is not keeping up.");
                        } else if (!stallWatch.IsOutstanding && now - lastBeat >= 1000) {
                            // Idle beat, only while not stalled and only when nothing moved
                            // since the last look.
                            lastBeat = now;
                            long doneSnap = Volatile.Read(ref bytesDone);
                            if (doneSnap != lastBeatProgress) {
                                lastBeatProgress = doneSnap;
                            } else {
                                await EmitIoStatAsync(new IoStat(false, false, ioDrive, 0, IoPhase.Idle, 0)).ConfigureAwait(false);
                            }
                        }
                    }
                }
            } catch (OperationCanceledException) { } catch { }
        }
    }
}
