/*
 * Transfer vocabulary: enums with explicit values for channel use, I/O state, retry reasons, take
 * results, direction and control verbs, plus a filesystem interface that walking and stat calls go
 * through.
 */
namespace PriviRen.RC.Transfer;

internal enum ChannelUse
{
    None = 0,
    Sending = 1,
    Receiving = 2,
}

internal interface IFileSystemAdapter
{
    bool IsFile(string path);
    bool IsDirectory(string path);
    IEnumerable<WalkItem> Enumerate(string root, bool followLinks);
    bool TryStat(string fullPath, out string name, out long size);
    string RootLabel(string root);
    string MakeRelative(string root, string fullPath, string label);
    bool IsPlatformJunk(string fileName);
}

/// <summary>
/// Backed by byte, so each value fits in one byte.
/// </summary>
internal enum IoPhase : byte
{
    Active = 0,
    Idle = 1,
    Stalled = 2,
}

internal enum RetryLadder
{
    None = 0,
    Busy = 1,
    LaneDrop = 2,
    NoDirectLane = 3,
}

internal enum TakeStatus
{
    Item = 0,
    Drained = 1,
    Cancelled = 2,
}

internal enum TransferDirection
{
    OperatorToCustomer = 0,
    CustomerToOperator = 1,
}

internal enum XferVerb
{
    Cancel = 0,
    Pause = 1,
    Resume = 2,
    PauseAll = 3,
}
