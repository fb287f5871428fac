using System.Buffers.Binary;

namespace PriviRen.RC.Direct;

/// <summary>
/// Per-lane transport state for one direct lane (Data, Audio, File). Tearing one lane down never
/// touches another lane. Status is republished to the link at the lifecycle edges: SetUp /
/// SetDown / Reset.
/// </summary>
internal sealed class DirectChannel
{
    private readonly object _writeLock = new();
    private volatile Stream? _stream;
    public required string Tag { get; init; }
    public bool Up => _stream != null;
    public Stream? CurrentStream => _stream;
    /// <summary>How the current attempt brought this lane up. Survives a later SetDown; cleared by
    /// Reset. Published with the lane status block.</summary>
    public volatile string Transport = "";
    public void SetUp(Stream s, string transport, string peer, bool pinned)
    {
        Transport = transport;
        PeerAddr = peer;
        Pinned = pinned;
        _stream = s;
        PublishToLink();
    }
    public void SetDown()
    {
        lock (_writeLock)
        {
            if (_stream == null) return;   // already down: idempotent, publishes nothing new
            _stream = null;
            Interlocked.Increment(ref _downCount);
        }
        PublishToLink();
    }
    /// <summary>Tears the lane down only when IT is still running on <paramref name="s"/> — a
    /// lane that has already moved to a fresh stream must not be torn down by a late observer of
    /// the stream it replaced.</summary>
    public void SetDownIf(Stream s)
    {
        if (ReferenceEquals(_stream, s)) SetDown();
    }
    public void Reset()
    {
        _stream = null;
        Transport = "";
        PeerAddr = "";
        Pinned = false;
        Interlocked.Exchange(ref BytesSent, 0);
        Interlocked.Exchange(ref BytesRecv, 0);
        Interlocked.Exchange(ref LastTxTicks, 0);
        Interlocked.Exchange(ref LastRxTicks, 0);
        // _downCount is per session: a reconnect is a new session.
        Interlocked.Exchange(ref _downCount, 0);
        Link.DropLane(Tag);
    }
    /// <summary>Republishes this lane's status block to the link.</summary>
    public void PublishToLink()
    {
        Link.ReportLane(Tag, Up, Transport, PeerAddr, Pinned,
            Interlocked.Read(ref BytesSent), Interlocked.Read(ref BytesRecv),
            Interlocked.Read(ref LastTxTicks), Interlocked.Read(ref LastRxTicks),
            DownCount);
    }
    // Lock-free liveness timestamps, written by the send/receive paths.
    public long LastTxTicks, LastRxTicks;   // MonoClock ticks; 0 = never on this attempt
    public volatile string PeerAddr = "";
    public volatile bool Pinned;
    // Bytes framed onto / read off this lane on the current attempt (cleared by Reset).
    public long BytesSent, BytesRecv;
    /// <summary>Times this lane has gone down on the current attempt. Reset per attempt.</summary>
    private long _downCount;
    public long DownCount => Interlocked.Read(ref _downCount);

    /// <summary>Frames and writes one lane message (<c>[type][u32 LE len][body_len bytes]</c>),
    /// serialized per lane. Any write failure drops THIS lane only (never the whole link) and
    /// returns false.</summary>
    public bool TryWriteFrame(byte type, byte[] body, int bodyLen, Action<string> log)
    {
        if (_stream == null) return false;
        var frame = new byte[5 + bodyLen];
        frame[0] = type;
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(1, 4), bodyLen);
        Buffer.BlockCopy(body, 0, frame, 5, bodyLen);
        lock (_writeLock)
        {
            var s = _stream;
            if (s == null) return false;   // a concurrent session teardown already dropped this lane
            try
            {
                s.Write(frame, 0, frame.Length);
                Interlocked.Add(ref BytesSent, frame.Length);
                LastTxTicks = MonoClock.Ticks;   // liveness: a successful send on THIS lane
                return true;
            }
            catch (Exception ex)
            {
                var pos = (s as PriviRen.RC.Crypto.PeerAuth.EncryptedStream)?.SendPosition
                          ?? (s as PriviRen.RC.Mux.MuxConnection.MuxStream)?.PositionText
                          ?? "position unknown";
                log($"[DIRECT:{Tag}] send failed ({ex.Message}) — dropping lane. sent {pos}.");
                // Drop THIS lane only — never the whole link.
                if (ReferenceEquals(_stream, s)) { _stream = null; Interlocked.Increment(ref _downCount); }
                return false;
            }
        }
    }
}

/// <summary>
/// The direct lanes (Data, Audio, File), the operator's capability offer for the multiplexer, the
/// operator's announced endpoint, and the pinned route of running file transfers.
/// </summary>
internal static class DirectChannels
{
    public enum Phase { Off, Trying, Up, Down }

    public static readonly DirectChannel Data = new() { Tag = "data" };
    public static readonly DirectChannel Audio = new() { Tag = "audio" };
    public static readonly DirectChannel File = new() { Tag = "file" };

    // The operator's capability offer: completed once per session with whether it offers the
    // multiplexer; replaced by a fresh instance on every new session.
    private static TaskCompletionSource<bool> s_muxOffer = NewMuxOffer();
    /// <summary>The endpoint the operator announced for a direct connection ("" when none).</summary>
    public static volatile string OperatorPunchEndpoint = "";
    /// <summary>Records the operator's capability offer (true when it offers the multiplexer).
    /// Only the first offer of a session counts.</summary>
    public static void NoteOperatorOffersMux(bool mux) => s_muxOffer.TrySetResult(mux);

    /// <summary>Records the endpoint the operator announced (null is stored as "").</summary>
    public static void NoteOperatorPunch(string endpoint) => OperatorPunchEndpoint = endpoint ?? "";

    /// <summary>Punch-answer sender slot.</summary>
    public static Action<string>? PunchAnswerSender { get; set; }

    /// <summary>Awaits the operator's capability offer for up to <paramref name="waitMs"/>;
    /// returns the offered posture, or false at timeout or cancellation.</summary>
    public static async Task<bool> OperatorOffersMuxAsync(int waitMs, CancellationToken ct)
    {
        var offer = s_muxOffer.Task;
        if (offer.IsCompleted) return offer.Result;
        return await Task.WhenAny(offer, Task.Delay(waitMs, ct)).ConfigureAwait(false) == offer && offer.Result;
    }

    public static DirectChannel? ByTag(string tag) => tag switch
    {
        "data" => Data,
        "audio" => Audio,
        "file" => File,
        _ => null,
    };

    public static long NewestRxTicks =>
        Math.Max(Interlocked.Read(ref Data.LastRxTicks),
                 Math.Max(Interlocked.Read(ref Audio.LastRxTicks), Interlocked.Read(ref File.LastRxTicks)));

    /// <summary>True while ANY lane is established.</summary>
    public static bool AnyLaneUp => Data.Up || Audio.Up || File.Up;

    public static volatile Phase State = Phase.Off;
    public static volatile string LastError = "";
    public static volatile int ConnectionMode;

    public static void PublishAllToLink()
    {
        Data.PublishToLink();
        Audio.PublishToLink();
        File.PublishToLink();
    }

    public static void ResetForNewSession()
    {
        State = Phase.Off;
        LastError = "";
        Data.Reset();
        Audio.Reset();
        File.Reset();
        s_muxOffer = NewMuxOffer();   // a brand-new TCS instance
        OperatorPunchEndpoint = "";
        ConnectionMode = 0;
        Volatile.Write(ref s_fileXferDepth, 0);
        s_pinnedFileStream = null;
        s_filePinBroken = false;
    }

    private static TaskCompletionSource<bool> NewMuxOffer() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    // Pinned file-envelope route: while a transfer runs, each of its envelopes rides one route end
    // to end. If the File lane stream seen at transfer entry is still the File lane, every envelope
    // uses that exact stream; if it has been replaced or is down, the route is reported gone. If no
    // lane was up at entry, or the pinned lane broke, envelopes go over the bridge.
    private static int s_fileXferDepth;
    private static Stream? s_pinnedFileStream;
    private static volatile bool s_filePinBroken;

    /// <summary>True while NO file transfer is in flight.</summary>
    public static bool FileTransferIdle => Volatile.Read(ref s_fileXferDepth) == 0;

    /// <summary>Enter a transfer: the first entrant snapshots the File lane's CURRENT stream (or
    /// null, meaning bridge) as the transfer's route. Nested entries keep the established
    /// route unchanged.</summary>
    public static void EnterFileTransfer()
    {
        if (Interlocked.Increment(ref s_fileXferDepth) == 1)
        {
            s_pinnedFileStream = File.CurrentStream;
            s_filePinBroken = false;
        }
    }

    public static void ExitFileTransfer()
    {
        int d;
        do d = Volatile.Read(ref s_fileXferDepth);
        while (d > 0 && Interlocked.CompareExchange(ref s_fileXferDepth, d - 1, d) != d);
        if (d == 1) s_pinnedFileStream = null;   // at 0 a session reset has already let this transfer go
    }

    /// <summary>Records a send failure on the pinned lane route: the rest of the transfer goes over
    /// the bridge.</summary>
    public static void MarkFilePinBroken() => s_filePinBroken = true;

    /// <summary>The route decision for a file envelope. Free → no transfer in flight, resolve
    /// freely; MustUseLane → send the envelope on the pinned lane; MustUseBridge → deliver via the
    /// file bridge; TransportGone → the pinned lane stream was replaced or is down.</summary>
    public enum FileRoute { Free, MustUseLane, MustUseBridge, TransportGone }
    public static FileRoute FileEnvelopeRoute()
    {
        if (Volatile.Read(ref s_fileXferDepth) == 0) return FileRoute.Free;        // fresh resolution per envelope
        if (s_filePinBroken) return FileRoute.MustUseBridge;
        var pinned = s_pinnedFileStream;
        if (pinned == null) return FileRoute.MustUseBridge;                        // bridge-latched transfer
        if (!ReferenceEquals(File.CurrentStream, pinned)) return FileRoute.TransportGone;
        return FileRoute.MustUseLane;
    }
}
