/*
 * Shared link vocabulary: policy, phase and liveness enums, a transport that can try to send a
 * typed body, and the packet type bytes.
 */
namespace PriviRen.RC;

internal enum BridgePolicy
{
    Propagate = 0,
    Swallow = 1,
}

internal enum KeepAliveRoute
{
    PerSocketOptions = 0,
    LegacyIoctl = 1,
}

internal enum LanePolicy
{
    None = 0,
    FallBack = 1,
    AbortOnFailure = 2,
}

internal enum LinkPhase
{
    Unknown = 0,
    Offline = 1,
    Dialing = 2,
    BrokerUp = 3,
    SessionLive = 4,
    Closing = 5,
}

internal enum Liveness
{
    Unknown = 0,
    Live = 1,
    Stale = 2,
    Down = 3,
}

internal interface ITransport
{
    string Name { get; }
    bool Up { get; }
    bool TrySend(byte type, byte[] body, int bodyLen);
}

internal static class RcPacket
{
    /// <summary>
    /// Shares the value 11 with SnapshotLegacy, so a type byte of 11 matches both constants.
    /// </summary>
    public const byte KeepaliveFromDdr = 11;
    public const byte SnapshotLegacy = 11;
    public const byte Snapshot = 14;
    public const byte Pointer = 15;
}
