// HealthPolicy — the single vocabulary + threshold source for RemoteControl health.
//
// Every surface that judges liveness reads these values, so they cannot disagree.
// This file is a strict leaf: nothing but constants.

namespace PriviRen.RC;

internal static class HealthPolicy
{
    // The stream judge's clocks.
    internal static class ScreenJudge
    {
        public const int StaleMs = 3000;   // silence that demotes live → stale
        public const int DownMs  = 10000;  // silence that demotes stale → down
    }

    // The session heartbeat interval.
    internal static class Session
    {
        public const int HeartbeatMs = 1000;
    }

    // Peer-drop thresholds: how long a silent peer is tolerated before it counts as gone,
    // and the RX-silence backstop.
    internal static class PeerDrop
    {
        public const int PeerGoneMs = 20000;
        public const int RxSilenceBackstopMs = 45000;
    }

    // Broker idle keepalive (control plane, not stream health).
    internal static class BrokerIdle
    {
        public const int PingIntervalMs = 3000;
        public const int LivenessMs     = 12000;
    }

    // Bridge host-link watchdog tick + silence threshold (control plane).
    internal static class BrokerBridge
    {
        public const int WatchdogTickMs = 1000;
        public const int SilenceMs      = 15000;
    }

    // Child-process watchdog poll interval.
    internal static class ChildWatchdog
    {
        public const int PollMs = 5000;
    }

    // Tray link-degraded UI thresholds, in session and while idle.
    internal static class LinkUi
    {
        public const int DegradedSessionMs     = 4000;
        public const int DegradedIdleMs        = 8000;
        public const int UnreachableSessionMs  = 8000;
        public const int UnreachableIdleMs     = 10000;
    }
}
