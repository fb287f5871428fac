namespace PriviRen.RC.Transfer;

internal interface ITransferTelemetry
{
    public const string PhaseSend = "send";
    public const string PhaseRecv = "recv";
    public const string PhaseVerify = "verify";
    public static readonly ITransferTelemetry None = new NullTransferTelemetry();
    void Reset(string direction, int filesTotal, long bytesTotal);
    void BeginFile(string direction, string currentFile, int filesDone, int filesTotal,
                          long bytesDone, long bytesTotal, long curFileSize);
    void Update(string direction, string currentFile, int filesDone, int filesTotal,
                          long bytesDone, long bytesTotal, long curFileBytes, long curFileSize);
    void Finish();

    long LastBytesPerSec { get; }
}

internal sealed class NullTransferTelemetry : ITransferTelemetry
{
    public void Reset(string direction, int filesTotal, long bytesTotal) { }
    public void BeginFile(string direction, string currentFile, int filesDone, int filesTotal,
                          long bytesDone, long bytesTotal, long curFileSize) { }
    public void Update(string direction, string currentFile, int filesDone, int filesTotal,
                       long bytesDone, long bytesTotal, long curFileBytes, long curFileSize) { }
    public void Finish() { }
    public long LastBytesPerSec => 0;
}
