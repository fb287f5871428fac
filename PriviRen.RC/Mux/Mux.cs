using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Channels;

namespace PriviRen.RC.Mux;

/// <summary>One priority class of a <see cref="MuxConnection"/>: strict latency lanes preempt
/// weighted bulk bytes at every chunk boundary.</summary>
internal enum MuxPriority
{
    /// <summary>Latency lane: ≤ <see cref="MuxConnection.ChunkSize"/> of wait behind any bulk.</summary>
    Strict,
    /// <summary>Bulk lane: byte-fair (weighted virtual-time) sharing with its class peers, and
    /// strictly in the background behind every <see cref="Strict"/> lane.</summary>
    Weighted,
}

/// <summary>Declaration of one mux stream. A stream not declared by both sides is a hard fault,
/// never an auto-create.</summary>
/// <param name="Id">Wire stream id (0..255); both sides must declare the identical set.</param>
/// <param name="Name">Diagnostic name ("data", "video-0", …).</param>
/// <param name="Priority">Strict latency lane or weighted bulk lane.</param>
/// <param name="Weight">Bulk share weight (relative byte throughput); ignored for
/// <see cref="MuxPriority.Strict"/>.</param>
/// <param name="Window">Flow-control window in bytes: the most un-credited data the peer may have
/// in flight to this stream, and likewise our allowance of theirs.</param>
internal readonly record struct MuxStreamSpec(
    byte Id, string Name, MuxPriority Priority, int Weight, int Window);

/// <summary>
/// Application-level stream multiplexer over one ordered carrier stream. Strict streams are served
/// ahead of every weighted chunk at each chunk boundary; weighted streams share the carrier by
/// weighted fair queueing on byte-count virtual time. Each stream has a credit-based flow-control
/// window, and a writer blocks once <see cref="SendQueueCap"/> un-transmitted bytes are queued on
/// its stream. A carrier failure faults every stream with the cause.
/// </summary>
/// <remarks>
/// <para>Framing per stream on the carrier: <c>[id u8][kind u8][len u16 LE][payload]</c>.
/// DATA/CREDIT/CLOSE. CLOSE is half-duplex: each side sends its own and keeps reading its peer's
/// until the carrier closes.</para>
/// </remarks>
internal sealed class MuxConnection : IDisposable
{
    /// <summary>Maximum payload bytes per DATA frame: the strict-chunk-boundary granularity.</summary>
    public const int ChunkSize = 16 * 1024;
    private const int HeaderSize = 4;        // id u8 + kind u8 + len u16 LE
    private const byte KindData = 1;
    private const byte KindCredit = 2;       // u64 LE: peer's cumulative consumed bytes on this stream
    private const byte KindClose = 3;        // sender closed its direction for this stream

    /// <summary>Un-transmitted bytes one stream may have queued before its writer blocks
    /// (generous: elastic bulk keeps throughput; small enough to bound memory).</summary>
    public const int SendQueueCap = 1 << 20;

    private readonly Stream _carrier;
    private readonly Action? _closeUnderlying;
    private readonly Dictionary<byte, MuxStream> _streams = new();
    // Strict streams in declaration order; weighted streams in declaration order.
    private readonly List<MuxStream> _strict = new();
    private readonly List<MuxStream> _weighted = new();
    private readonly Queue<byte[]> _control = new();   // prepared CREDIT/CLOSE frames (tiny, kept
                                                        // weight-exempt and strict-ahead)
    private readonly object _gate = new();
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly CancellationTokenSource _cts = new();
    private readonly TaskCompletionSource _done =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private double _clock;                  // WFQ virtual time (bytes/weight scale)
    // 0 = operating; 1 = faulted (set once, by the first Break).
    private int _faulted;
    public Task Completion => _done.Task;
    public Exception? Fault { get; private set; }
    public bool IsFaulted => Volatile.Read(ref _faulted) != 0;

    /// <summary>Wraps the carrier and declares the (identical-on-both-sides) stream set.</summary>
    /// <param name="closeUnderlying">Called (once) on teardown/fault so a source that outlives the
    /// carrier is hard-closed instead of lingering half-open.</param>
    public MuxConnection(Stream carrier, IEnumerable<MuxStreamSpec> specs,
        Action? closeUnderlying = null)
    {
        _carrier = carrier;
        _closeUnderlying = closeUnderlying;
        foreach (var spec in specs)
        {
            var s = new MuxStream(this, spec);
            _streams.Add(spec.Id, s);
            (spec.Priority == MuxPriority.Strict ? _strict : _weighted).Add(s);
        }
    }

    /// <summary>Bytes this side framed onto the carrier.</summary>
    public long BytesSent;
    /// <summary>Bytes this side read off the carrier.</summary>
    public long BytesRecv;

    /// <summary>The mux stream for a declared id (throws for an undeclared one).</summary>
    public MuxStream Stream(byte id) => _streams[id];

    /// <summary>All declared streams.</summary>
    public IEnumerable<MuxStream> Streams => _streams.Values;

    /// <summary>Starts the reader and writer loops. <see cref="Completion"/> resolves when the
    /// connection is torn down, and the streams' pending I/O fails with the cause.</summary>
    public void Start()
    {
        _ = Task.Run(WriteLoopAsync);
        _ = Task.Run(ReadLoopAsync);
    }

    private void Break(Exception? why)
    {
        // Only the first caller tears down.
        if (Interlocked.Exchange(ref _faulted, 1) != 0) return;
        Fault = why;
        try { _cts.Cancel(); } catch { }
        // Hard-close the source so a torn-down attempt cannot linger half-open.
        try { _closeUnderlying?.Invoke(); } catch { }
        // The carrier dies too.
        try { _carrier.Dispose(); } catch { }
        var down = why ?? new IOException("mux connection closed");
        foreach (var s in _streams.Values) { s.FailAll(down, clean: why == null); }
        // Wake every writer blocked at the queue cap.
        lock (_gate) { Monitor.PulseAll(_gate); }
        _done.TrySetResult();
    }

    /// <inheritdoc/>
    public void Dispose() => Break(null);

    // ---- arbitration ----------------------------------------------------------------------------

    private void Wake()
    {
        if (_wake.CurrentCount == 0) { try { _wake.Release(); } catch (SemaphoreFullException) { } }
    }

    /// <summary>Picks the next frame to write: queued control frames first, then the first eligible
    /// strict stream in declaration order, then the eligible weighted stream with the lowest virtual
    /// time (ties go to the earlier-declared stream).</summary>
    private byte[]? PickNext(out MuxStream? from)
    {
        from = null;
        lock (_gate)
        {
            if (_control.Count > 0) return _control.Dequeue();
            MuxStream? best = null;
            foreach (var s in _strict)                       // strict first: any eligible chunk beats any weighted chunk
            {
                if (s.Eligible) { best = s; break; }
            }
            if (best == null)
            {
                foreach (var s in _weighted)
                    if (s.Eligible && (best == null || s.VTime < best.VTime)) best = s;
            }
            if (best == null) return null;
            var frame = best.TakeChunk();
            if (best.Spec.Priority == MuxPriority.Weighted)
            {
                // The class clock follows the served stream's virtual time, and the served stream
                // advances by its bytes/weight.
                if (_clock < best.VTime) _clock = best.VTime;
                best.VTime += (double)(frame.Length - HeaderSize) / best.Spec.Weight;
            }
            from = best;
            // A queue slot freed — wake writers blocked at the queue cap.
            Monitor.PulseAll(_gate);
            return frame;
        }
    }

    internal void OnBacklogStart(MuxStream s)
    {
        // Caller holds _gate. A stream joining the backlog is clamped up to the class clock.
        if (s.VTime < _clock) s.VTime = _clock;
    }

    private async Task WriteLoopAsync()
    {
        try
        {
            var ct = _cts.Token;
            while (!ct.IsCancellationRequested)
            {
                var frame = PickNext(out _);
                if (frame == null) { await _wake.WaitAsync(ct).ConfigureAwait(false); continue; }
                await _carrier.WriteAsync(frame, ct).ConfigureAwait(false);
                Interlocked.Add(ref BytesSent, frame.Length);
            }
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
        catch (Exception e) { Break(e); }
    }

    private async Task ReadLoopAsync()
    {
        var head = new byte[HeaderSize];
        try
        {
            var ct = _cts.Token;
            while (!ct.IsCancellationRequested)
            {
                if (!await ReadExactAsync(head, ct).ConfigureAwait(false))
                    throw new IOException("mux carrier closed by the peer");
                byte id = head[0], kind = head[1];
                int len = head[2] | (head[3] << 8);
                if (!_streams.TryGetValue(id, out var s))
                    throw new IOException($"mux frame for unknown stream {id}");
                var payload = len == 0 ? Array.Empty<byte>() : new byte[len];
                if (len > 0 && !await ReadExactAsync(payload, ct).ConfigureAwait(false))
                    throw new IOException("mux carrier closed mid-frame");
                Interlocked.Add(ref BytesRecv, HeaderSize + len);
                switch (kind)
                {
                    case KindData:
                        if (len == 0 || len > ChunkSize)
                            throw new IOException($"mux DATA length {len} out of range");
                        s.Deliver(payload);   // throws (→ fault) on a peer overrunning the window
                        break;
                    case KindCredit:
                        if (len != 8) throw new IOException("mux CREDIT malformed");
                        s.AddCredit(BinaryPrimitives.ReadUInt64LittleEndian(payload));
                        Wake();   // a window edge can unblock a strict/queued chunk
                        break;
                    case KindClose:
                        s.RemoteClosed();
                        break;
                    default:
                        throw new IOException($"mux frame kind {kind} unknown");
                }
            }
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
        catch (Exception e) { Break(e); }
    }

    private async Task<bool> ReadExactAsync(byte[] buf, CancellationToken ct)
    {
        int off = 0;
        while (off < buf.Length)
        {
            int n = await _carrier.ReadAsync(buf.AsMemory(off), ct).ConfigureAwait(false);
            if (n <= 0) return false;
            off += n;
        }
        return true;
    }

    private void QueueControl(byte[] frame)
    {
        lock (_gate) _control.Enqueue(frame);
        Wake();
    }

    internal void SendCredit(byte sid, ulong consumedTotal)
    {
        var frame = new byte[HeaderSize + 8];
        frame[0] = sid; frame[1] = KindCredit; frame[2] = 8; frame[3] = 0;
        BinaryPrimitives.WriteUInt64LittleEndian(frame.AsSpan(HeaderSize), consumedTotal);
        QueueControl(frame);
    }

    internal void SendClose(byte sid) =>
        QueueControl(new byte[] { sid, KindClose, 0, 0 });

    internal void Poke() => Wake();

    internal object Gate => _gate;      // teardown pulses bulk writers after fault

    /// <summary>One logical full-duplex channel over the mux connection:
    /// a <see cref="System.IO.Stream"/> whose writes are framed DATA chunks and whose
    /// reads are the peer's chunks of this same id, in order. Declared on both sides before the
    /// first byte; never auto-created (a frame for an unknown id is a hard fault).</summary>
    internal sealed class MuxStream : Stream
    {
        private readonly MuxConnection _c;
        public MuxStreamSpec Spec { get; }
        public string Name => Spec.Name;
        // Send side (under _c._gate).
        private readonly Queue<byte[]> _q = new();
        private long _queuedBytes;       // un-transmitted cap charge (chunk − header)
        private long _sentTotal;         // bytes of this stream's chunks framed so far
        private long _creditTotal;       // peer's window in (sender half)
        internal double VTime;           // weighted virtual time
        private Exception? _sendErr;
        private bool _closedLocal;
        // Receive side (single reader).
        private readonly Channel<byte[]> _in = Channel.CreateUnbounded<byte[]>(
            new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
        private byte[] _cur = Array.Empty<byte>();
        private int _curOff;
        private long _received;          // peer chunks accepted (window check)
        private long _consumed;          // our app Read() consumption (credit source)
        private long _creditSent;
        private bool _readerDone;
        public long BytesWritten => Interlocked.Read(ref _sentTotal);

        internal MuxStream(MuxConnection c, MuxStreamSpec spec)
        {
            _c = c;
            Spec = spec;
            _creditTotal = spec.Window;
        }

        /// <summary>Eligible = has a whole chunk AND the window allows it. Caller holds gate.</summary>
        internal bool Eligible => _q.Count > 0 &&
            _sentTotal + (_q.Peek().Length - HeaderSize) <= _creditTotal;

        /// <summary>Dequeues the head chunk and charges the accounting (caller holds _c._gate).</summary>
        internal byte[] TakeChunk()
        {
            var f = _q.Dequeue();
            _queuedBytes -= f.Length - HeaderSize;
            _sentTotal += f.Length - HeaderSize;
            return f;
        }

        // ---------------------------- Stream: send ----------------------------

        /// <summary>Frames the bytes into ≤<see cref="ChunkSize"/> DATA units and queues them,
        /// blocking while the queue is full (bounded writer gate) or the stream is down.</summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            int o = 0;
            while (o < count)
            {
                int n = Math.Min(ChunkSize, count - o);
                var f = new byte[HeaderSize + n];
                f[0] = Spec.Id; f[1] = KindData;
                f[2] = (byte)(n & 0xff); f[3] = (byte)(n >> 8);
                Buffer.BlockCopy(buffer, offset + o, f, HeaderSize, n);
                lock (_c._gate)
                {
                    while (_queuedBytes >= SendQueueCap &&
                           _sendErr == null && !_c.IsFaulted && !_closedLocal)
                        Monitor.Wait(_c._gate);   // backpressure at the writer gate
                    if (_c.IsFaulted || _sendErr != null)
                        throw new IOException($"mux stream '{Name}' is down: " +
                                              $"{(_sendErr ?? _c.Fault)?.Message ?? "connection closed"}",
                                              _sendErr ?? _c.Fault);
                    if (_closedLocal) throw new IOException($"mux stream '{Name}' was closed for writing");
                    if (_q.Count == 0) _c.OnBacklogStart(this);   // backlog start: clamp to the class clock
                    _q.Enqueue(f);
                    _queuedBytes += n;
                }
                _c.Poke();
                o += n;
            }
        }

        public void Write(ReadOnlySpan<byte> buffer) => Write(buffer.ToArray(), 0, buffer.Length);

        public override void Flush()
        {
            // Queued chunks are sent by the connection's write loop; there is nothing to flush per stream.
        }

        /// <summary>Half-close OUR direction: no more writes will arrive; the peer learns when its reads
        /// drain to the CLOSE. The other direction stays fully open.</summary>
        public void CloseWrite()
        {
            lock (_c._gate) { if (_closedLocal) return; _closedLocal = true; Monitor.PulseAll(_c._gate); }
            _c.SendClose(Spec.Id);
        }

        // ---------------------------- Stream: receive ----------------------------

        /// <summary>Reads the peer's chunks of this id in DATA-frame order (arbitrary read sizes);
        /// returns 0 at the peer's CLOSE or when the mux connection was closed with no fault.</summary>
        public async ValueTask<int> ReadAsync(
            Memory<byte> buffer, CancellationToken ct = default)
        {
            if (buffer.Length == 0) return 0;
            while (_curOff >= _cur.Length)
            {
                if (_readerDone) return 0;
                try
                {
                    if (!await _in.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
                    {
                        _readerDone = true;   // clean peer CLOSE → orderly EOF
                        return 0;
                    }
                    if (_in.Reader.TryRead(out var chunk)) { _cur = chunk; _curOff = 0; break; }
                }
                catch (ChannelClosedException e)
                {
                    throw new IOException($"mux stream '{Name}' is down: " +
                                          $"{e.InnerException?.Message ?? e.Message}", e.InnerException);
                }
            }
            int n = Math.Min(buffer.Length, _cur.Length - _curOff);
            _cur.AsSpan(_curOff, n).CopyTo(buffer.Span);
            _curOff += n;
            Consumed(n);
            return n;
        }

        /// <summary>.NET Framework's Stream has no Memory overload to override: its array form is
        /// routed here so an awaited read waits on the channel, not on a blocked pool thread.</summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        public override int Read(byte[] buffer, int offset, int count)
            => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        private void Consumed(int n)
        {
            // Not reading stops the CREDIT updates, which stalls the peer's sender on its window.
            long total = Interlocked.Add(ref _consumed, n);
            // Export CREDIT once a quarter-window is consumed.
            if (total - _creditSent >= Spec.Window / 4)
            {
                _creditSent = total;
                _c.SendCredit(Spec.Id, (ulong)total);
            }
        }

        /// <summary>Accepts a peer chunk and posts it to the in-order queue for Read(). Enforces the
        /// per-stream window: a chunk beyond it throws from the reader loop, faulting the whole
        /// connection (the peer broke its own credit contract).</summary>
        internal void Deliver(byte[] payload)
        {
            _received += payload.Length;
            if (_received - Interlocked.Read(ref _consumed) > Spec.Window)
                throw new IOException(
                    $"mux stream '{Name}' overran its {Spec.Window:N0} B window (peer ignored credit)");
            _in.Writer.TryWrite(payload);
        }

        /// <summary>Peer's cumulative consumption for this id: reopens our send window.</summary>
        internal void AddCredit(ulong consumedTotal)
        {
            lock (_c._gate)
            {
                long next = (long)consumedTotal + Spec.Window;   // cumulative consumer credit
                if (next > _creditTotal) _creditTotal = next;
            }
        }

        /// <summary>Peer's CLOSE for this id: remaining chunks deliver, then Read returns 0.</summary>
        internal void RemoteClosed() => _in.Writer.TryComplete(null);

        /// <summary>Connection torn down: fail the pending reader and any blocked/future write
        /// (including a writer waiting at the per-stream cap).</summary>
        internal void FailAll(Exception err, bool clean)
        {
            lock (_c._gate) { _sendErr = err; Monitor.PulseAll(_c._gate); }
            _in.Writer.TryComplete(clean ? null : err);
        }

        /// <summary>Send/read position diagnostic.</summary>
        public string PositionText =>
            $"mux '{Name}' sent {BytesWritten:N0} B, read {Interlocked.Read(ref _consumed):N0} B";

        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long o, SeekOrigin so) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
    }
}
