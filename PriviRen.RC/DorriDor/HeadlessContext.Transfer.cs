using PriviRen.RC;
using PriviRen.RC.Direct;
using PriviRen.RC.Transfer;

namespace DorriDor;

/// <summary>
/// Remote files in a viewer session. The viewer browses with <c>RC_FS_*</c> commands
/// (<see cref="FsBrowseServer"/>); every transfer frame rides one type-10 envelope through
/// <see cref="_xfer"/>, the session's one transfer pipe. The viewer pushes by offering files
/// (<see cref="ReceiveFromViewerAsync"/>) and pulls with <c>RC_FS_PULL</c>/<c>RC_FS_PULL_GO</c>
/// (<see cref="StartPull"/>); <c>RC_XFER_CTRL|VERB|id|reason</c> cancels, pauses or resumes the
/// transfer whose id it names. The tray follows each one through DDC-XFER-STATE/1.
/// </summary>
internal partial class HeadlessContext
{
    private static readonly XferControlGate s_xferGate = new();
    /// <summary>Set by PAUSE and PAUSEALL, cleared by RESUME: a send from here holds between chunks.</summary>
    private static volatile bool s_xferPaused;
    /// <summary>Cancelled when the session ends: stops the pulls' walks.</summary>
    private static CancellationTokenSource s_pullCts = new();
    private static int s_pullJobs;

    /// <summary>
    /// Make the transfer pipe: envelopes go out as type 10, offers from the viewer are received by
    /// <see cref="ReceiveFromViewerAsync"/>, and the browser's pulls start <see cref="StartPull"/>.
    /// </summary>
    private void StartTransfers()
    {
        _xfer = new TransferSession(b => s_tx.Send(10, b, b.Length), Log) { ReceiveHandler = ReceiveFromViewerAsync };
        s_fsBrowse.OnPullRequested = StartPull;
    }

    /// <summary>The viewer's remote-file commands: <c>RC_XFER_CTRL|…</c> and <c>RC_FS_*</c>.
    /// False for any other command.</summary>
    private static bool TryHandleTransferCommand(string cmd)
    {
        if (!cmd.StartsWith(XferControl.Prefix, StringComparison.Ordinal)) return s_fsBrowse.TryHandle(cmd);
        OnXferControl(cmd);
        return true;
    }

    /// <summary>One type-10 envelope from the viewer, for the transfer pipe.</summary>
    private static void OnFileEnvelope(byte[] body)
    {
        var xfer = s_agent?._xfer;
        if (xfer == null) Log($"[XFER] A transfer frame ({body.Length} B) arrived before the transfer pipe was made — dropped.");
        else xfer.PushInbound(body);
    }

    /// <summary>The session is over: listings, pulls and the running transfer stop.</summary>
    private static void EndTransfers()
    {
        s_fsBrowse.Reset();
        var old = Interlocked.Exchange(ref s_pullCts, new CancellationTokenSource());
        old.Cancel();
        s_agent?._xfer?.ResetForNewSession();
        s_xferPaused = false;
    }

    /// <summary><c>RC_XFER_CTRL</c>: acts when it names the running transfer (PAUSEALL always);
    /// a cancel for one not yet offered is remembered and refuses it when it comes.</summary>
    private static void OnXferControl(string cmd)
    {
        if (!XferControl.TryParse(cmd, out var c))
        {
            Log($"[XFER] '{cmd}' is not a transfer control line — ignored.");
            return;
        }
        string what = $"{XferControl.Name(c.Verb)} for transfer {c.JobId}";
        switch (s_xferGate.Decide(c))
        {
            case XferControlAction.Ignore:
                Log($"[XFER] {what}, which is not running — ignored.");
                return;
            case XferControlAction.Remembered:
                Log($"[XFER] {what}, which has not started — it will be refused when it is offered.");
                return;
        }
        Log($"[XFER] {what} from the viewer{(c.Reason.Length > 0 ? " (" + c.Reason + ")" : "")}.");
        if (c.Verb == XferVerb.Cancel) s_agent?._xfer?.BeginCancel();
        else s_xferPaused = c.Verb != XferVerb.Resume;
    }

    /// <summary>
    /// The receive half of <see cref="_xfer"/>: answer the viewer's offer (refused while the customer
    /// has transfers off), write it under the folder <see cref="ResolveReceiveRoot"/> picks, and
    /// for an update payload check the staged build and mark it ready.
    /// </summary>
    private async Task ReceiveFromViewerAsync(TransferChannel ch, CancellationToken ct)
    {
        int id = _xfer!.CurrentTransferId;
        bool cancelledEarly = !s_xferGate.TryBeginJob(id);
        var rs = new XferReceiveSession { owner = this, channel = ch };
        bool completed = false;
        List<string> got;
        DirectChannels.EnterFileTransfer();
        try
        {
            got = await TransferEngine.ReceiveAsync(ch.Rx, ch.Tx, progress: rs.OnProgress, log: Log, ct: ct,
                onInventory: rs.OnInventory, verifyProgress: rs.OnVerifyProgress,
                admissionGate: (_, _) => cancelledEarly ? "the transfer was cancelled before it started" : TransfersRefusedReason(),
                resolveSaveDir: (token, flags) => rs.ResolveSaveDir(token, flags)!,
                minFreeBytes: (long)s_xferMinFreeGb << 30, peerStillConnected: rs.CanVerifyNow,
                onPeerAbort: rs.MarkPeerAborted, onStoppedHere: rs.MarkStoppedHere, onPausedStop: rs.MarkPaused,
                onCompleted: _ => completed = true, queuedBytes: rs.QueuedBytes).ConfigureAwait(false);
        }
        finally
        {
            DirectChannels.ExitFileTransfer();
            s_xferGate.EndJob(id);
        }
        rs.Finish(completed, got.Count);
    }

    /// <summary>The browser assembled a pull: refuse it while transfers are off, else walk and send.</summary>
    private void StartPull(IReadOnlyList<string> paths)
    {
        string? off = TransfersRefusedReason();
        if (off != null)
        {
            Log($"[XFER] The viewer asks for {paths.Count} path(s), but file transfers are turned off here — refused.");
            SendPullNoneToDdr("OFF", off);
            return;
        }
        var cts = CancellationTokenSource.CreateLinkedTokenSource(s_pullCts.Token);
        var pull = new XferPullSession { owner = this, pathSnapshot = paths.ToList(), pullToken = cts.Token, cts = cts };
        _ = Task.Run(pull.RunAsync);
    }

    /// <summary>One DDC-XFER-STATE/1 for the tray; <paramref name="dir"/> is "down" into this machine, "up" out of it.</summary>
    private static void XferStateToTray(string phase, string dir, long filesDone, long filesTotal, string curFile,
                                        long bytesDone, long bytesTotal, long bytesPerSec, string? saveDir) =>
        SendDducCommand($"DDC-XFER-STATE/1\nPHASE: {phase}\nDIR: {dir}\nFILES-DONE: {filesDone}\nFILES-TOTAL: {filesTotal}\n" +
                        $"CUR-FILE: {TrayLine(curFile)}\nBYTES-DONE: {bytesDone}\nBYTES-TOTAL: {bytesTotal}\n" +
                        $"BYTES-PER-SEC: {bytesPerSec}\n" + XferSpaceTrailer(dir, saveDir) + "\n");

    private static string TrayLine(string s) => s.Replace('\r', ' ').Replace('\n', ' ');

    private sealed partial class XferReceiveSession
    {
        internal IReadOnlyList<FileEntry>? inventory;
        private long _bytesDone, _bytesTotal;

        internal void OnProgress(int curIdx, long bytesDone, long totalBytes)
        {
            _bytesDone = bytesDone;
            _bytesTotal = totalBytes;
            OnReceiveProgress(curIdx, bytesDone, totalBytes);
        }

        /// <summary>The file list is in: the tray's start, with its totals.</summary>
        internal void OnInventory(IReadOnlyList<FileEntry> files)
        {
            inventory = files;
            OnProgress(0, 0, files.Sum(f => f.Size));
        }

        private string FileLines(int curIdx) =>
            $"FILES-TOTAL: {inventory?.Count ?? 0}\nCUR-FILE: {TrayLine(curIdx >= 0 && curIdx < (inventory?.Count ?? 0) ? inventory![curIdx].RelativePath : "")}\n";

        /// <summary>The receive ended: an update payload is verified and marked ready, and the
        /// tray, if it saw the start, gets done or fail.</summary>
        internal void Finish(bool completed, int written)
        {
            bool ok = completed;
            if (completed && updateCommit != null && saveDir != null)
            {
                ok = VerifyStagedUpdate(saveDir, updateCommit);
                if (ok) WritePendingUpdateMarker(updateCommit);
            }
            if (ok) Log($"[XFER] Transfer from the viewer done: {written} file(s) in {saveDir}.");
            else Log("[XFER] Transfer from the viewer did not finish: " + (stoppedHere
                ?? (peerAborted ? "the viewer stopped it" + (pausedStop ? " while it was paused" : "")
                : completed ? "the update it carried was not accepted" : "it was refused")) + ".");
            if (!startEmitted) return;
            ResetFreeCache();
            XferStateToTray(ok ? "done" : "fail", "down", written, inventory?.Count ?? 0, "", _bytesDone, _bytesTotal, 0, saveDir);
        }
    }

    private sealed partial class XferPullSession
    {
        internal CancellationTokenSource cts = default!;
        private TransferSpool _spool = default!;
        private string? _firstSkip;
        private bool _started;
        private int _filesOk;
        private long _bytesDone, _bytesTotal, _lastTicks, _lastBytes;

        /// <summary>Walk the paths into a spool and send it to the viewer as the walk goes; the
        /// viewer hears RC_PULL_NONE when nothing there can be read or the pipe stays busy.</summary>
        internal async Task RunAsync()
        {
            _spool = new TransferSpool(Interlocked.Increment(ref s_pullJobs), TransferDirection.CustomerToOperator);
            Task walk = Task.Run(Walk);
            try
            {
                if (await _spool.WaitForCountAsync(1, pullToken).ConfigureAwait(false) == 0)
                {
                    if (pullToken.IsCancellationRequested) return;
                    Log($"[XFER] Pull: nothing to send ({_firstSkip ?? "no files there"}).");
                    owner.SendPullNoneToDdr("EMPTY", "nothing there could be sent" + (_firstSkip != null ? ": " + _firstSkip : ""));
                    return;
                }
                if (!await owner._xfer!.TryRunSendAsync(SendAsync, TransferPolicy.Handshake.PipeWaitMs).ConfigureAwait(false))
                {
                    Log("[XFER] Pull refused: another transfer holds the pipe.");
                    owner.SendPullNoneToDdr("BUSY", "another transfer is running on that computer");
                }
            }
            catch (Exception ex) { Log($"[XFER] Pull failed: {ex.GetType().Name}: {ex.Message}"); }
            finally
            {
                cts.Cancel();
                await walk.ConfigureAwait(false);
                _spool.Dispose();
                cts.Dispose();
            }
        }

        private void Walk()
        {
            string? error = null;
            try
            {
                var roots = new List<string>();
                foreach (string p in pathSnapshot!)
                    if (PathSafety.NormalizeRooted(p) is { } full) roots.Add(full);
                    else _firstSkip ??= $"'{p}' is not a usable path";
                foreach (var e in TransferWalk.Walk(roots, null, s => _firstSkip ??= $"{s.Path}: {s.Reason}", pullToken))
                    _spool.Add(e);
            }
            catch (OperationCanceledException) { error = "cancelled"; }
            catch (Exception ex) { error = FileWalker.Describe(ex); Log("[XFER] Pull: the walk stopped: " + error); }
            _spool.CompleteWalk(error);
        }

        private async Task SendAsync(TransferChannel ch, int id, CancellationToken ct)
        {
            if (!s_xferGate.TryBeginJob(id))
            {
                Log($"[XFER] Pull {id} was cancelled before it started.");
                return;
            }
            bool ok = false;
            DirectChannels.EnterFileTransfer();
            try
            {
                ok = await TransferEngine.SendAsync(ch.Tx, ch.Rx, _spool, OnProgress, Log, ct,
                    fileResult: (_, good, _) => { if (good) Interlocked.Increment(ref _filesOk); },
                    liveMaxKBps: () => s_xferMaxKBps, contentHash: s_xferContentHash, verifyAfter: s_xferVerifyAfter,
                    pauseRequested: () => s_xferPaused, peerSpaceReport: (_, _) => Started(),
                    verifyProgress: OnVerifyProgress, transferId: id, growing: _spool).ConfigureAwait(false);
            }
            finally
            {
                DirectChannels.ExitFileTransfer();
                s_xferGate.EndJob(id);
                s_xferPaused = false;
            }
            Log(ok ? $"[XFER] Pull {id} done: {_filesOk} file(s) sent to the viewer."
                   : $"[XFER] Pull {id} did not finish ({_filesOk} file(s) sent).");
            if (!_started) return;
            ResetFreeCache();
            XferStateToTray(ok ? "done" : "fail", "up", _filesOk, _spool.Count, "", _bytesDone, _bytesTotal, 0, null);
        }

        /// <summary>The viewer accepted: the tray's start.</summary>
        private void Started()
        {
            _started = true;
            _lastTicks = Environment.TickCount64;
            ResetFreeCache();
            XferStateToTray("start", "up", 0, _spool.Count, Cur(0), 0, _spool.DiscoveredBytes, 0, null);
        }

        private void OnProgress(int idx, long sent, long total)
        {
            _bytesDone = sent;
            _bytesTotal = total;
            if (Due(sent, out long rate))
                XferStateToTray("progress", "up", idx + 1, _spool.Count, Cur(idx), sent, total, rate, null);
        }

        private void OnVerifyProgress(int idx, int filesDone, int filesTotal, long bytesRead)
        {
            if (Due(bytesRead, out long rate))
                XferStateToTray("verify", "up", filesDone, filesTotal, Cur(idx), bytesRead, _bytesTotal, rate, null);
        }

        private string Cur(int idx) => idx >= 0 && idx < _spool.Count ? _spool[idx].RelativePath : "";

        /// <summary>At most one tray frame per 250 ms; <paramref name="rate"/> is bytes per second since the last.</summary>
        private bool Due(long bytes, out long rate)
        {
            rate = 0;
            long now = Environment.TickCount64, dt = now - _lastTicks;
            if (dt < 250) return false;
            rate = Math.Max(0, (long)((bytes - _lastBytes) * 1000.0 / dt));
            _lastTicks = now;
            _lastBytes = bytes;
            return true;
        }
    }
}
