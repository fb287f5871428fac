namespace PriviRen.RC.Transfer;

/// <summary>
/// One transfer-I/O latency observation, in microseconds.
/// </summary>
internal readonly record struct IoStat(bool Remote, bool Writing, string Drive,
    int Micros, IoPhase Phase = IoPhase.Active, long QueuedBytes = 0)
{
    /// <summary>The observation in milliseconds, for the callers that report or log in ms.</summary>
    public double Millis => Micros / 1000.0;

    /// <summary>The observation in seconds, for the callers that compute throughput.</summary>
    public double Seconds => Micros / 1_000_000.0;
}
