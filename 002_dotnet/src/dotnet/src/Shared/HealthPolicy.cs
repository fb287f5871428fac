namespace PriviRen.RC;

internal static class HealthPolicy
{
    internal static class BrokerBridge
    {
        public const int SilenceMs = 15000;
        public const int WatchdogTickMs = 1000;
    }

    internal static class BrokerIdle
    {
        public const int PingIntervalMs = 3000;
        public const int LivenessMs = 12000;
    }

    internal static class ChildWatchdog
    {
        public const int PollMs = 5000;
    }

    internal static class LinkUi
    {
        public const int DegradedSessionMs = 4000;
        public const int DegradedIdleMs = 8000;
        public const int UnreachableSessionMs = 8000;
        public const int UnreachableIdleMs = 10000;
    }

    internal static class PeerDrop
    {
        public const int PeerGoneMs = 20000;
        public const int RxSilenceBackstopMs = 45000;
    }

    internal static class ScreenJudge
    {
        public const int StaleMs = 3000;
        public const int DownMs = 10000;
    }

    internal static class Session
    {
        public const int HeartbeatMs = 1000;
    }
}
