using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;

namespace PriviRen.RC.Transfer;

// ═══════════════════════════════════════════════════════════════════════════
//  One transfer shaped like one hose.
//
//  A socket is a byte STREAM: there is no message boundary, so whatever reader
//  turns bytes back into FRAMES is where corruption enters. Rather than write a
//  second frame reader, the pipe IS a Stream pair and the reader is the same
//  TransferProtocol.ReadFrameAsync.
//
//  This makes clipboard-with-folders exercise exactly the code that moves
//  native folders. A route that needs a fresh transport and a fresh reader
//  inherits neither.
// ═══════════════════════════════════════════════════════════════════════════
internal sealed class TransferChannel : IDisposable {
    // Bytes currently sitting in the pipe, not yet consumed by the reader.
    long _queuedBytes;
    public long QueuedBytes => System.Threading.Interlocked.Read(ref _queuedBytes);
    // Not bounded: TCP already is.
    readonly BlockingCollection<byte[]> _incoming = new();

    byte[]? _curChunk;
    int _curOffset;

    readonly MemoryStream _outBuf = new();
    readonly object _outLock = new();
    readonly Action<byte[]> _emit;
    readonly Action<string> _log;
    volatile bool _disposed;

    // Set when a transfer ends, so that frames still arriving for it are not left for the
    // next one. The dispatcher reads it to drop — not execute — such frames.
    volatile bool _quarantined;
    public bool Quarantined => _quarantined;

    // Whether the one-line notice about a dropped frame has been logged for this stall.
    volatile bool _quarantineSaidSo;

    // Frames refused while quarantined. Read it when reasoning about a hang: zero means
    // nothing actually arrived, and the hang is somewhere else.
    long _droppedWhileQuarantined;
    public long DroppedWhileQuarantined => Interlocked.Read(ref _droppedWhileQuarantined);

    // Lift the quarantine. Returns whether anything was lifted — i.e. whether the channel
    // had been parked.
    public bool EndQuarantine() {
        if (!_quarantined) return false;
        _quarantined = false;
        return true;
    }

    public TransferChannel(Action<byte[]> emitPacket10Bytes, Action<string>? log = null) {
        _emit = emitPacket10Bytes ?? throw new ArgumentNullException(nameof(emitPacket10Bytes));
        _log = log ?? (_ => { });
        Rx = new RxStreamView(this);
        Tx = new TxStreamView(this);
    }

    /// The ReadFrameAsync end. Hand this to TransferReceive / TransferSend.
    public Stream Rx { get; }

    /// The WriteFrameAsync end. Flushed as whole frames by construction — see TxStreamView.Flush.
    public Stream Tx { get; }

    /// Called by the dispatcher for each inbound clip-transfer payload.
    ///
    /// While quarantined a frame that cannot be an offer is DROPPED HERE, at the producer.
    /// An OFFER is what demands a decision, so it is the one thing that must still get
    /// through — otherwise the requester waits on it forever.
    public void PushIncoming(byte[] bytes) {
        if (_disposed || bytes is null || bytes.Length == 0) return;
        if (_quarantined) {
            if (!LooksLikeOffer(bytes)) {
                Interlocked.Increment(ref _droppedWhileQuarantined);
                if (!_quarantineSaidSo) {
                    _quarantineSaidSo = true;
                    _log("[XFER] ⚠ the channel is parked after a transfer ended and a "
                       + "frame that is not an OFFER arrived — dropped. If a transfer hangs "
                       + "from here, this is why: the far end is waiting for an answer this "
                       + "side threw away.");
                }
                return;
            }
            _quarantined = false;     // a fresh OFFER: normal service resumes
        }
        try {
            _incoming.Add(bytes);
            Interlocked.Add(ref _queuedBytes, bytes.Length);
        } catch (InvalidOperationException) { /* CompleteAdding after teardown */ }
    }

    // Park the channel and drain whatever an ended transfer left behind: frames before
    // the first offer are dropped, the offer and everything after it are kept in order.
    public void Quarantine() {
        _quarantined = true;
        _quarantineSaidSo = false;     // re-arm the one-line notice for this stall
        // The chunk a blocked read is parked on. Left in place it would deliver more bytes
        // of the abandoned frame after the channel has been turned around.
        _curChunk = null;
        _curOffset = 0;
        var keep = new List<byte[]>();
        while (_incoming.TryTake(out var dropped)) {
            Interlocked.Add(ref _queuedBytes, -dropped.Length);
            // Keep any offer that raced in — the requester may already be waiting on one.
            if (keep.Count == 0 && !LooksLikeOffer(dropped)) {
                Interlocked.Increment(ref _droppedWhileQuarantined);
                continue;
            }
            keep.Add(dropped);
        }
        if (keep.Count == 0) return;

        // Give the offer back — in order — so the next read sees it first. A fresh offer
        // ends the quarantine, as it does in PushIncoming.
        _quarantined = false;
        foreach (var b in keep) {
            try { _incoming.Add(b); Interlocked.Add(ref _queuedBytes, b.Length); }
            catch (InvalidOperationException) { return; }
        }
    }

    // An OFFER frame: a 9-byte header starting with [u8 FILE_OFFER][u32 length], where the
    // length counts exactly the bytes after the header. Structural rather than "starts with
    // the tag" — other bytes ride the same pipe and must not be mistaken for one.
    public static bool LooksLikeOffer(byte[] p) =>
        p is not null && p.Length >= 9 && p[0] == TransferProtocol.FrameOffer &&
        BitConverter.ToInt32(p, 1) == p.Length - 9;

    /// Signal EOF. The reader then finishes its current frame and reports end-of-stream
    /// rather than blocking for a frame that will never come.
    public void CloseIncoming() { try { _incoming.CompleteAdding(); } catch { } }

    // Lets the owner drop this channel rather than handing a half-used one to the next
    // transfer.
    public bool IsDisposed => _disposed;

    public void Dispose() {
        if (_disposed) return;
        _disposed = true;
        CloseIncoming();
        try { _incoming.Dispose(); } catch { }
        try { _outBuf.Dispose(); } catch { }
    }

    // ---- the inbound (rx) byte source ---------------------------------------

    int ReadInto(byte[] buf, int off, int count, CancellationToken ct = default) {
        if (count <= 0) return 0;
        if (_curChunk is null) {
            try {
                // Waits for a chunk or the close. The CancellationToken lets a cancelled
                // read unblock this Take rather than leaving it parked.
                if (!_incoming.TryTake(out _curChunk!, -1, ct)) return 0;
                Interlocked.Add(ref _queuedBytes, -_curChunk.Length);
            }
            catch (InvalidOperationException) { return 0; }   // closed => EOF
            _curOffset = 0;
        }
        int n = Math.Min(_curChunk.Length - _curOffset, count);
        Buffer.BlockCopy(_curChunk, _curOffset, buf, off, n);
        _curOffset += n;
        if (_curOffset >= _curChunk.Length) _curChunk = null;
        return n;
    }

    // ---- the outbound (tx) byte sink ----------------------------------------

    void WriteIntoBuf(ReadOnlySpan<byte> src) { lock (_outLock) _outBuf.Write(src); }

    void FlushBuf() {
        byte[] chunk;
        lock (_outLock) {
            if (_outBuf.Length == 0) return;
            chunk = _outBuf.ToArray();
            _outBuf.SetLength(0);
        }
        // One whole frame PER BUFFER, preserving frame separation.
        _emit(chunk);
    }

    // The inbound half. CanRead is the whole point; everything else throws so that a
    // reader accidentally pointed the wrong way fails loudly instead of corrupting.
    sealed class RxStreamView : Stream {
        readonly TransferChannel _ch;
        public RxStreamView(TransferChannel ch) { _ch = ch; }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException();
                                        set => throw new NotSupportedException(); }
        public override void Flush() { }

        public override int Read(byte[] buffer, int offset, int count)
            => _ch.ReadInto(buffer, offset, count);

        public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
            => new(Task.Run(() => {
                var tmp = new byte[buffer.Length];
                int n = _ch.ReadInto(tmp, 0, tmp.Length, ct);
                if (n > 0) tmp.AsSpan(0, n).CopyTo(buffer.Span);
                return n;
            }, ct));

        // .NET Framework's array overload, so a cancelled read unblocks here too.
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
            => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    // The outbound half. Every write is copied into an internal buffer; nothing crosses
    // until Flush, which the sender DOES call — so the sink can frame by flush boundary
    // rather than guessing at write boundaries.
    sealed class TxStreamView : Stream {
        readonly TransferChannel _ch;
        public TxStreamView(TransferChannel ch) { _ch = ch; }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException();
                                        set => throw new NotSupportedException(); }

        // Flush() is the frame sink, so async flush must be one frame per call too, not
        // the base class's no-op.
        public override void Flush() => _ch.FlushBuf();
        public override Task FlushAsync(CancellationToken ct) { _ch.FlushBuf(); return Task.CompletedTask; }

        public override void Write(byte[] buffer, int offset, int count)
            => _ch.WriteIntoBuf(buffer.AsSpan(offset, count));
        public void Write(ReadOnlySpan<byte> buffer) => _ch.WriteIntoBuf(buffer);
        public ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default) {
            _ch.WriteIntoBuf(buffer.Span);
            return ValueTask.CompletedTask;
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}

// Exclusion and the teardown window, in one object.
//
// Exactly one holder at a time, and no new holder while a teardown is in flight: a
// second clip arriving while the last one is still being torn down is refused at the
// gate rather than racing inside the drains.
internal sealed class TransferChannelGate {
    readonly object _lock = new();
    ChannelUse _use;
    bool _tearingDown;

    public bool IsFree                { get { lock (_lock) return _use == ChannelUse.None && !_tearingDown; } }
    public ChannelUse Current         { get { lock (_lock) return _use; } }
    public bool IsTearingDown         { get { lock (_lock) return _tearingDown; } }

    /// Claim the channel for `use`. False if another holder is active OR a teardown is in
    /// flight — a new clip must NOT start while the last one is still being drained.
    public bool TryAcquire(ChannelUse use) {
        if (use == ChannelUse.None) return false;
        lock (_lock) {
            if (_use != ChannelUse.None || _tearingDown) return false;
            _use = use;
            return true;
        }
    }

    /// Mark the start of the channel's release. The holder is cleared, but the teardown
    /// stays IN FLIGHT: TryAcquire refuses until Release(), and IsTearingDown is
    /// observable immediately.
    public void BeginTeardown() {
        lock (_lock) {
            if (_use == ChannelUse.None && !_tearingDown) return;
            _use = ChannelUse.None;
            _tearingDown = true;        // a NEW activation waits for the drains to finish
        }
    }

    public void Release() {
        lock (_lock) { _use = ChannelUse.None; _tearingDown = false; }
    }

    public override string ToString() { lock (_lock) return _tearingDown ? "TearingDown" : _use.ToString(); }
}
