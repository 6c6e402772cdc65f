/*
 * Paces a transfer to an average byte rate. Callers report each chunk's size to ThrottleAsync,
 * which adds it to a shared running total under a lock and then waits for as long as that total is
 * ahead of the allowed rate. A limit of zero or less turns pacing off, and the total and clock
 * restart once more than five seconds have passed.
 */
using System.Diagnostics;

namespace cynotia.FileCopy.Services;

/// <summary>
/// Simple bandwidth limiter using time-based throttling.
/// </summary>
public class BandwidthLimiter
{
    private readonly long _maxBytesPerSecond;
    private readonly Stopwatch _stopwatch;
    private long _bytesTransferred;
    private readonly object _lock = new();

    public BandwidthLimiter(long maxBytesPerSecond)
    {
        _maxBytesPerSecond = maxBytesPerSecond;
        _stopwatch = Stopwatch.StartNew();
    }

    public async Task ThrottleAsync(int bytesTransferred, CancellationToken ct)
    {
        if (_maxBytesPerSecond <= 0) return;

        long totalBytes;
        double elapsedSeconds;
        lock (_lock)
        {
            totalBytes = _bytesTransferred += bytesTransferred;
            elapsedSeconds = _stopwatch.Elapsed.TotalSeconds;
        }

        if (elapsedSeconds <= 0) return;

        // Calculate delay needed
        var delayMs = ((double)totalBytes / _maxBytesPerSecond - elapsedSeconds) * 1000;
        // For example, at 1,000,000 bytes per second with 3,000,000 bytes after 2 s, (3 - 2) *
        // 1000 gives a 1000 ms wait. Each call waits at most one second.
        if (delayMs > 10) // Only delay if significant
        {
            await Task.Delay((int)Math.Min(delayMs, 1000), ct);
        }

        // Reset counters periodically
        if (elapsedSeconds > 5)
        {
            lock (_lock)
            {
                _stopwatch.Restart();
                _bytesTransferred = 0;
            }
        }
    }
}
