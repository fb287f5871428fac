/*
 * Groups backoff, retry and timeout constants by situation. Computes the total wait a linear retry
 * ladder can spend. Maps the facts of a stopped transfer to the ladder, if any, that should retry
 * it.
 */
using System;

namespace PriviRen.RC.Transfer;

internal static class TransferPolicy
{
    public static class Busy
    {
        public const int FirstBackoffMs = 2_000;
        public const int MaxBackoffMs = 30_000;
        public const int MaxRetries = 40;
    }
    public static class LaneDrop
    {
        public const int FirstBackoffMs = 3_000;
        public const int MaxBackoffMs = 30_000;
        public const int MaxRetries = 500;
    }
    public static class NoDirectLane
    {
        public const int BackoffMs = 2_000;
        public const int MaxRetries = 2_700;
    }
    public static class Handshake
    {
        public const int PipeWaitMs = 3_000;
        public const int OfferDeadlineMs = 60_000;
        public const int OfferWalkCeilingMs = 1_200_000;
        public const int OfferAcceptTimeoutMs = 10_000;
        public const int PeerAbortWaitMs = 12_000;
    }
    public static class Speak
    {
        public const int StallNoticeMs = 1_500;
        public const int RepeatMs = 1_000;
    }
    public static class Silence
    {
        public const int SoftMs = 8_000;
        public const int BudgetMs = 600_000;
        public const int OfferAcceptBudgetMs = 600_000;
    }
    /// <summary>
    /// Attempt a waits firstMs times a, capped at maxMs, and the product is computed as a long to
    /// avoid int overflow. For Busy, attempts 1 to 14 sum to 210,000 ms and attempts 15 to 40 add
    /// 26 times 30,000 ms, giving 990,000 ms.
    /// </summary>
    public static long LadderBudgetMs(int firstMs, int maxMs, int retries)
    {
        long total = 0;
        for (int a = 1; a <= retries; ++a)
        {
            long backoff = (long)firstMs * a;
            total += backoff < maxMs ? backoff : maxMs;
        }
        return total;
    }

    public const int WorstObservedTeardownMs = 840_000;
}

internal readonly record struct StopFacts
{
    public bool IsPull { get; init; }
    public string? RefusalCode { get; init; }
    public bool LaneDropped { get; init; }
    public bool IsUpdatePayload { get; init; }
}
internal static class TransferFailure
{
    /// <summary>
    /// Order matters here. A BUSY refusal, in any letter case, gets the Busy ladder. Any other
    /// refusal gets no ladder, even if the lane also dropped. A lane drop retries on the LaneDrop
    /// ladder only for non-update payloads.
    /// </summary>
    public static RetryLadder Classify(in StopFacts f)
    {
        if (string.Equals(f.RefusalCode, "BUSY", StringComparison.OrdinalIgnoreCase)) return RetryLadder.Busy;
        if (f.RefusalCode != null) return RetryLadder.None;
        if (f.LaneDropped) return f.IsUpdatePayload ? RetryLadder.None : RetryLadder.LaneDrop;
        return RetryLadder.None;
    }
}
