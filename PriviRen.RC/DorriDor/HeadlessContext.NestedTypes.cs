/*
 * Nested helper types for the headless context: small settings and state records, an exit hook,
 * one update connection to the broker, and per-transfer session state. UpdateLane holds at most
 * one TLS stream. When CanAskAgain is set it reuses that stream with an UPDATE-NEXT message;
 * otherwise it drops the stream and reopens it with a HELLO. Any failure drops the stream and
 * returns null. XferReceiveSession turns receive and verify progress into DDC-XFER-STATE messages,
 * throttled to one per 250 ms. XferPullSession only carries a path snapshot, a cancel token and
 * its owner.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using PriviRen.RC;
using PriviRen.RC.Shared;
using PriviRen.RC.Transfer;
using PriviRen.RC.Wire;

namespace DorriDor;

internal partial class HeadlessContext : System.Windows.Forms.ApplicationContext
{
    private sealed partial record UnattendedPwRecord
    {
        /// <summary>
        /// Lets the record be unpacked in salt, hash, iterations order, as in var (s, h, n) = rec.
        /// </summary>
        public void Deconstruct(out string Salt, out string Hash, out int Iterations)
        {
            Salt = this.Salt;
            Hash = this.Hash;
            Iterations = this.Iterations;
        }
    }

    private sealed record TempPwConfigRecord(bool Enabled, int Length, string Charset);

    private sealed record DirectLaneConfigRecord(bool Enabled);

    /// <summary>
    /// TransfersAllowed is true unless it is given explicitly.
    /// </summary>
    private sealed record XferConfigRecord(int MinFreeGb, bool TransfersAllowed = true);

    private sealed class DdcExitListener : ExitSignalParticipant
    {
        protected override void ExitGracefully()
        {
            // Held input is released before the log is flushed, each within ExitGraceMs;
            // exceptions from either are swallowed so the process still exits with code 0.
            Log("[EXIT] Shutdown requested — releasing held input, then flushing the log.");
            try { _inputEngine.RequestShutdownRelease(ExitGraceMs); } catch { }
            try { AsyncFileLog.Shutdown(ExitGraceMs); } catch { }
            Environment.Exit(0);
        }
    }

    private sealed record UpdateStateRecord(long LastSequence, string LastCommit,
                                            string LastVersion, DateTime LastUtc);

    private sealed class UpdateLane : IDisposable
    {
        private readonly string _release;
        private readonly Action<string> _log;
        /// <summary>
        /// Returns the TLS stream, or null when no connection could be made this time.
        /// </summary>
        private readonly Func<CancellationToken, Task<Stream?>> _open;
        private TcpClient? _tcp;
        private Stream? _ssl;
        /// <summary>
        /// _dials counts successful opens and _filesOnOpenLane counts requests sent on a reused
        /// stream; only Describe reports them.
        /// </summary>
        private int _dials;
        private int _filesOnOpenLane;

        /// <param name="open">Opens the lane up to and including TLS; null dials the broker of
        /// <see cref="DDMMSConfig"/> with its pin. Everything after it works on the stream it gives.</param>
        public UpdateLane(string release, Action<string> log, Func<CancellationToken, Task<Stream?>>? open = null)
        {
            _release = release;
            _log = log;
            _open = open ?? DialAsync;
        }

        public bool CanAskAgain { get; set; }

        public Stream? Stream => _ssl;

        /// <summary>Send one retrieve on this lane: ask again on the open connection only when
        /// <see cref="CanAskAgain"/> holds, otherwise drop and open fresh.</summary>
        public async Task<BrokerMessage?> RequestAsync(string path, CancellationToken ct)
        {
            try
            {
                // Reuse needs both an open stream and CanAskAgain. Every send clears CanAskAgain,
                // so the caller must set it again after each reply or the next call reconnects.
                if (_ssl is not null && CanAskAgain)
                {
                    var next = new Dictionary<string, string> { ["RELEASE"] = _release };
                    // PATH is left out when the path is empty; path itself must not be null, since
                    // its Length is read.
                    if (path.Length > 0) next["PATH"] = path;
                    await DDMMSConnection.SendAsync(_ssl, "DDMMS-UPDATE-NEXT/1", next, ct)
                                          .ConfigureAwait(false);
                    _filesOnOpenLane++;
                    CanAskAgain = false;
                    return await DDMMSConnection.ReadMessageAsync(_ssl, ct).ConfigureAwait(false);
                }

                // Disposes any previous stream and TCP client before opening a new one.
                Drop();

                var cfg = DDMMSConfig.Current;
                Stream? ssl = await _open(ct).ConfigureAwait(false);
                // A null from the opener returns null without counting a dial, and _ssl stays
                // null.
                if (ssl is null) return null;
                _ssl = ssl;
                _dials++;

                var hello = new Dictionary<string, string>
                {
                    ["ROLE"] = "UPDATE",
                    ["SERIAL"] = cfg.Serial,
                    ["MACHINE-ID"] = LogUpload.MachineId(),
                    ["HOST"] = SafeMachineName(),
                    ["RELEASE"] = _release,
                };
                if (path.Length > 0) hello["PATH"] = path;
                await DDMMSConnection.SendAsync(_ssl, "DDMMS-HELLO/1", hello, ct).ConfigureAwait(false);
                CanAskAgain = false;
                return await DDMMSConnection.ReadMessageAsync(_ssl, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Only cancellation of ct is rethrown. A cancel from DialAsync's own 20-second
                // token has ct uncancelled, so it lands here: it is logged, the lane is dropped
                // and null is returned.
                _log("[UPD] update connection failed: " + ex.GetType().Name + ": " + ex.Message);
                Drop();
                return null;
            }
        }

        /// <summary>TCP to the broker of <see cref="DDMMSConfig"/>, then pinned TLS.</summary>
        private async Task<Stream?> DialAsync(CancellationToken ct)
        {
            var cfg = DDMMSConfig.Current;
            // Only the first resolved address is tried.
            IPAddress[] addrs = await Dns.GetHostAddressesAsync(cfg.DDMMSHost, ct).ConfigureAwait(false);
            if (addrs.Length == 0)
            {
                _log("[UPD] could not resolve " + cfg.DDMMSHost + " — no update this time.");
                return null;
            }
            var tcp = new TcpClient { NoDelay = true };
            // Stored before connecting so that Drop can dispose the client if the connect or the
            // TLS step throws.
            _tcp = tcp;
            using (var connCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // One token covers both the TCP connect and the TLS wrap, so 20 seconds bounds the
                // two together.
                connCts.CancelAfter(TimeSpan.FromSeconds(20));
                await tcp.ConnectAsync(addrs[0], cfg.DDMMSPort, connCts.Token).ConfigureAwait(false);
                return await DDMMSConnection.WrapTlsAsync(tcp, cfg.DDMMSHost, connCts.Token).ConfigureAwait(false);
            }
        }

        /// <summary>Close the connection and forget it, so the next ask opens fresh.</summary>
        public void Drop()
        {
            // Calling Drop again does nothing more, because both fields are already null.
            CanAskAgain = false;
            try { _ssl?.Dispose(); } catch { }
            try { _tcp?.Dispose(); } catch { }
            _ssl = null;
            _tcp = null;
        }

        /// <summary>
        /// Gives, for example, "3 connection(s) used, 5 file(s) asked for without a new TLS
        /// handshake."
        /// </summary>
        public string Describe()
            => _dials + " connection(s) used, " + _filesOnOpenLane + " file(s) asked for without a new TLS handshake.";

        public void Dispose() => Drop();
    }

    private sealed record UpdateLogSendRecord(string LastCommit, string LastPhase, DateTime LastUtc);

    private sealed partial class XferReceiveSession
    {
        /// <summary>
        /// Ensures the start message goes out once per session, on the first receive callback.
        /// </summary>
        internal bool startEmitted;
        internal string? saveDir;
        /// <summary>
        /// Shared with OnVerifyProgress, so receive and verify messages use one 250 ms throttle and
        /// one rate baseline.
        /// </summary>
        internal long xferLastEmitTicks;
        internal long xferLastEmitBytes;
        internal string? updateCommit;
        internal TransferChannel? channel;
        internal bool peerAborted;
        internal string? stoppedHere;
        internal bool pausedStop;
        /// <summary>
        /// Assigned after construction; default! only quiets the null warning.
        /// </summary>
        internal HeadlessContext owner = default!;

        internal void OnReceiveProgress(int curIdx, long bytesDone, long totalBytes)
        {
            if (!startEmitted)
            {
                startEmitted = true;
                ResetFreeCache();
                SendDducCommand("DDC-XFER-STATE/1\nPHASE: start\nDIR: down\n" + FileLines(curIdx) +
                                $"BYTES-TOTAL: {totalBytes}\n" + XferSpaceTrailer("down", saveDir) + "\n");
            }
            long nowTick = Environment.TickCount64;
            // Calls within 250 ms of the last emitted message send nothing.
            if (nowTick - xferLastEmitTicks < 250) return;
            long rate = 0;
            long dt = nowTick - xferLastEmitTicks;
            // Example: 500,000 bytes more over 250 ms gives 500000 * 1000 / 250 = 2,000,000 bytes
            // per second.
            if (dt > 0) rate = (long)((bytesDone - xferLastEmitBytes) * 1000.0 / dt);
            xferLastEmitTicks = nowTick;
            xferLastEmitBytes = bytesDone;
            // FILES-DONE is curIdx + 1, so index 0 reports FILES-DONE: 1.
            SendDducCommand(
                "DDC-XFER-STATE/1\nPHASE: progress\nDIR: down\n" +
                $"FILES-DONE: {curIdx + 1}\n" + FileLines(curIdx) +
                $"BYTES-DONE: {bytesDone}\n" +
                $"BYTES-TOTAL: {totalBytes}\n" +
                $"BYTES-PER-SEC: {rate}\n" +
                XferSpaceTrailer("down", saveDir) + "\n");
        }

        /// <summary>
        /// Has no start message, and its messages carry no file lines, only byte counts and the
        /// rate.
        /// </summary>
        internal void OnVerifyProgress(int curIdx, long bytesDone, long totalBytes)
        {
            long nowTick = Environment.TickCount64;
            if (nowTick - xferLastEmitTicks < 250) return;
            long rate = 0;
            long dt = nowTick - xferLastEmitTicks;
            if (dt > 0) rate = (long)((bytesDone - xferLastEmitBytes) * 1000.0 / dt);
            xferLastEmitTicks = nowTick;
            xferLastEmitBytes = bytesDone;
            SendDducCommand(
                "DDC-XFER-STATE/1\nPHASE: verify\nDIR: down\n" +
                $"BYTES-DONE: {bytesDone}\n" +
                $"BYTES-TOTAL: {totalBytes}\n" +
                $"BYTES-PER-SEC: {rate}\n" +
                XferSpaceTrailer("down", saveDir) + "\n");
        }

        /// <summary>
        /// Also sets updateCommit through the out parameter, and caches the result in saveDir for
        /// the space trailers.
        /// </summary>
        internal string? ResolveSaveDir(string token, int flags)
            => saveDir = ResolveReceiveRoot(token, flags, out updateCommit);

        /// <summary>
        /// Verify may run while disconnected only when the static flag allows it; otherwise the
        /// channel must be live and the broker connected. channel must already be set.
        /// </summary>
        internal bool CanVerifyNow() => s_xferVerifyWhenDisconnected
                                || (!channel!.IsDisposed && DDMMSConnection.IsConnected);

        internal void MarkPeerAborted() => peerAborted = true;

        internal void MarkStoppedHere(string why) => stoppedHere = why;

        internal void MarkPaused()
        {
            pausedStop = true;
        }

        /// <summary>
        /// 0 when the owner has no active _xfer.
        /// </summary>
        internal long QueuedBytes() => owner._xfer?.QueuedBytes ?? 0L;
    }

    private sealed partial class XferPullSession
    {
        /// <summary>
        /// Paths captured for this pull, read together with pullToken.
        /// </summary>
        internal IReadOnlyList<string>? pathSnapshot;
        internal CancellationToken pullToken;
        internal HeadlessContext owner = default!;
    }
}
