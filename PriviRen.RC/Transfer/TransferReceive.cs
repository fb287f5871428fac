using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace PriviRen.RC.Transfer;

// RECEIVE SIDE. Run by whichever end is taking files in. It answers the offer, writes every
// file under the save folder (as NAME.rcpart until the file is whole), acknowledges each one,
// and verifies them on disk when the sender asks.
internal static class TransferReceive
{
    /// <summary>
    /// Answers the offer that arrives on <paramref name="rx"/> — refusing it, with the reason,
    /// when the admission gate, the folder, the free space or the consent says no — and on
    /// accepting writes the transfer under the save folder. Returns the paths written; empty
    /// when refused.
    /// </summary>
    public static async Task<List<string>> ReceiveAsync(Stream rx, Stream tx, ReceiveOptions opt, CancellationToken ct)
    {
        Action<string> log = opt.Log ?? (_ => { });

        // The offer. Anything ahead of it is left over from an earlier transfer.
        (byte type, byte[] payload, int xferId)? fr;
        do
        {
            fr = await TransferProtocol.ReadFrameAsync(rx, ct).ConfigureAwait(false);
            if (fr is null) { log("[CLIP] the far end closed before offering anything."); return new List<string>(); }
        } while (fr.Value.type != TransferProtocol.FrameOffer);

        var run = new Receiver(rx, tx, opt, log, fr.Value.xferId, ct);
        return await run.RunAsync(fr.Value.payload).ConfigureAwait(false);
    }

    /// <summary>The receiver decided to stop the transfer; the message says why.</summary>
    private sealed class StopHereException(string why) : Exception(why);

    private sealed class Receiver(Stream rx, Stream tx, ReceiveOptions opt, Action<string> log, int xferId, CancellationToken ct)
    {
        private readonly SemaphoreSlim _txLock = new(1, 1);
        private readonly List<FileEntry> _inv = new();
        private readonly List<string?> _writtenByIdx = new();
        private readonly List<byte[]?> _expected = new();
        private readonly List<string> _written = new();
        private HashSet<int> _have = new();
        private string _saveDir = "";
        private string _drive = "";
        private int _flags;
        private bool _paused;
        private long _listedBytes, _totalBytes, _bytesDone;
        private long _lastIoStatMs;

        // The file being written.
        private int _cur = -1;
        private FileStream? _part;
        private string? _partPath, _destPath;
        private IncrementalHash? _hasher;
        private long _curGot;

        private bool Hashing => (_flags & (TransferProtocol.OfferContentHash | TransferProtocol.OfferVerifyAfter)) != 0;

        private async Task SendAsync(byte type, byte[] payload, CancellationToken c)
        {
            await _txLock.WaitAsync(c).ConfigureAwait(false);
            try { await TransferProtocol.WriteFrameAsync(tx, type, payload, xferId, c).ConfigureAwait(false); }
            finally { _txLock.Release(); }
        }

        public async Task<List<string>> RunAsync(byte[] offerPayload)
        {
            try
            {
                if (!await AnswerOfferAsync(offerPayload).ConfigureAwait(false)) return _written;
                if (!await ReceiveFilesAsync().ConfigureAwait(false)) return _written;
                if ((_flags & TransferProtocol.OfferVerifyAfter) != 0)
                {
                    if (opt.PeerStillConnected?.Invoke() == false)
                        log("[CLIP] verify skipped — the far end is no longer connected to hear the result.");
                    else
                        await VerifyAsync().ConfigureAwait(false);
                }
                var done = new byte[4];
                BinaryPrimitives.WriteInt32LittleEndian(done, _written.Count);
                await SendAsync(TransferProtocol.FrameComplete, done, ct).ConfigureAwait(false);
                log($"[CLIP] ✓ received {_written.Count:N0} file(s), {TransferProtocol.FmtBytes(_bytesDone)} into {_saveDir}.");
                try { opt.OnCompleted?.Invoke(_written); } catch { }
                return _written;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                await StopHereAsync("the transfer was cancelled on the receiving side").ConfigureAwait(false);
                return _written;
            }
            catch (Exception ex) when (ex is StopHereException or IOException or InvalidDataException)
            {
                await StopHereAsync(FileWalker.Describe(ex)).ConfigureAwait(false);
                return _written;
            }
            finally
            {
                DiscardPart();
                opt.Telemetry.Finish();
            }
        }

        // ---- the offer ------------------------------------------------------------------

        private async Task<bool> AnswerOfferAsync(byte[] payload)
        {
            TransferProtocol.Offer? parsed = TransferProtocol.ParseOffer(payload);
            if (parsed is null) return await RefuseAsync("the offer arrived damaged").ConfigureAwait(false);
            var o = parsed.Value;
            _flags = o.Flags;
            _totalBytes = Math.Max(0, o.TotalBytes);
            log($"[CLIP] offer: '{o.Label}', " + (o.FileCount >= 0
                ? $"{o.FileCount:N0} file(s), {TransferProtocol.FmtBytes(o.TotalBytes)}." : "still being listed on the far end."));

            string? why = opt.AdmissionGate?.Invoke(o.Flags, o.Token);
            if (why != null) return await RefuseAsync(why).ConfigureAwait(false);

            string? dir = PathSafety.NormalizeRooted(opt.ResolveSaveDir != null ? opt.ResolveSaveDir(o.Token, o.Flags) : opt.SaveDir);
            if (dir is null) return await RefuseAsync("there is no usable folder on that computer to receive into").ConfigureAwait(false);
            _saveDir = dir;
            _drive = Path.GetPathRoot(dir) ?? "";

            long free = FreeBytes(_drive);
            if (free >= 0 && free - _totalBytes < opt.MinFreeBytes)
                return await RefuseAsync($"not enough free space on that computer: {TransferProtocol.FmtBytes(free)} free, "
                    + $"{TransferProtocol.FmtBytes(_totalBytes)} needed and {TransferProtocol.FmtBytes(opt.MinFreeBytes)} kept in reserve").ConfigureAwait(false);

            if (opt.Consent != null && !await AskConsentAsync(o).ConfigureAwait(false))
                return await RefuseAsync("the person at that computer declined the transfer").ConfigureAwait(false);

            try { Directory.CreateDirectory(_saveDir); }
            catch (Exception ex) { return await RefuseAsync("the folder to receive into can't be created: " + FileWalker.Describe(ex)).ConfigureAwait(false); }

            const int flags = TransferProtocol.AcceptAcks | TransferProtocol.AcceptCanSkip | TransferProtocol.AcceptWantsIoStat;
            await SendAsync(TransferProtocol.FrameAccept, TransferProtocol.BuildAccept(flags, free, opt.MinFreeBytes), ct).ConfigureAwait(false);
            log($"[CLIP] accepted — receiving into {_saveDir}.");
            opt.Telemetry.Reset(ITransferTelemetry.PhaseRecv, Math.Max(0, o.FileCount), _totalBytes);
            return true;
        }

        private async Task<bool> RefuseAsync(string why)
        {
            log($"[CLIP] ✗ refused the offer: {why}");
            await TransferEngine.RejectOfferAsync(tx, why, ct).ConfigureAwait(false);
            return false;
        }

        // While the person decides, an idle IO_STAT beat each second tells the sender this
        // end is alive, so its wait runs on the budget rather than the short timeout.
        private async Task<bool> AskConsentAsync(TransferProtocol.Offer o)
        {
            Task<bool> asked = opt.Consent!(o.Label, o.FileCount, o.TotalBytes);
            while (await Task.WhenAny(asked, Task.Delay(1000, ct)).ConfigureAwait(false) != asked)
            {
                ct.ThrowIfCancellationRequested();
                await SendAsync(TransferProtocol.FrameIoStat,
                    TransferProtocol.BuildIoStat(true, _drive, 0, IoPhase.Idle, 0), ct).ConfigureAwait(false);
            }
            return await asked.ConfigureAwait(false);
        }

        private static long FreeBytes(string root)
        {
            try { return new DriveInfo(root).AvailableFreeSpace; }
            catch (Exception) { return -1; }   // unknown: no space check
        }

        // ---- the files ------------------------------------------------------------------

        // Frames until DONE. False when the far end stopped or went away.
        private async Task<bool> ReceiveFilesAsync()
        {
            while (true)
            {
                var fr = await NextFrameAsync().ConfigureAwait(false);
                if (fr is null)
                {
                    log("[CLIP] ✗ the far end closed the connection mid-transfer.");
                    PeerStopped();
                    return false;
                }
                byte[] p = fr.Value.payload;
                switch (fr.Value.type)
                {
                    case TransferProtocol.FrameRows: TakeRows(p); break;
                    case TransferProtocol.FrameManifest: TakeManifest(p); break;
                    case TransferProtocol.FrameFileBegin: await BeginFileAsync(p).ConfigureAwait(false); break;
                    case TransferProtocol.FrameData: await WriteDataAsync(p).ConfigureAwait(false); break;
                    case TransferProtocol.FrameFileEnd: await EndFileAsync(p).ConfigureAwait(false); break;
                    case TransferProtocol.FramePause:
                        _paused = p.Length > 0 && p[0] != 0;
                        log(_paused ? "[CLIP] the far end paused the transfer." : "[CLIP] the far end resumed the transfer.");
                        break;
                    case TransferProtocol.FrameAbort:
                        log($"[CLIP] ✗ the far end stopped the transfer: {TransferProtocol.DecodeReason(p) ?? "no reason given"}");
                        PeerStopped();
                        return false;
                    case TransferProtocol.FrameIoStat:
                        var s = TransferProtocol.ParseIoStat(p);
                        if (s != null) { try { opt.IoStatReport?.Invoke(s.Value); } catch { } }
                        break;
                    case TransferProtocol.FrameDone:
                        DiscardPart();
                        return true;
                }
            }
        }

        private void PeerStopped()
        {
            DiscardPart();
            try { opt.OnPeerAbort?.Invoke(); } catch { }
            if (_paused) { try { opt.OnPausedStop?.Invoke(); } catch { } }
        }

        private async Task StopHereAsync(string why)
        {
            log($"[CLIP] ✗ stopping the transfer here: {why}");
            DiscardPart();
            try
            {
                using var t = new CancellationTokenSource(2000);
                await SendAsync(TransferProtocol.FrameAbort, TransferProtocol.EncodeReason(why), t.Token).ConfigureAwait(false);
            }
            catch { /* the far end may already be gone */ }
            try { opt.OnStoppedHere?.Invoke(why); } catch { }
            if (_paused) { try { opt.OnPausedStop?.Invoke(); } catch { } }
        }

        // The next frame, watching for silence: PeerSilent after SilentSoftMs with nothing,
        // and a stop once SilentBudgetMs has gone by. Bytes still queued on this side mean the
        // hold-up is here, not the far end's.
        private async Task<(byte type, byte[] payload, int xferId)?> NextFrameAsync()
        {
            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var read = TransferProtocol.ReadFrameAsync(rx, readCts.Token);
            if (read.IsCompleted) return await read.ConfigureAwait(false);
            long since = Environment.TickCount64;
            while (true)
            {
                using (var delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    if (await Task.WhenAny(read, Task.Delay(opt.SilentSoftMs, delayCts.Token)).ConfigureAwait(false) == read)
                    {
                        delayCts.Cancel();
                        return await read.ConfigureAwait(false);
                    }
                }
                if (ct.IsCancellationRequested) { readCts.Cancel(); ct.ThrowIfCancellationRequested(); }
                long now = Environment.TickCount64;
                if ((opt.QueuedBytes?.Invoke() ?? 0) > 0) { since = now; continue; }
                try { opt.PeerSilent?.Invoke(now - since); } catch { }
                if (now - since >= opt.SilentBudgetMs)
                {
                    readCts.Cancel();
                    throw new StopHereException($"the far end has sent nothing for {(now - since) / 1000:N0}s");
                }
            }
        }

        private void TakeRows(byte[] p)
        {
            if (p.Length < 8 || BinaryPrimitives.ReadInt32LittleEndian(p) != _inv.Count)
                throw new StopHereException("the file list arrived out of order");
            int n = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(4)), at = 8;
            for (int k = 0; k < n; k++)
            {
                if (at + 2 > p.Length) throw new StopHereException("the file list arrived damaged");
                int len = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at));
                if (at + 2 + len + 8 > p.Length) throw new StopHereException("the file list arrived damaged");
                string rel = Encoding.UTF8.GetString(p, at + 2, len);
                long size = BinaryPrimitives.ReadInt64LittleEndian(p.AsSpan(at + 2 + len));
                at += 2 + len + 8;
                _inv.Add(new FileEntry { RelativePath = rel, Size = size });
                _writtenByIdx.Add(null);
                _expected.Add(null);
                _listedBytes += size;
            }
        }

        private void TakeManifest(byte[] p)
        {
            if (p.Length < 13 || p.Length < 13 + p[12]) throw new StopHereException("the file list arrived damaged");
            int count = BinaryPrimitives.ReadInt32LittleEndian(p);
            byte[] hash = p.AsSpan(13, p[12]).ToArray();
            if (count != _inv.Count || !hash.AsSpan().SequenceEqual(TransferProtocol.ComputeManifestHash(_inv, count)))
                throw new StopHereException("the file list arrived damaged (it does not match the sender's manifest)");
            _totalBytes = BinaryPrimitives.ReadInt64LittleEndian(p.AsSpan(4));
            log($"[CLIP] file list: {count:N0} file(s), {TransferProtocol.FmtBytes(_totalBytes)}.");
            try { opt.OnInventory?.Invoke(_inv); } catch { }
            try { if (opt.AlreadyHave != null) _have = new HashSet<int>(opt.AlreadyHave(_inv)); } catch { }
        }

        private async Task BeginFileAsync(byte[] p)
        {
            DiscardPart();
            int idx = p.Length >= 12 ? BinaryPrimitives.ReadInt32LittleEndian(p) : -1;
            if (idx < 0 || idx >= _inv.Count) throw new StopHereException("a file arrived that is not on the list");
            FileEntry e = _inv[idx];
            if (_have.Contains(idx))
            {
                log($"[CLIP] {e.RelativePath} is already here — asking the far end to skip it.");
                await SkipAsync(idx, "it is already on that computer").ConfigureAwait(false);
                return;
            }
            string? dest = DestFor(e.RelativePath, out string why);
            if (dest is null) { await FailFileAsync(idx, why).ConfigureAwait(false); return; }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                _partPath = dest + ".rcpart";
                _part = new FileStream(_partPath, FileMode.Create, FileAccess.Write, FileShare.None);
            }
            catch (Exception ex)
            {
                DiscardPart();
                await FailFileAsync(idx, "it can't be written there: " + FileWalker.Describe(ex)).ConfigureAwait(false);
                return;
            }
            _cur = idx;
            _destPath = dest;
            _curGot = 0;
            _hasher = Hashing ? TransferProtocol.NewHasher() : null;
            opt.Telemetry.BeginFile(ITransferTelemetry.PhaseRecv, e.RelativePath, idx, _inv.Count,
                                    _bytesDone, Math.Max(_totalBytes, _listedBytes), e.Size);
        }

        private async Task WriteDataAsync(byte[] p)
        {
            if (p.Length < 4 || _part is null || BinaryPrimitives.ReadInt32LittleEndian(p) != _cur) return;   // a skipped file's data
            int n = p.Length - 4;
            var sw = Stopwatch.StartNew();
            try { await _part.WriteAsync(p, 4, n, ct).ConfigureAwait(false); }
            catch (IOException ex)
            {
                int idx = _cur;
                DiscardPart();
                await FailFileAsync(idx, "writing it failed: " + FileWalker.Describe(ex)).ConfigureAwait(false);
                return;
            }
            _hasher?.AppendData(p, 4, n);
            _curGot += n;
            _bytesDone += n;
            long total = Math.Max(Math.Max(_totalBytes, _listedBytes), _bytesDone);
            try { opt.Progress?.Invoke(_cur, _bytesDone, total); } catch { }
            opt.Telemetry.Update(ITransferTelemetry.PhaseRecv, _inv[_cur].RelativePath, _cur, _inv.Count,
                                 _bytesDone, total, _curGot, _inv[_cur].Size);

            // This disk's write latency, for both ends' meters, at most twice a second.
            long now = Environment.TickCount64;
            if (now - _lastIoStatMs < 500) return;
            _lastIoStatMs = now;
            int micros = (int)Math.Min(sw.Elapsed.Ticks / 10, int.MaxValue);
            long queued = opt.QueuedBytes?.Invoke() ?? 0;
            try { opt.IoStatReport?.Invoke(new IoStat(false, true, _drive, micros, IoPhase.Active, queued)); } catch { }
            await SendAsync(TransferProtocol.FrameIoStat,
                TransferProtocol.BuildIoStat(true, _drive, micros, IoPhase.Active, queued), ct).ConfigureAwait(false);
        }

        private async Task EndFileAsync(byte[] p)
        {
            var end = TransferProtocol.ParseFileEnd(p);
            if (end is null) throw new StopHereException("a file's end arrived damaged");
            var (idx, status, senderHash, reason) = end.Value;
            if (status == TransferProtocol.FileEndSourceFailed)
            {
                if (idx == _cur) DiscardPart();
                if (idx >= 0 && idx < _inv.Count)
                    Result(idx, false, "the sending side could not read it: " + (reason ?? "no reason given"));
                return;
            }
            if (_part is null || idx != _cur) return;   // skipped here, or already failed
            if (status != TransferProtocol.FileEndOk) { DiscardPart(); return; }

            FileEntry e = _inv[idx];
            byte[]? mine = _hasher?.GetHashAndReset();
            string part = _partPath!, dest = _destPath!;
            _part.Dispose();
            _part = null;
            if (senderHash != null && mine != null && !mine.AsSpan().SequenceEqual(senderHash))
            {
                DiscardPart();
                log($"[CLIP] ✗ {e.RelativePath} arrived damaged — its hash does not match the sender's.");
                Result(idx, false, "[integrity] it arrived damaged: it does not match the sender's hash");
                return;
            }
            try
            {
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(part, dest);
            }
            catch (Exception ex)
            {
                DiscardPart();
                Result(idx, false, "it could not be put in place: " + FileWalker.Describe(ex));
                return;
            }
            _cur = -1;
            _partPath = null;
            _writtenByIdx[idx] = dest;
            _expected[idx] = senderHash ?? mine;
            _written.Add(dest);
            string? myHex = mine is null ? null : TransferProtocol.HexOf(mine);
            if (myHex != null) { try { opt.FileHashHex?.Invoke(idx, myHex); } catch { } }
            if (senderHash != null) { try { opt.PeerFileHashHex?.Invoke(idx, TransferProtocol.HexOf(senderHash)); } catch { } }
            Result(idx, true, dest);
            if (opt.LogEachFile) log($"[CLIP] received {e.RelativePath} ({TransferProtocol.FmtBytes(_curGot)}).");
            await SendAsync(TransferProtocol.FrameAck, TransferProtocol.BuildFileAck(idx, myHex), ct).ConfigureAwait(false);
        }

        private void Result(int idx, bool ok, string? detail)
        {
            try { opt.FileResult?.Invoke(idx, ok, detail); } catch { }
        }

        // A file this end can't take: reported here, and the sender is asked to skip it.
        private async Task FailFileAsync(int idx, string why)
        {
            log($"[CLIP] ✗ {_inv[idx].RelativePath}: {why}");
            Result(idx, false, why);
            await SkipAsync(idx, why).ConfigureAwait(false);
        }

        private Task SkipAsync(int idx, string why)
            => SendAsync(TransferProtocol.FrameSkip, TransferProtocol.BuildSkipFile(idx, why), ct);

        // The file's place under the save folder. Every part of the sender's relative path must
        // be one safe name, and the whole must stay inside the save folder.
        private string? DestFor(string rel, out string why)
        {
            string[] parts = rel.Split('/');
            foreach (string part in parts)
            {
                if (!PathSafety.IsSafeLeafName(part, out string bad)) { why = $"'{rel}' can't be written here: {bad}"; return null; }
            }
            string dest = Path.Combine(_saveDir, Path.Combine(parts));
            if (!PathSafety.IsInside(_saveDir, dest)) { why = $"'{rel}' would land outside the folder"; return null; }
            why = "";
            return dest;
        }

        // Drops the half-written file, if any: closed and its .rcpart deleted.
        private void DiscardPart()
        {
            try { _part?.Dispose(); } catch { }
            if (_partPath != null) { try { File.Delete(_partPath); } catch { } }
            _part = null;
            _partPath = null;
            _hasher?.Dispose();
            _hasher = null;
            _cur = -1;
        }

        // ---- verify -----------------------------------------------------------------

        private async Task VerifyAsync()
        {
            var bad = new List<int>();
            int filesTotal = 0, filesDone = 0, lastIdx = -1;
            for (int i = 0; i < _writtenByIdx.Count; i++)
                if (_writtenByIdx[i] != null && _expected[i] != null) filesTotal++;
            long lastSentMs = 0;
            var (ok, failed) = await TransferVerify.VerifyWrittenFilesAsync(
                _writtenByIdx.ToArray(), _expected.ToArray(), _inv,
                (i, good, why) => { if (!good) lock (bad) bad.Add(i); Result(i, good, why); },
                opt.FileVerifiedOk, log,
                (i, done, total) =>
                {
                    if (i != lastIdx) { if (lastIdx >= 0) filesDone++; lastIdx = i; }
                    try { opt.VerifyProgress?.Invoke(i, done, total); } catch { }
                    long now = Environment.TickCount64;
                    if (now - lastSentMs < 250) return;
                    lastSentMs = now;
                    // On the verify thread, which may block: the frame must go before the result.
                    try
                    {
                        SendAsync(TransferProtocol.FrameVerifyProgress,
                            TransferProtocol.BuildVerifyProgress(i, filesDone, filesTotal, done), ct).GetAwaiter().GetResult();
                    }
                    catch (Exception) when (!ct.IsCancellationRequested) { }
                },
                opt.Telemetry, ct).ConfigureAwait(false);
            try { opt.VerifyResult?.Invoke(ok, failed); } catch { }
            List<int> badIdx;
            lock (bad) badIdx = new List<int>(bad);
            await SendAsync(TransferProtocol.FrameVerifyResult, TransferProtocol.BuildVerifyResult(ok, failed, badIdx), ct).ConfigureAwait(false);
        }
    }
}
