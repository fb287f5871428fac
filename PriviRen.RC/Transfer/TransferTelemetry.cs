/*
 * Transfers report progress through ITransferTelemetry: Reset with a phase's totals, Update as
 * bytes are read, then Finish, which is the order TransferVerify uses. TransferTelemetryValues
 * supplies the phase name strings and a shared do-nothing instance, reached as
 * ITransferTelemetry.None, for callers that want no reporting.
 */
namespace PriviRen.RC.Transfer;

internal interface ITransferTelemetry
{
    void Reset(string direction, int filesTotal, long bytesTotal);
    void BeginFile(string direction, string currentFile, int filesDone, int filesTotal,
                          long bytesDone, long bytesTotal, long curFileSize);
    void Update(string direction, string currentFile, int filesDone, int filesTotal,
                          long bytesDone, long bytesTotal, long curFileBytes, long curFileSize);
    void Finish();

    /// <summary>
    /// The no-op implementation reports 0 here.
    /// </summary>
    long LastBytesPerSec { get; }
}

/// <summary>The interface's shared values. .NET Framework's runtime can't hold static members
/// in an interface, so they are static extension members of it.</summary>
internal static class TransferTelemetryValues
{
    /// <summary>
    /// The null implementation holds no state, so this one instance serves every caller of None.
    /// </summary>
    private static readonly ITransferTelemetry s_none = new NullTransferTelemetry();

    extension(ITransferTelemetry)
    {
        public static string PhaseSend => "send";
        public static string PhaseRecv => "recv";
        public static string PhaseVerify => "verify";
        // Pass this in place of null so callers can invoke telemetry without null checks.
        public static ITransferTelemetry None => s_none;
    }
}

internal sealed class NullTransferTelemetry : ITransferTelemetry
{
    public void Reset(string direction, int filesTotal, long bytesTotal) { }
    public void BeginFile(string direction, string currentFile, int filesDone, int filesTotal,
                          long bytesDone, long bytesTotal, long curFileSize) { }
    public void Update(string direction, string currentFile, int filesDone, int filesTotal,
                       long bytesDone, long bytesTotal, long curFileBytes, long curFileSize) { }
    public void Finish() { }
    /// <summary>
    /// No rate is ever measured, so this stays 0.
    /// </summary>
    public long LastBytesPerSec => 0;
}
