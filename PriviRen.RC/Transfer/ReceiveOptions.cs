/*
 * Collects init-only settings and optional callback hooks for receiving a transfer, set once
 * through an object initializer and read afterwards. Most hooks are nullable delegates that
 * default to null, so an unset hook is simply absent. The defaults worth noting are the empty save
 * directory, the silence timings and the telemetry sink.
 */
using System;
using System.Collections.Generic;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace PriviRen.RC.Transfer;

internal sealed class ReceiveOptions
{
    public string SaveDir { get; init; } = "";
    public Func<string, int, string>? ResolveSaveDir { get; init; }
    public long MinFreeBytes { get; init; }
    public Func<string, int, long, Task<bool>>? Consent { get; init; }
    public Func<int, string, string?>? AdmissionGate { get; init; }
    public Action<string>? Log { get; init; }
    public Action<int, long, long>? Progress { get; init; }
    public Action<int, long, long>? VerifyProgress { get; init; }
    public Action<IReadOnlyList<FileEntry>>? OnInventory { get; init; }
    public Action<int, bool, string?>? FileResult { get; init; }
    public Action<int, string>? FileHashHex { get; init; }
    public Action<int, string>? PeerFileHashHex { get; init; }
    public Action<int>? FileVerifiedOk { get; init; }
    public Action<int, int>? VerifyResult { get; init; }
    public bool LogEachFile { get; init; }
    /// <summary>
    /// Soft and budget silence timings default to TransferPolicy.Silence, which is 8,000 ms and
    /// 600,000 ms.
    /// </summary>
    public int SilentBudgetMs { get; init; } = TransferPolicy.Silence.BudgetMs;
    public int SilentSoftMs { get; init; } = TransferPolicy.Silence.SoftMs;
    public Action<long>? PeerSilent { get; init; }
    public Action<IoStat>? IoStatReport { get; init; }
    /// <summary>
    /// Unlike the delegate hooks, telemetry defaults to ITransferTelemetry.None rather than null.
    /// </summary>
    public ITransferTelemetry Telemetry { get; init; } = ITransferTelemetry.None;
    public Func<long>? QueuedBytes { get; init; }
    public Action? OnPeerAbort { get; init; }
    public Action? OnPausedStop { get; init; }
    public Action<string>? OnStoppedHere { get; init; }
    public Func<bool>? PeerStillConnected { get; init; }
    public Func<IReadOnlyList<FileEntry>, IReadOnlyCollection<int>>? AlreadyHave { get; init; }
    public Action<IList<string>>? OnCompleted { get; init; }
}
