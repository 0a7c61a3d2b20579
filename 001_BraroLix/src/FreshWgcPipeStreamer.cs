/*
 * Pumps captured monitor frames into a pipe that ffmpeg reads as raw BGRA input. CreatePipePath
 * gives the path ffmpeg opens; StartCapture picks the encoder frame size from the monitor size
 * and the chosen resolution limit and opens the pipe; StartAsync waits for ffmpeg to connect and
 * then writes one frame per tick at the requested rate. Ticks that come while a write is still
 * running are skipped. GetDiagnosticsSnapshot reports the pump's timings.
 */
using System.Diagnostics;
using System.IO.Pipes;

namespace BraroLix;

/// <summary>
/// The pump thread writes the counters below while GetDiagnosticsSnapshot reads them from another
/// thread, so every access goes through Volatile or Interlocked.
/// </summary>
internal sealed class FreshWgcPipeStreamer : IAsyncDisposable
{
    private const string PipePrefix = "belrevan-video-";
    /// <summary>
    /// A pipe write that takes at least this many milliseconds counts as slow and updates the
    /// slow-write counter and timestamp.
    /// </summary>
    private const long SlowWriteMs = 100;

    private readonly IntPtr _monitor;
    private readonly int _fps;
    private readonly Action<string> _log;
    /// <summary>
    /// StartCapture replaces this with a source linked to the caller's token, so either that token
    /// or DisposeAsync can stop the pump.
    /// </summary>
    private CancellationTokenSource _cts = new();
    private WgcMonitorCapture? _capture;
    private NamedPipeServerStream? _pipe;
    private BgraFrameLayout _layout;
    private Task? _pump;

    private long _frameId;
    private long _startedMs;
    private long _lastWriteMs;
    private long _worstWriteMs;
    private long _writeStartedMs;
    private long _slowWrites;
    private long _skippedTicks;
    /// <summary>
    /// -1 means no slow write or skipped tick has happened yet, and the snapshot then reports an
    /// age of long.MaxValue.
    /// </summary>
    private long _lastSlowWriteAtMs = -1;
    private long _lastSkipAtMs = -1;
    private long _captureToPipeUs;
    private long _worstCaptureToPipeUs;

    internal readonly record struct DiagnosticsSnapshot(
        long FrameId,
        double PumpFps,
        long LastWriteMs,
        long WriteInProgressAgeMs,
        long WorstWriteMs,
        long SlowPipeWrites,
        long SkippedTicks,
        long LastSlowWriteAgeMs,
        long LastSkipAgeMs,
        long CaptureToPipeUs,
        long WorstCaptureToPipeUs);

    public FreshWgcPipeStreamer(IntPtr monitor, int fps, Action<string> log)
    {
        _monitor = monitor;
        // The clamp keeps the timer period 1/_fps finite, so an fps of 0 or below runs at one
        // frame per second.
        _fps = Math.Max(1, fps);
        _log = log;
    }

    /// <summary>
    /// A new pipe name per stream. On Windows ffmpeg opens the named pipe path; elsewhere .NET
    /// serves the pipe as a Unix socket, which ffmpeg opens through its unix: protocol.
    /// </summary>
    public static string CreatePipePath()
    {
        var name = PipePrefix + Guid.NewGuid().ToString("N");
        return OperatingSystem.IsWindows()
            ? @"\\.\pipe\" + name
            : "unix:" + Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name);
    }

    public BgraFrameLayout StartCapture(string pipePath, string? resItem, CancellationToken ct)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _capture = new WgcMonitorCapture(_monitor);
        _layout = FfmpegCommand.ResolveOutputSize(_capture.Width, _capture.Height, resItem);
        // Slicing from the prefix leaves the bare pipe name, because .NET adds the "\\.\pipe\" or
        // temp-path "CoreFxPipe_" part itself. A path without the prefix makes IndexOf return -1,
        // and the slice then throws.
        var name = pipePath[(pipePath.IndexOf(PipePrefix, StringComparison.Ordinal))..];
        // Allows one instance and is output only. Asynchronous mode lets WaitForConnectionAsync
        // and WriteAsync observe cancellation.
        _pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        _log($"[FreshWGC] Capture {_capture.Width}x{_capture.Height} -> pipe {pipePath}");
        return _layout;
    }

    /// <summary>Starts pumping frames; the task completes once the encoder has taken the first one.</summary>
    public Task StartAsync()
    {
        if (_capture is null || _pipe is null) throw new InvalidOperationException("StartCapture must run first.");
        // With ??=, a repeated call reuses the running pump and returns the same first-frame task.
        _pump ??= Task.Run(() => PumpAsync(_capture, _pipe, _cts.Token));
        return _firstFrame.Task;
    }

    /// <summary>
    /// RunContinuationsAsynchronously stops code awaiting StartAsync from running inline on the
    /// pump thread when TrySetResult fires.
    /// </summary>
    private readonly TaskCompletionSource _firstFrame = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private async Task PumpAsync(WgcMonitorCapture capture, NamedPipeServerStream pipe, CancellationToken ct)
    {
        await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
        _log("[FreshWGC] Encoder connected to the video pipe.");
        // One buffer is reused for every frame, sized from the layout that StartCapture chose.
        var frame = new byte[_layout.FrameBytes];
        var clock = Stopwatch.StartNew();
        // This is set only after the encoder connects, so PumpFps does not count the time spent
        // waiting for the connection.
        _startedMs = Environment.TickCount64;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1.0 / _fps));
        long tick = 0;
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                // Ticks that passed while the last write was blocked are counted and not caught up.
                long due = clock.ElapsedMilliseconds * _fps / 1000;
                // For example, at 30 fps after 200 ms, due = 200*30/1000 = 6. With tick at 2,
                // three ticks (3, 4, 5) are counted as skipped and tick jumps to 6.
                if (due > tick + 1)
                {
                    Interlocked.Add(ref _skippedTicks, due - tick - 1);
                    Volatile.Write(ref _lastSkipAtMs, Environment.TickCount64);
                }
                tick = due;

                long captureStart = Stopwatch.GetTimestamp();
                capture.CopyLatestFrame(_layout, frame);
                // This is non-zero only while a write is in flight, and the snapshot turns it into
                // WriteInProgressAgeMs, which shows a blocked pipe.
                Volatile.Write(ref _writeStartedMs, Environment.TickCount64);
                long writeStart = Stopwatch.GetTimestamp();
                await pipe.WriteAsync(frame, ct).ConfigureAwait(false);
                long writeMs = (long)Stopwatch.GetElapsedTime(writeStart).TotalMilliseconds;
                Volatile.Write(ref _writeStartedMs, 0);

                long captureToPipeUs = (long)Stopwatch.GetElapsedTime(captureStart).TotalMicroseconds;
                Volatile.Write(ref _lastWriteMs, writeMs);
                Volatile.Write(ref _captureToPipeUs, captureToPipeUs);
                // A plain read-then-write is enough for the maxima because only the pump thread
                // writes them.
                if (writeMs > Volatile.Read(ref _worstWriteMs)) Volatile.Write(ref _worstWriteMs, writeMs);
                if (captureToPipeUs > Volatile.Read(ref _worstCaptureToPipeUs)) Volatile.Write(ref _worstCaptureToPipeUs, captureToPipeUs);
                if (writeMs >= SlowWriteMs)
                {
                    Interlocked.Increment(ref _slowWrites);
                    Volatile.Write(ref _lastSlowWriteAtMs, Environment.TickCount64);
                }
                Interlocked.Increment(ref _frameId);
                // The first successful write completes StartAsync's task, and later calls do
                // nothing.
                _firstFrame.TrySetResult();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { _firstFrame.TrySetCanceled(ct); }
        catch (IOException ex)
        {
            _log($"[FreshWGC] Video pipe closed: {ex.Message}");
            // An IOException, such as the encoder closing its end, ends the pump and faults
            // StartAsync's task if no frame was written yet.
            _firstFrame.TrySetException(ex);
        }
    }

    public DiagnosticsSnapshot? GetDiagnosticsSnapshot()
    {
        if (_pump is null) return null;
        long now = Environment.TickCount64;
        long frames = Interlocked.Read(ref _frameId);
        long started = Volatile.Read(ref _startedMs);
        // The elapsed time is floored at 1 ms so the rate never divides by zero, and it is zero
        // before the encoder connects. For example, 300 frames over 10000 ms give 30 fps.
        double elapsed = started == 0 ? 0 : Math.Max(1, now - started) / 1000.0;
        long writeStarted = Volatile.Read(ref _writeStartedMs);
        long lastSlow = Volatile.Read(ref _lastSlowWriteAtMs);
        long lastSkip = Volatile.Read(ref _lastSkipAtMs);
        return new DiagnosticsSnapshot(
            frames,
            elapsed == 0 ? 0 : frames / elapsed,
            Volatile.Read(ref _lastWriteMs),
            writeStarted == 0 ? 0 : now - writeStarted,
            Volatile.Read(ref _worstWriteMs),
            Interlocked.Read(ref _slowWrites),
            Interlocked.Read(ref _skippedTicks),
            lastSlow < 0 ? long.MaxValue : now - lastSlow,
            lastSkip < 0 ? long.MaxValue : now - lastSkip,
            Volatile.Read(ref _captureToPipeUs),
            Volatile.Read(ref _worstCaptureToPipeUs));
    }

    public async ValueTask DisposeAsync()
    {
        // Catching ObjectDisposedException lets a second DisposeAsync pass, because the first one
        // disposes the source at its end.
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        if (_pump is not null)
        {
            // The pump is awaited before the pipe and capture are disposed, so no write runs
            // against a disposed stream, and its cancellation or failure is swallowed.
            try { await _pump.ConfigureAwait(false); } catch { }
        }
        _pipe?.Dispose();
        _capture?.Dispose();
        _cts.Dispose();
    }
}
