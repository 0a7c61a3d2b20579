/*
 * Turns FFmpeg progress reports into a one-time startup verdict and a one-time stable signal.
 * Whichever call comes first settles a TaskCompletionSource: Report with advancing frame and
 * output time sets true, and EncoderExited sets false. WaitForStartAsync races that verdict
 * against the capture startup task under a timeout. After a true verdict, Report restarts its
 * stable window whenever reports are at least 12 seconds apart, and it returns true once after 30
 * seconds of unbroken progress.
 */
namespace BraroLix;

/// <summary>
/// Tracks whether FFmpeg has confirmed publishing and when its frame and
/// output-time progress has been steady long enough to count as stable.
/// </summary>
internal sealed class StreamPublishProgress
{
    private const long StablePublishingMs = 30_000;
    private const long ProgressStallMs = 12_000;

    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiters of Started from running inline inside Report
    /// or EncoderExited.
    /// </summary>
    private readonly TaskCompletionSource<bool> _started = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    internal Task<bool> Started => _started.Task;

    internal async Task<bool> WaitForStartAsync(
        Task captureStarted,
        TimeSpan timeout,
        CancellationToken stop)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // The linked token cancels on either stop or the timeout. The catch filter below tells the
        // two apart.
        deadline.CancelAfter(timeout);
        try
        {
            // If capture finishes first, surface its fault.
            if (await Task.WhenAny(captureStarted, Started).WaitAsync(deadline.Token).ConfigureAwait(false) == captureStarted)
                await captureStarted.ConfigureAwait(false);
            // A false verdict means the encoder exited first, so this returns false without
            // waiting for capture.
            if (!await Started.WaitAsync(deadline.Token).ConfigureAwait(false)) return false;
            // Do not leave a faulted capture task behind when the first
            // verified frame wins the race.
            await captureStarted.WaitAsync(deadline.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested && deadline.IsCancellationRequested)
        {
            // Only the startup deadline becomes a timeout; shutdown stays a cancellation.
            throw new TimeoutException("FFmpeg did not confirm publishing before the startup deadline.");
        }
    }

    /// <summary>
    /// TrySetResult does nothing if Report already set true, so a late exit cannot overturn a
    /// started stream.
    /// </summary>
    internal void EncoderExited() => _started.TrySetResult(false);

    private long? _publishingSince;
    private long _lastReportAt, _lastOutputMs;
    private int _lastFrame;
    private bool _stable;

    /// <summary>
    /// Accept the first real encoder frame as the startup verdict, then return
    /// true at most once, when progress has continued without a stall long
    /// enough to count as stable publishing.
    /// </summary>
    internal bool Report(int frame, long outputMs, long now)
    {
        // Both frame and output time must advance. Repeated or backward reports neither settle the
        // verdict nor count toward stability.
        if (frame <= _lastFrame || outputMs <= _lastOutputMs) return false;
        _started.TrySetResult(true);
        // Reading Result cannot block, because the task was completed just above. If EncoderExited
        // won the race, all progress is ignored.
        if (!_started.Task.Result) return false;
        // For example, with reports at 0, 5000 and 20000 ms, the 15000 ms gap is at least 12000,
        // so the window restarts at 20000. Stability then comes no earlier than 50000.
        if (_publishingSince is null || now - _lastReportAt >= ProgressStallMs) _publishingSince = now;
        _lastReportAt = now;
        _lastOutputMs = outputMs;
        _lastFrame = frame;
        if (_stable || now - _publishingSince.Value < StablePublishingMs) return false;
        // Setting _stable ensures later reports return false, so true is returned only once.
        _stable = true;
        return true;
    }

    private int _seenFrame;
    private long _seenOutputMs;

    /// <summary>
    /// Feeds one line of FFmpeg's -progress output ("frame=42", "out_time=00:00:01.400000", ...);
    /// each "progress=" line closes a report and passes the frame and output time to Report. A
    /// classic stats line holding both frame= and time= is a report by itself. Returns Report's
    /// stable signal.
    /// </summary>
    internal bool Observe(string line)
    {
        var frame = System.Text.RegularExpressions.Regex.Match(line, @"frame=\s*(\d+)");
        if (frame.Success) _seenFrame = int.Parse(frame.Groups[1].Value);
        var time = System.Text.RegularExpressions.Regex.Match(line, @"time=(\d+):(\d{2}):(\d{2}(?:\.\d+)?)");
        if (time.Success)
            _seenOutputMs = (long)((int.Parse(time.Groups[1].Value) * 3600 + int.Parse(time.Groups[2].Value) * 60
                + double.Parse(time.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture)) * 1000);
        return (line.StartsWith("progress=", StringComparison.Ordinal) || frame.Success && time.Success)
               && Report(_seenFrame, _seenOutputMs, Environment.TickCount64);
    }

    /// <summary>True once no progress has been seen for the stall window.</summary>
    internal static bool HasStalled(long elapsedMs) => elapsedMs >= ProgressStallMs;
}
