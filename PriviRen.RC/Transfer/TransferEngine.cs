namespace PriviRen.RC.Transfer;

/// <summary>
/// The bare transfer entry points the agent composition layer calls: the consent stub, the
/// rejection notice, and the SendAsync/ReceiveAsync pass-throughs.
/// </summary>
internal static class TransferEngine
{
    /// <summary>
    /// Default receive root. When no save folder is given, each transfer gets a timestamped
    /// subfolder of it.
    /// </summary>
    public static string DefaultInboxRoot => "C:\\PriviRen\\DDC-Inbox";

    /// <summary>
    /// Consent stub: logs the offer and accepts it.
    /// </summary>
    public static Task<bool> AutoAcceptConsent(string sourceLabel, int fileCount, long totalBytes,
                                               Action<string>? log = null)
    {
        log?.Invoke($"[CLIP] consent stub auto-ACCEPT: {sourceLabel} → {fileCount} files, {totalBytes / 1024} KB. " +
                    $"TODO(production): show a real user-facing prompt before flipping ENFORCE on.");
        return Task.FromResult(true);
    }

    /// <summary>
    /// Sends the refusal frame carrying <paramref name="reason"/> to the peer, so the sender
    /// learns why its offer was refused.
    /// </summary>
    public static async Task RejectOfferAsync(Stream tx, string reason,
                                              CancellationToken ct = default)
    {
        await TransferProtocol.WriteFrameAsync(tx,
            TransferProtocol.FrameRefuse, TransferProtocol.EncodeReason(reason), 0, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a list of files to the peer. `tx` is the write side of the stream and `rx` the read
    /// side.
    /// </summary>
    /// <param name="fileResult">Per-file outcome: (idx, ok, destination path).</param>
    public static async Task<bool> SendAsync(Stream tx, Stream rx, IList<FileEntry> inventory,
                                          Action<int, long, long>? progress = null,
                                          Action<string>? log = null,
                                          CancellationToken ct = default,
                                          Action<int, bool, string>? fileResult = null,
                                          int maxKBps = 0,
                                          bool contentHash = false,
                                          bool verifyAfter = false,
                                          Action<int, string>? fileHashCb = null,
                                          Action<int, string>? peerFileHashCb = null,
                                          Func<bool>? pauseRequested = null,
                                          string? destFolderToken = null,
                                          bool   destIsPath = false,
                                          bool   isUpdatePayload = false,
                                          Action<int, int>? verifyResult = null,
                                          Action<long, long>? peerSpaceReport = null,
                                          int  offerAcceptTimeoutMs = 0,
                                          int  offerAcceptBudgetMs = 0,
                                          ITransferTelemetry? telemetry = null,
                                          Action<IoStat>? ioStat = null,
                                          Action<int, int, int, long>? verifyProgress = null,
                                          int transferId = 0,
                                          bool logEachFile = false,
                                          Func<int>? liveMaxKBps = null,
                                          TransferSpool? growing = null,
                                          Action<string>? refusalReason = null,
                                          Action<string>? peerStopped = null)
        => await TransferSend.SendAsync(tx, rx, inventory, new SendOptions
        {
            Growing = growing, RefusalReason = refusalReason, PeerStopped = peerStopped,
            OfferAcceptTimeoutMs = offerAcceptTimeoutMs > 0 ? offerAcceptTimeoutMs : TransferPolicy.Handshake.OfferAcceptTimeoutMs,
            OfferAcceptBudgetMs  = offerAcceptBudgetMs  > 0 ? offerAcceptBudgetMs  : TransferPolicy.Silence.OfferAcceptBudgetMs,
            MaxKBps = maxKBps, LiveMaxKBps = liveMaxKBps, ContentHash = contentHash, VerifyAfter = verifyAfter,
            DestFolderToken = destFolderToken, DestIsPath = destIsPath,
            IsUpdatePayload = isUpdatePayload,
            Log = log, Progress = progress, FileResult = fileResult,
            FileHashHex = fileHashCb, PeerFileHashHex = peerFileHashCb,
            VerifyResult = verifyResult, PeerSpaceReport = peerSpaceReport,
            PauseRequested = pauseRequested,
            LogEachFile = logEachFile,
            IoStatReport = ioStat,
            VerifyProgress = verifyProgress,
            TransferId = transferId,
            Telemetry = telemetry ?? ITransferTelemetry.None,
        }, ct).ConfigureAwait(false);

    /// <summary>
    /// Receives a transfer from the peer into `saveDir`. When no folder is given, a timestamped
    /// folder under <see cref="DefaultInboxRoot"/> is used. Returns the destination paths.
    /// </summary>
    public static async Task<List<string>> ReceiveAsync(Stream rx, Stream tx,
                                                         string? saveDir = null,
                                                         Action<int, long, long>? progress = null,
                                                         Action<string>? log = null,
                                                         CancellationToken ct = default,
                                                         Action<IReadOnlyList<FileEntry>>? onInventory = null,
                                                         // Per-file outcome reporting: (idx, ok, destination path).
                                                         Action<int, bool, string>? fileResult = null,
                                                         Action<int, int>? verifyResult = null,
                                                         Action<int, string>? fileHash = null,
                                                         Action<int, string>? peerFileHash = null,
                                                         Action<int>? fileVerifiedOk = null,
                                                         Action<int, long, long>? verifyProgress = null,
                                                         Func<int, string, string?>? admissionGate = null,
                                                         Func<string, int, string>? resolveSaveDir = null,
                                                         long minFreeBytes = 0,
                                                         Func<bool>? peerStillConnected = null,
                                                         Func<IReadOnlyList<FileEntry>, IReadOnlyCollection<int>>? alreadyHave = null,
                                                         Action? onPeerAbort = null,
                                                         Action<string>? onStoppedHere = null,
                                                         Action? onPausedStop = null,
                                                         Action<IList<string>>? onCompleted = null,
                                                         // Per-file consent gate (file count, bytes); see ReceiveOptions.Consent.
                                                         Func<int, long, Task<bool>>? consent = null,
                                                         ITransferTelemetry? telemetry = null,
                                                         Action<IoStat>? ioStat = null,
                                                         Action<long>? peerSilent = null,
                                                         Func<long>? queuedBytes = null,
                                                         bool logEachFile = false)
    {
        saveDir ??= Path.Combine(DefaultInboxRoot, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
        return await TransferReceive.ReceiveAsync(rx, tx, new ReceiveOptions
        {
            SaveDir = saveDir,
            AdmissionGate = admissionGate,
            ResolveSaveDir = resolveSaveDir, MinFreeBytes = minFreeBytes,
            Consent = consent == null ? null : (_, count, bytes) => consent(count, bytes),
            Log = log, Progress = progress, VerifyProgress = verifyProgress, OnInventory = onInventory,
            FileResult = fileResult, FileHashHex = fileHash, PeerFileHashHex = peerFileHash,
            FileVerifiedOk = fileVerifiedOk, VerifyResult = verifyResult,
            OnPeerAbort = onPeerAbort, OnStoppedHere = onStoppedHere, OnPausedStop = onPausedStop,
            OnCompleted = onCompleted,
            PeerStillConnected = peerStillConnected, AlreadyHave = alreadyHave,
            LogEachFile = logEachFile, IoStatReport = ioStat, PeerSilent = peerSilent,
            QueuedBytes = queuedBytes,
            Telemetry = telemetry ?? ITransferTelemetry.None,
        }, ct).ConfigureAwait(false);
    }
}
