namespace PriviRen.RC.Transfer;

/// <summary>What <see cref="TransferSend.SendAsync"/> is told: the offer's facts, pacing, and the
/// callbacks that report how the send goes.</summary>
internal sealed class SendOptions
{
    /// <summary>The spool the walk is still filling, when the send starts before the walk ends.</summary>
    public TransferSpool? Growing { get; init; }
    /// <summary>The receiver's reason when it refuses the offer.</summary>
    public Action<string>? RefusalReason { get; init; }
    /// <summary>The receiver's reason when it stops a running transfer.</summary>
    public Action<string>? PeerStopped { get; init; }
    /// <summary>How long the offer waits for any sign of the receiver.</summary>
    public int OfferAcceptTimeoutMs { get; init; } = TransferPolicy.Handshake.OfferAcceptTimeoutMs;
    /// <summary>How long the offer waits in all while the receiver is alive but undecided.</summary>
    public int OfferAcceptBudgetMs { get; init; } = TransferPolicy.Silence.OfferAcceptBudgetMs;
    /// <summary>Fixed bandwidth cap in KB/s; 0 is none.</summary>
    public int MaxKBps { get; init; }
    /// <summary>The live bandwidth cap in KB/s, read as the send goes; wins over <see cref="MaxKBps"/>.</summary>
    public Func<int>? LiveMaxKBps { get; init; }
    /// <summary>Hash each file and send the hash with its end.</summary>
    public bool ContentHash { get; init; }
    /// <summary>Ask the receiver to re-read and verify the files once all are in.</summary>
    public bool VerifyAfter { get; init; }
    /// <summary>The receiver's destination token: a folder token, a commit or a path.</summary>
    public string? DestFolderToken { get; init; }
    /// <summary>The token is a folder path the operator chose.</summary>
    public bool DestIsPath { get; init; }
    /// <summary>The files are an update for the commit the token names.</summary>
    public bool IsUpdatePayload { get; init; }
    /// <summary>Log sink.</summary>
    public Action<string>? Log { get; init; }
    /// <summary>(file index, bytes sent, bytes in all).</summary>
    public Action<int, long, long>? Progress { get; init; }
    /// <summary>Per-file outcome: (index, ok, failure text or null).</summary>
    public Action<int, bool, string?>? FileResult { get; init; }
    /// <summary>This side's hash of each file sent.</summary>
    public Action<int, string>? FileHashHex { get; init; }
    /// <summary>The receiver's hash of each file written.</summary>
    public Action<int, string>? PeerFileHashHex { get; init; }
    /// <summary>The receiver's verify outcome: (matched, failed).</summary>
    public Action<int, int>? VerifyResult { get; init; }
    /// <summary>The receiver's free space and reserve, in bytes, from its accept.</summary>
    public Action<long, long>? PeerSpaceReport { get; init; }
    /// <summary>True while the operator holds the transfer paused.</summary>
    public Func<bool>? PauseRequested { get; init; }
    /// <summary>Log a line for every file sent.</summary>
    public bool LogEachFile { get; init; }
    /// <summary>Disk latency observations, this side's and the receiver's.</summary>
    public Action<IoStat>? IoStatReport { get; init; }
    /// <summary>The receiver's verify progress: (index, files done, files to verify, bytes read).</summary>
    public Action<int, int, int, long>? VerifyProgress { get; init; }
    /// <summary>The id every frame of this transfer carries.</summary>
    public int TransferId { get; init; }
    /// <summary>Progress display sink.</summary>
    public ITransferTelemetry Telemetry { get; init; } = ITransferTelemetry.None;
}
