using System.Threading.Channels;

namespace PriviRen.RC.Transfer;

/// <summary>
/// The transfer state machine for a whole session. It owns the one pipe, the cancel and
/// teardown edge, and the queue of offers that arrive while the pipe is busy. It is NOT the
/// engine half (chunking, hashing, the write/verify pipeline); see
/// <seealso cref="TransferChannel"/>.
/// </summary>
/// <remarks>
/// Concurrency: everything mutable is guarded by <c>_lock</c>. The send/receive bodies run
/// OUTSIDE it.
/// </remarks>
internal sealed class TransferSession : IDisposable
{
    private readonly TransferChannelGate _gate = new();
    private readonly object _lock = new();
    private readonly Action<byte[]> _emit;
    private readonly Action<string> _log;
    private TransferChannel? _channel;
    private bool _disposed;

    // The transfer that owns the wire right now, and the token that cancels it.
    private Task? _active;
    private CancellationTokenSource? _activeCts;
    private byte[]? _inFlightOffer;
    private int _currentXferId;

    // ---- Finished transfers ----------------------------------------------------------------
    //
    // Ids of the last transfers that ended. A late non-offer frame for one of them is dropped.
    // Older ids fall off the end.
    private readonly int[] _finishedXferIds = new int[8];
    private int _finishedNext;

    private void RememberFinished(int id)
    {
        if (id == 0) return;
        _finishedXferIds[_finishedNext] = id;
        _finishedNext = (_finishedNext + 1) % _finishedXferIds.Length;
    }

    private bool IsFinished(int id)
    {
        if (id == 0) return false;
        foreach (var f in _finishedXferIds)
            if (f == id) return true;
        return false;
    }
    // ---- Stale / foreign frames ----------------------------------------------------------
    //
    // Two separate counts. One counts frames of a transfer that has already finished. The
    // other counts frames of a different transfer than the one running.

    /// <summary>
    /// Frames whose transfer had already finished when they arrived.
    /// </summary>
    private long _staleFramesDropped;

    /// <summary>Frames tagged with a transfer other than the one currently running.</summary>
    private long _foreignFramesDropped;

    public long ForeignFrameCount
    {
        get
        {
            return Interlocked.Read(ref _foreignFramesDropped)
                + Interlocked.Read(ref _staleFramesDropped);
        }
    }

    /// <summary>
    /// Compares two frame bodies. This is byte equality of protocol bytes, not a text
    /// comparison.
    /// </summary>
    private static bool SameBytes(byte[] a, byte[] b)
        => a.Length == b.Length && a.AsSpan().SequenceEqual(b);

    /// <summary>
    /// Checks whether this is the exact OFFER frame (body) we are already receiving or holding.
    /// A duplicate offer is ignored rather than admitted a second time.
    /// </summary>
    private bool IsRetransmit(byte[] p)
    {
        lock (_lock)
        {
            if (_inFlightOffer != null && SameBytes(_inFlightOffer, p)) return true;
            foreach (var s in _stashedOffers)
                if (SameBytes(s, p)) return true;
            return false;
        }
    }

    // Independent numbers, so each one means exactly one thing.
    private long _stashedTotal;       // offers held because the pipe was busy
    private long _replayedTotal;      // held offers started once the pipe freed
    private long _droppedOverflow;    // offers refused because the queue was already full
    private long _duplicatesDropped;  // re-sent offers ignored as duplicates

    /// <summary>Offers held because the pipe was busy.</summary>
    public long StashedOfferCount => Interlocked.Read(ref _stashedTotal);

    /// <summary>Held offers that were started once the pipe freed.</summary>
    public long ReplayedOfferCount => Interlocked.Read(ref _replayedTotal);

    /// <summary>
    /// Offers that arrived while the pipe was busy and could not be held because the queue was
    /// full.
    /// </summary>
    public long DroppedOfferCount => Interlocked.Read(ref _droppedOverflow);

    /// <summary>Re-sent offers that were ignored because the same offer was already in hand.</summary>
    public long DuplicateOfferCount => Interlocked.Read(ref _duplicatesDropped);

    /// <summary>
    /// The pipe that carries transfers. There is one per session, created on first use under
    /// <c>_lock</c>.
    /// </summary>
    public TransferChannel Channel
    {
        get
        {
            lock (_lock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(TransferSession));
                return _channel ??= new TransferChannel(_emit, _log);
            }
        }
    }

    /// <param name="emitPacket10Bytes">Sends one decoded transfer frame.</param>
    /// <param name="log">Diagnostics sink. Falls back to a no-op.</param>
    public TransferSession(Action<byte[]> emitPacket10Bytes, Action<string>? log)
    {
        _emit = emitPacket10Bytes ?? throw new ArgumentNullException(nameof(emitPacket10Bytes));
        _log  = log ?? (_ => { });
    }

    /// <summary>
    /// True when no transfer owns the wire. This is a pure read and never waits.
    /// <see cref="WaitForIdleAsync"/> waits for the current transfer to unwind.
    /// </summary>
    public bool IsFree => _gate.IsFree;

    /// <summary>
    /// How many bytes the current transfer channel holds queued. Returns 0 when there is no
    /// channel.
    /// </summary>
    public long QueuedBytes
    {
        get
        {
            lock (_lock) return _channel?.QueuedBytes ?? 0;
        }
    }

    /// <summary>
    /// What kind of transfer owns the wire right now. It is for logs, not logic: the value is
    /// sampled and may already have changed.
    /// </summary>
    public ChannelUse Current => _gate.Current;

    /// <summary>The id of the transfer that owns the wire, or 0 while none does.</summary>
    public int CurrentTransferId { get { lock (_lock) return _currentXferId; } }

    /// <summary>True while an incoming offer is being held until the pipe frees up.</summary>
    public bool HasStashedOffer { get { lock (_lock) return _stashedOffers.Count > 0; } }

    /// <summary>How many incoming offers may wait for the pipe at once.</summary>
    private const int MaxStashedOffers = 4;

    private readonly Queue<byte[]> _stashedOffers = new();

    private void StashOffer(byte[] payload)
    {
        lock (_lock)
        {
            // Bounded, and refusal is counted: an unbounded queue would let a misbehaving or
            // hostile peer grow this without limit.
            if (_stashedOffers.Count >= MaxStashedOffers)
            {
                Interlocked.Increment(ref _droppedOverflow);
                _log($"[XFER] ⚠ {MaxStashedOffers} offers already waiting and another arrived — dropping it. " +
                     $"The far end is starting transfers faster than this one can finish them.");
                return;
            }
            _stashedOffers.Enqueue(payload);
        }
        Interlocked.Increment(ref _stashedTotal);
        _log($"[XFER] the far end offered a transfer while the pipe is busy ({_gate}) — " +
             $"held it; it starts the moment this one finishes.");
    }

    /// <param name="startReceive">Runs the receive half on the channel once an offer is
    /// admitted. Non-offer frames are pushed straight into the live channel.</param>
    public void PushInbound(byte[] payload, Func<TransferChannel, CancellationToken, Task>? startReceive)
    {
        if (payload == null || payload.Length == 0) return;

        TransferChannel ch;
        lock (_lock)
        {
            if (_disposed) return;
            ch = _channel ??= new TransferChannel(_emit, _log);
        }

        var peekId = TransferProtocol.PeekTransferId(payload);
        bool isOffer = TransferChannel.LooksLikeOffer(payload);

        bool finished;
        lock (_lock) finished = !isOffer && IsFinished(peekId);
        if (finished)
        {
            // Must come BEFORE the !isOffer pass-through below — a stale cancel is
            // !isOffer, so reaching the pass-through first would hand it to the live channel.
            if (Interlocked.Increment(ref _staleFramesDropped) == 1)
                _log($"[XFER] a frame arrived for transfer {peekId}, which has already " +
                     $"finished — dropped. It was in flight when that transfer ended.");
            return;
        }
        if (!isOffer && peekId != 0 && _currentXferId != 0 && peekId != _currentXferId)
        {
            // A transfer frame tagged with a different transfer than the one running: dropped.
            if (Interlocked.Increment(ref _foreignFramesDropped) == 1)
                _log($"[XFER] a frame arrived belonging to transfer {peekId}, not the one " +
                     $"running ({_currentXferId}) — dropped. Something on the far end is still " +
                     $"sending after a transfer it thinks is over.");
            return;
        }

        if (!isOffer)
        {
            ch.PushIncoming(payload);
            return;
        }
        if (IsRetransmit(payload))
        {
            // The same offer is already running or already held. A second copy would fight it.
            Interlocked.Increment(ref _duplicatesDropped);
            _log($"[XFER] the far end re-sent an offer we are already handling — ignoring the duplicate.");
            return;
        }
        if (!_gate.TryAcquire(ChannelUse.Receiving))
        {
            // Another transfer owns the wire: hold the offer and start it when the pipe frees.
            StashOffer(payload);
            return;
        }

        if (startReceive == null)
        {
            _gate.Release();
            _log($"[XFER] an OFFER arrived but this side has no receiver wired up — ignoring it.");
            return;
        }

        lock (_lock)
        {
            _inFlightOffer = payload;
            _currentXferId = peekId;
        }
        ch.PushIncoming(payload);
        StartReceiveTask(ch, startReceive);
    }

    /// <summary>
    /// Runs the receive half on a pool thread. When it ends, however it ends, the pipe is
    /// released and the next held offer starts.
    /// </summary>
    private void StartReceiveTask(TransferChannel ch, Func<TransferChannel, CancellationToken, Task> startReceive)
    {
        var cts = new CancellationTokenSource();
        lock (_lock) _activeCts = cts;
        Task run = Task.Run(async () =>
        {
            try
            {
                await startReceive(ch, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                _log("[XFER] receive ended with an error: " + e.Message);
            }
            finally
            {
                FinishAndDrain(cts);
            }
        });
        lock (_lock) if (_activeCts == cts) _active = run;
    }

    /// <summary>
    /// Runs an outgoing transfer if the pipe is free. Returns false without running
    /// <paramref name="body"/> when another transfer owns the wire. Otherwise it awaits the send
    /// and returns true.
    /// </summary>
    public async Task<bool> TryRunSendAsync(Func<TransferChannel, int, CancellationToken, Task> body)
    {
        if (body == null) throw new ArgumentNullException(nameof(body));
        if (!_gate.TryAcquire(ChannelUse.Sending)) return false;

        int sendId = TransferProtocol.NextTransferId();
        lock (_lock) _currentXferId = sendId;

        var cts = new CancellationTokenSource();
        TransferChannel ch;
        lock (_lock)
        {
            if (_disposed)
            {
                _gate.Release();
                return false;
            }
            ch = _channel ??= new TransferChannel(_emit, _log);
            _activeCts = cts;
        }

        if (ch.EndQuarantine())
            _log("[XFER] the channel was parked when the last transfer ended — un-parking it, because this side is starting a new one and the far end's answer arrives here.");

        Task run = RunSendAsync();
        lock (_lock) if (_activeCts == cts) _active = run;
        await run.ConfigureAwait(false);
        return true;

        async Task RunSendAsync()
        {
            try
            {
                await body(ch, sendId, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                _log("[XFER] send ended with an error: " + e.Message);
            }
            finally
            {
                FinishAndDrain(cts);
            }
        }
    }

    /// <summary>
    /// Waits up to <paramref name="waitMs"/> for the pipe to free, then tries the send.
    /// </summary>
    public async Task<bool> TryRunSendAsync(Func<TransferChannel, int, CancellationToken, Task> body, int waitMs)
    {
        int waited = 0;
        while (!_gate.IsFree && waited < waitMs)
        {
            await Task.Delay(50).ConfigureAwait(false);
            waited += 50;
        }
        if (waited > 0)
            _log($"[XFER] waited {waited}ms for the pipe before starting the send.");
        return await TryRunSendAsync(body).ConfigureAwait(false);
    }

    /// <summary>Starts tearing down the running transfer and cancels its token.</summary>
    public void BeginCancel()
    {
        CancellationTokenSource? cts;
        lock (_lock) cts = _activeCts;
        _gate.BeginTeardown();
        try { cts?.Cancel(); } catch { }
    }

    /// <summary>
    /// Waits up to <paramref name="timeoutMs"/> for the running transfer to unwind. Returns
    /// whether the pipe is free.
    /// </summary>
    public async Task<bool> WaitForIdleAsync(int timeoutMs)
    {
        Task? t;
        lock (_lock) t = _active;
        if (t != null)
        {
            if (await Task.WhenAny(t, Task.Delay(timeoutMs)).ConfigureAwait(false) != t)
                _log($"[XFER] transfer did not unwind within {timeoutMs}ms — the pipe stays claimed.");
        }
        return _gate.IsFree;
    }

    /// <summary>
    /// The terminal edge of every send and receive. Only while the active state still belongs
    /// to <paramref name="cts"/> does it clear it, remember the finished id, park the channel
    /// (dropping what the transfer left in it), release the pipe and start the next held
    /// offer; after a reset the pipe may already be the next transfer's.
    /// </summary>
    private void FinishAndDrain(CancellationTokenSource cts)
    {
        bool owned;
        lock (_lock)
        {
            owned = _activeCts == cts;
            if (owned)
            {
                _activeCts = null;
                _active = null;
                _inFlightOffer = null;
                RememberFinished(_currentXferId);
                _currentXferId = 0;
                _channel?.Quarantine();
            }
        }
        try { cts.Dispose(); } catch { }
        if (!owned) return;
        _gate.Release();

        byte[] next;
        lock (_lock)
        {
            if (_disposed || _stashedOffers.Count == 0) return;
            next = _stashedOffers.Dequeue();
        }
        Interlocked.Increment(ref _replayedTotal);
        _log("[XFER] pipe free — starting the transfer the far end offered while it was busy.");
        var handler = ReceiveHandler;
        if (handler == null)
        {
            _log("[XFER] ⚠ a held offer cannot start — no receive handler is wired up.");
            return;
        }
        PushInbound(next, handler);
    }

    /// <summary>
    /// The receive half used by <see cref="PushInbound(byte[])"/> and for held offers once the
    /// pipe frees.
    /// </summary>
    public Func<TransferChannel, CancellationToken, Task>? ReceiveHandler { get; set; }

    /// <summary>
    /// Pushes an inbound frame using <see cref="ReceiveHandler"/> as the receive half.
    /// </summary>
    public void PushInbound(byte[] payload) => PushInbound(payload, ReceiveHandler);

    /// <summary>
    /// One session object spans many connections. This clears the channel, the running
    /// transfer, and the held offers so nothing carries over into the next connection.
    /// </summary>
    public void ResetForNewSession()
    {
        TransferChannel? ch;
        CancellationTokenSource? cts;
        lock (_lock)
        {
            if (_disposed) return;
            ch = _channel;
            cts = _activeCts;
            _channel = null;
            _activeCts = null;
            _active = null;
            _inFlightOffer = null;

            RememberFinished(_currentXferId);
            _currentXferId = 0;
            _stashedOffers.Clear();
        }

        try { cts?.Cancel(); } catch { }
        try { ch?.Dispose(); } catch { }
        _gate.Release();
    }

    public void Dispose()
    {
        TransferChannel? ch;
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            ch = _channel;
            _channel = null;
            _stashedOffers.Clear();
        }
        try { _activeCts?.Cancel(); } catch { }
        try { ch?.Dispose(); } catch { }
    }
}
