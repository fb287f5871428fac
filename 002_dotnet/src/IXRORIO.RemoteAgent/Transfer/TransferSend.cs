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
                        if (fr.Value.type == 8) {
                            // Remember it BEFORE doing anything else. The next thing that
                            // happens might be the sender making a Send that succeeds
                            // into a socket the peer has already walked away from.
                            Volatile.Write(ref peerAbortReason, TransferProtocol.DecodeReason(fr.Value.payload));
                            Volatile.Write(ref peerAborted, 1);
                            return;
                        }
                        if (fr.Value.type == 16) {
                            // The far end's disk on the far end's clock, for the meter in
                            // the middle. Nothing on the timing path waits for this.
                            var s = TransferProtocol.ParseIoStat(fr.Value.payload);
                            if (s is null) continue;
                            Action<IoStat>? iR = opt.IoStatReport;
                            if (iR is null) continue;
                            try { iR(s.Value); } catch { /* a broken meter is not a broken send */ }
                            continue;
                        }
                        if (fr.Value.type == 17) {
                            var p = TransferProtocol.ParseVerifyProgress(fr.Value.payload);
                            if (p is null) continue;
                            Action<int, int, int, long>? vP = opt.VerifyProgress;
                            if (vP is null) continue;
                            try { vP(p.Value.Item1, p.Value.Item2, p.Value.Item3, p.Value.Item4); } catch { }
                            continue;
                        }
                        if (fr.Value.type == 13) {
                            if (fr.Value.payload.Length < 8) continue;
                            var (okN, badN, badIdx) = TransferProtocol.ParseVerifyResult(fr.Value.payload);
                            Volatile.Write(ref verifyReported, 1);
                            if (okN + badN > 0) {
                                try { Action<int, int>? vR = opt.VerifyResult; if (vR != null) vR(okN, badN); }
                                catch { }
                                log(badN == 0
                                    ? $"[CLIP] ✓ peer verified {okN:N0} file(s) against the source."
                                    : $"[CLIP] ✗ peer reports {badN:N0} file(s) FAILED verification ({okN:N0} matched).");
                                foreach (int bi in badIdx) {
                                    if (bi < 0 || bi >= inventory.Count) continue;
                                    try {
                                        Action<int, bool, string?>? fR = opt.FileResult;
                                        if (fR != null) fR(bi, false, "[integrity] the far end re-read this file and it does not match the source");
                                    } catch { }
                                }
                            } else {
                                // Distinct from "verified": nothing was checked, nothing failed.
                                // The user asked "is it fine?" and must not hear a pass that was
                                // never run.
                                log("[CLIP] — peer had NOTHING TO VERIFY: no file landed there, so nothing was checked. This is NOT a clean verification result.");
                            }
                        } else if (fr.Value.type == 15) {
                            var sk = TransferProtocol.ParseSkipFile(fr.Value.payload);
                            if (sk is not null) {
                                peerSkipReason = sk.Value.reason;
                                Volatile.Write(ref peerSkipIdx, sk.Value.index);
                                // Deliberately NO FileResult here: the sender reads this
                                // same signal in its chunk loop and reports the file once.
                            }
                        } else if (fr.Value.type == 12) {
                            var ack = TransferProtocol.ParseFileAck(fr.Value.payload);
                            if (ack is not null) {
                                int n = ack.Value.n;
                                // The peer's receive-side hash, for the [VERIFY] readout.
                                // A peer that did not compute it sends no hash and
                                // `peerHash` is null.
                                if (ack.Value.peerHash is not null) {
                                    try { Action<int, string>? hR = opt.PeerFileHashHex; if (hR != null) hR(n, ack.Value.peerHash); }
                                    catch { }
                                }
                                bool set;
                                lock (ackLock) set = ackedIdx.Add(n);
                                Volatile.Write(ref lastAckTicks, Environment.TickCount64);
                                if (set) { try { Action<int, bool, string?>? fR = opt.FileResult; if (fR != null) fR(n, true, null); } catch { } }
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
                    await SendFrameAsync(10, frame, c).ConfigureAwait(false);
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
                await SendFrameAsync(11, ems.ToArray(), c).ConfigureAwait(false);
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
            try { Action<IoStat>? d = opt.IoStatReport; if (d != null) d(st); } catch { }
            if (!peerWantsIoStat) return;
            try {
                await txLock.WaitAsync(swCts!.Token).ConfigureAwait(false);
                try {
                    if (swCts.IsCancellationRequested) return;
                    await TransferProtocol.WriteFrameAsync(tx, 16,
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
                        // (TransferStall.cs).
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
