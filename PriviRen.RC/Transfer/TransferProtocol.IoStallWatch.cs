namespace PriviRen.RC.Transfer;

internal static partial class TransferProtocol
{
    /// <summary>
    /// Watches the sender's source reads for a disk that has stopped keeping up. The chunk
    /// loop brackets each read with <see cref="BeginRead"/>/<see cref="EndRead"/>; the
    /// keep-alive loop asks <see cref="DueReport"/> on its own clock.
    /// </summary>
    internal sealed class IoStallWatch
    {
        /// <summary>A read outstanding this long is a stall.</summary>
        public const int StallMs = 1000;

        /// <summary>While a stall lasts, one report per this interval.</summary>
        public const int RepeatMs = 1000;

        private long _readStartMs = -1;
        private long _lastBytes = -1;
        private long _progressAtMs;
        private long _lastReportMs = -1;

        /// <summary>True while a source read is in progress.</summary>
        public bool IsOutstanding => Interlocked.Read(ref _readStartMs) >= 0;

        /// <summary>Marks the start of a source read at <paramref name="nowMs"/>.</summary>
        public void BeginRead(long nowMs) => Interlocked.Exchange(ref _readStartMs, nowMs);

        /// <summary>Marks the end of the read in progress.</summary>
        public void EndRead() => Interlocked.Exchange(ref _readStartMs, -1);

        /// <summary>
        /// How long, in ms, the read in progress has been stuck, when that is a stall and a
        /// report is due; otherwise null. The basis is the later of the read's start and the
        /// last time <paramref name="bytesDone"/> moved, so a slow but moving source is no stall.
        /// </summary>
        public int? DueReport(long nowMs, long bytesDone)
        {
            long start = Interlocked.Read(ref _readStartMs);
            if (bytesDone != _lastBytes) { _lastBytes = bytesDone; _progressAtMs = nowMs; }
            if (start < 0) return null;
            long basis = Math.Max(start, _progressAtMs);
            long stuck = nowMs - basis;
            if (stuck < StallMs) return null;
            if (_lastReportMs >= basis && nowMs - _lastReportMs < RepeatMs) return null;
            _lastReportMs = nowMs;
            return (int)Math.Min(stuck, int.MaxValue);
        }
    }
}
