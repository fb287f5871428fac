namespace PriviRen.RC.Transfer;

/// <summary>
/// A point-in-time picture of a <see cref="TransferSpool"/>: the most recently taken slot and the job's
/// running totals.
/// </summary>
internal readonly record struct TransferCursor
{
    /// <summary>
    /// As a readonly record struct, a cursor is copied by value and compares field by field. Two
    /// snapshots with identical totals are therefore equal.
    /// </summary>
    public int JobId { get; init; }
    public TransferDirection Direction { get; init; }

    /// <summary>The most recently taken slot, or -1 when nothing has been taken yet.</summary>
    public int Index { get; init; }

    /// <summary>Relative path of the slot at <see cref="Index"/>; empty when there is none.</summary>
    public string RelativePath { get; init; }

    public long Size { get; init; }
    public int DiscoveredCount { get; init; }
    public long DiscoveredBytes { get; init; }
    public int CompletedCount { get; init; }
    public long CompletedBytes { get; init; }
    public int FailedCount { get; init; }
    public bool WalkComplete { get; init; }
    public string? WalkError { get; init; }
    public bool Finished { get; init; }
}
