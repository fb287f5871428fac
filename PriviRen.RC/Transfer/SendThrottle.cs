/*
 * Paces a sender by comparing how long a byte count should take at the current rate with the time
 * elapsed since a baseline, then delaying by the difference. An optional live-rate function is
 * polled on each call, so the limit can change mid-transfer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PriviRen.RC.Transfer;

internal sealed class SendThrottle
{
    private readonly Func<int>? _liveKBps;
    private long _bytesPerSec;
    private long _startTicks;
    private long _baseBytes;
    private int _lastKBps;

    public SendThrottle(int maxKBps, Func<int>? liveKBps = null)
    {
        _liveKBps = liveKBps;
        _lastKBps = Math.Max(0, maxKBps);
        _bytesPerSec = _lastKBps * 1024L;
        _startTicks = Environment.TickCount64;
        _baseBytes = 0L;
    }

    public bool Enabled => _bytesPerSec > 0 || _liveKBps != null;

    public async Task PaceAsync(long bytesSent, CancellationToken ct)
    {
        if (_liveKBps != null)
        {
            int k = Math.Max(0, _liveKBps());
            // A rate change rebases the clock and the byte count, so bytes sent under the old rate
            // are not judged against the new one.
            if (k != _lastKBps)
            {
                _lastKBps = k;
                _bytesPerSec = k * 1024L;
                _startTicks = Environment.TickCount64;
                _baseBytes = bytesSent;
            }
        }
        if (_bytesPerSec <= 0) return;
        // Example: at 512 KB/s, 1,048,576 bytes past the baseline owe 2,000 ms, so after 1,500 ms
        // have elapsed the call waits 500 ms.
        long owedMs = (bytesSent - _baseBytes) * 1000L / _bytesPerSec;
        long doneMs = Environment.TickCount64 - _startTicks;
        long waitMs = owedMs - doneMs;
        if (waitMs < 5) return;
        // Waits under 5 ms are skipped and longer ones are capped at 2,000 ms. The baseline stays
        // unchanged, so any remaining debt carries into the next call.
        if (waitMs > 2000) waitMs = 2000;
        await Task.Delay((int)waitMs, ct).ConfigureAwait(false);
    }
}
