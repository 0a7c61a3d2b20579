/*
 * Runs the streaming side of the main window: it sets up WASAPI loopback capture, feeds paced
 * audio chunks into FFmpeg's standard input, parses FFmpeg progress output, and restarts, stops
 * and reports on the stream. NoteFfmpegProgressLine updates the frame, speed and progress-time
 * fields, mostly through Interlocked and Volatile. The watchdog and the once-a-second encode
 * display read those fields from other threads. The watchdog hands a stalled stream to
 * ScheduleAutomaticRestart, whose reconnect loop holds _streamGate and calls
 * StartStreamingCoreAsync until a publishing process runs or the delays run out.
 * StopStreamingCoreAsync cancels and awaits the background tasks before it tears down telemetry,
 * audio routes, FFmpeg and capture, then resets the shared counters and re-enables the controls.
 * When the window first opens, a separate update checker process is launched.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Text.Json;


namespace BraroLix;


public partial class MainWindow : Window
{
    /// <summary>
    /// Turns the monitor's reported origin into a native monitor handle by probing one pixel inside
    /// it. For example, a monitor at (1920, 0) is probed at (1921, 1).
    /// </summary>
    private static nint GetHMonitor(WinCapture.MonitorInfo monitor)
    {
        // Pick a point inside the monitor (its top-left + 1,1).
        var pt = new POINT { X = monitor.X + 1, Y = monitor.Y + 1 };
        return MonitorFromPoint(pt, 2); // MONITOR_DEFAULTTONEAREST
    }

    /// <summary>
    /// Creates loopback capture on the chosen output device and reports the FFmpeg raw format,
    /// sample rate and channel count that match its bytes. It does not start recording. The capture
    /// and device are kept in _desktopAudio and _desktopAudioDevice for StopStreamingCoreAsync to
    /// stop and dispose. Any failure returns false.
    /// </summary>
    private bool TryStartWasapiLoopbackAudio(
        int deviceIndex,
        string label,
        out string audioFmt,
        out int audioRate,
        out int audioCh)
    {
        // safe defaults
        UseSilentAudio(out audioFmt, out audioRate, out audioCh, "fallback");

        try
        {
            // The index comes from the device list shown in the UI. When it is outside
            // _renderDevices, nothing usable is selected, and the silent defaults already in the
            // out values stand.
            if (deviceIndex < 0 || deviceIndex >= _renderDevices.Count)
            {
                Log($"{label}: no valid audio output device selected.");
                return false;
            }

            // Only the device ID is kept in the list, so a fresh MMDevice is looked up from it on
            // each start.
            string renderDevId = _renderDevices[deviceIndex].Id;

            using var enumerator = new MMDeviceEnumerator();
            MMDevice renderDev = enumerator.GetDevice(renderDevId);
            _desktopAudioDevice = renderDev;

            Log($"{label} device: {renderDev.FriendlyName}");

            _desktopAudio = new WasapiLoopbackCapture(renderDev);

            // The capture's own format decides what FFmpeg is told to expect, so FFmpeg reads the
            // bytes in the layout the device delivers.
            WaveFormat wf = _desktopAudio.WaveFormat;

            audioFmt = FfmpegSampleFormatForWaveFormat(wf);
            audioRate = wf.SampleRate;
            audioCh = wf.Channels;

            Log($"{label} audio format: {wf.Encoding}, {wf.BitsPerSample}-bit, {wf.SampleRate} Hz, {wf.Channels} ch -> ffmpeg {audioFmt}");

            return true;
        }
        catch (Exception ex)
        {
            // Both fields are cleared after disposal so a failed start leaves nothing behind for
            // the stop path to touch again.
            try { _desktopAudio?.Dispose(); } catch { }
            _desktopAudio = null;
            _desktopAudioDevice?.Dispose();
            _desktopAudioDevice = null;

            Log($"{label}: WASAPI loopback failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Maps an NAudio format to an FFmpeg raw sample format. IEEE float becomes f32le, and PCM at
    /// 16, 24 or 32 bits becomes s16le, s24le or s32le. For example, 48 kHz stereo 16-bit PCM gives
    /// s16le. Every other case, such as 8-bit PCM or an extensible format, falls through to f32le.
    /// </summary>
    private static string FfmpegSampleFormatForWaveFormat(WaveFormat wf)
    {
        if (wf.Encoding == WaveFormatEncoding.IeeeFloat)
            return "f32le";

        if (wf.Encoding == WaveFormatEncoding.Pcm)
        {
            if (wf.BitsPerSample == 16) return "s16le";
            if (wf.BitsPerSample == 24) return "s24le";
            if (wf.BitsPerSample == 32) return "s32le";
        }

        // Windows speaker loopback is normally IEEE float.
        return "f32le";
    }

    private static int BytesPerSampleForFfmpegFormat(string audioFmt)
    {
        return FfmpegCommand.BytesPerSampleForFfmpegFormat(audioFmt);
    }

    // ---------- PID helper ----------

    /// <summary>
    /// Find any running process with the given image name (no extension).
    /// </summary>
    private static int FindProcessId(string nameNoExe)
    {
        try
        {
            // Processes are checked in the order GetProcessesByName returns them, and the first
            // one not yet exited wins. The catch sits outside the loop, so if HasExited throws for
            // any process (for example one this user cannot open), the whole search returns -1.
            foreach (var p in Process.GetProcessesByName(nameNoExe))
            {
                if (!p.HasExited)
                    return p.Id;
            }
        }
        catch { }

        return -1;
    }

    /// <summary>
    /// Rescans running apps and asks ChooseAppAudioTarget for the process matching the selection.
    /// It returns true only when one is found and IsCurrentAppProcess accepts it. On false, liveApp
    /// is simply the original selection, unchanged.
    /// </summary>
    private bool TryResolveLiveApp(AppItem selected, out AppItem liveApp)
    {
        var apps = ScanAppProcesses();
        var target = ChooseAppAudioTarget(selected, apps, allowSelectedFallback: true);
        if (target == null || !IsCurrentAppProcess(target))
        {
            liveApp = selected;
            return false;
        }

        liveApp = target;
        return true;
    }

    // ---------- Audio loop (always running once streaming starts) ----------

    private async Task AudioWriterLoop(Process ffmpeg, System.Threading.Channels.Channel<byte[]> ch, CancellationToken ct)
    {
        // Runs a fixed 20 ms clock. Each round builds one buffer the size of _silenceChunk from
        // queued capture buffers, zero-fills whatever the queue cannot supply and writes it to
        // FFmpeg's stdin, so FFmpeg sees continuous audio whether or not anything plays. Zero
        // bytes are silence for every float and signed PCM format mapped above. Pacing matches
        // real time only when _silenceChunk holds exactly 20 ms of audio: 48 kHz stereo f32le is
        // 48000 × 0.02 × 2 × 4 = 7680 bytes.
        try
        {
            // The audio travels on FFmpeg's standard input. The using closes that stream when the
            // loop ends, which ends FFmpeg's input.
            using var stdin = ffmpeg.StandardInput.BaseStream;

            // An empty chunk would give zero-length writes that carry no audio, so the loop
            // refuses to run.
            if (_silenceChunk.Length == 0)
            {
                Log("Audio pipe error: silence chunk was not initialised.");
                return;
            }

            byte[] output = new byte[_silenceChunk.Length];
            byte[]? currentInput = null;
            int currentOffset = 0;
            bool loggedSilence = false;
            bool loggedRealAudio = false;
            // The silence notice is held back for one second so the empty chunks at startup do not
            // trigger it. Each notice is logged at most once per run of the loop.
            long warnAfterMs = Environment.TickCount64 + 1000;
            long nextTick = Stopwatch.GetTimestamp();
            // Converts 20 ms into Stopwatch ticks. With a 10,000,000 Hz frequency this is 200,000
            // ticks. Math.Max keeps the step from being 0 if the integer division rounds down.
            long chunkTicks = Math.Max(1, Stopwatch.Frequency * 20 / 1000);

            while (!ct.IsCancellationRequested)
            {
                // A nonzero _audioResetRequested, set outside this loop, asks for a resync.
                // Exchange reads and clears it in one step, so each request is consumed exactly
                // once. The partly used buffer and everything queued are then dropped.
                if (Interlocked.Exchange(ref _audioResetRequested, 0) != 0)
                {
                    currentInput = null;
                    currentOffset = 0;
                    while (ch.Reader.TryRead(out _)) { }
                }
                // Clearing on every round makes a partly filled chunk end in silence rather than
                // in bytes left over from the previous chunk.
                Array.Clear(output, 0, output.Length);

                int produced = 0;
                bool hasAudio = false;

                // Capture buffers do not line up with chunks. A buffer larger than the space left
                // is split, and its remainder waits in currentInput and currentOffset for the next
                // round. For example, with a 7680-byte chunk, buffers of 5000 and 4000 bytes copy
                // 5000 then 2680, leaving 1320 bytes for the next chunk.
                while (produced < output.Length)
                {
                    if (currentInput == null || currentOffset >= currentInput.Length)
                    {
                        currentInput = null;
                        currentOffset = 0;

                        // Null or empty queue items are skipped, and the first usable buffer is
                        // taken. When the queue is empty, the inner loop stops and the rest of the
                        // chunk stays zero.
                        while (ch.Reader.TryRead(out var apiChunk))
                        {
                            if (apiChunk == null || apiChunk.Length == 0)
                                continue;

                            currentInput = apiChunk;
                            break;
                        }

                        if (currentInput == null)
                            break;
                    }

                    int available = currentInput.Length - currentOffset;
                    int needed = output.Length - produced;
                    int copyCount = Math.Min(available, needed);

                    Buffer.BlockCopy(currentInput, currentOffset, output, produced, copyCount);

                    currentOffset += copyCount;
                    produced += copyCount;
                    // Any copied byte marks the chunk as real audio. A chunk that is mostly
                    // padding still refreshes _lastAudioMs.
                    hasAudio = true;
                }

                if (hasAudio)
                {
                    // Written atomically because _lastAudioMs is a 64-bit timestamp that other
                    // threads may read.
                    Interlocked.Exchange(ref _lastAudioMs, Environment.TickCount64);

                    if (!loggedRealAudio)
                    {
                        loggedRealAudio = true;
                        Log("[Audio] Real audio received.");
                    }
                }
                else if (!loggedSilence && Environment.TickCount64 >= warnAfterMs)
                {
                    loggedSilence = true;
                    Log("[Audio] No audio playing on selected output. Sending silence so the stream can start.");
                }

                long writeStarted = Stopwatch.GetTimestamp();
                // The write waits while FFmpeg is not reading its input, so its duration shows
                // whether FFmpeg fell behind.
                await stdin.WriteAsync(output, 0, output.Length, ct).ConfigureAwait(false);

                long writeDuration = Stopwatch.GetTimestamp() - writeStarted;
                // A write that blocks longer than a quarter second triggers a resync. For example,
                // a 300 ms write exceeds the 250 ms limit. Queued audio and the partial buffer are
                // then dropped, the clock is reset to now, and the delay is skipped so the next
                // chunk is built at once.
                long maxBlockedTicks = Stopwatch.Frequency / 4;

                if (writeDuration > maxBlockedTicks)
                {
                    // FFmpeg/HLS was briefly blocked. Drop stale audio and resync
                    // instead of letting every later sample be delayed.
                    currentInput = null;
                    currentOffset = 0;
                    while (ch.Reader.TryRead(out _)) { }

                    nextTick = Stopwatch.GetTimestamp();
                    Log("[Audio] Cleared stale audio backlog after blocked FFmpeg input.");

                    continue;
                }

                // The target advances from the previous target, not from the current time, so
                // rounding in the delays does not pile up over a long stream.
                nextTick += chunkTicks;

                long nowTicks = Stopwatch.GetTimestamp();
                long remainingTicks = nextTick - nowTicks;

                if (remainingTicks > 0)
                {
                    // Remaining ticks are truncated to whole milliseconds. Less than 1 ms left
                    // means no delay, and the next chunk is written immediately.
                    int delayMs = (int)((remainingTicks * 1000L) / Stopwatch.Frequency);

                    if (delayMs > 0)
                        await Task.Delay(delayMs, ct).ConfigureAwait(false);
                }
                else
                {
                    // If we fell badly behind, resync instead of trying to
                    // write every missed chunk as fast as possible.
                    long maxLagTicks = Stopwatch.Frequency / 4;

                    // Lag under 250 ms is absorbed by writing chunks back to back until the target
                    // is reached again. For example, 100 ms behind gives about five chunks with no
                    // delay. Beyond 250 ms the target jumps to now, and the missed chunks are
                    // never sent.
                    if (-remainingTicks > maxLagTicks)
                    {
                        nextTick = nowTicks;
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any other failure, such as the pipe closing after FFmpeg exits, ends the loop. Only
            // the message is reported.
            Dispatcher.UIThread.Post(() => Log("Audio pipe error: " + ex.Message));
        }
    }

    /// <summary>
    /// Sends the app's audio to the chosen secondary output. The device must exist and its ID must
    /// differ, ignoring case, from the Windows default output. If the default cannot be read, the
    /// same error is thrown. On success it returns whatever reason string _audioRoutes gives for
    /// the app's process ID.
    /// </summary>
    private async Task<string> TryApplySecondaryRoutingAsync(
      UiSnapshot ui,
      AppItem app,
      CancellationToken ct)
    {
        int secondaryIndex = ui.SecondaryAudioDeviceIndex;
        if (secondaryIndex < 0 || secondaryIndex >= _renderDevices.Count)
            throw new AppAudioStartupException("Pick the other playback device to send the app to.", cleanupHandled: false);

        string secondaryDeviceId = _renderDevices[secondaryIndex].Id;
        if (!AudioRoutingHelper.TryGetDefaultRenderDeviceId(out string? defaultDeviceId) ||
            string.Equals(secondaryDeviceId, defaultDeviceId, StringComparison.OrdinalIgnoreCase))
        {
            throw new AppAudioStartupException(
                "Pick a playback device other than your Windows default output to send the app to.",
                cleanupHandled: false);
        }

        return await _audioRoutes
            .RouteWithReasonAsync(app.Pid, secondaryDeviceId, ct)
            .ConfigureAwait(false);
    }


    /// <summary>
    /// Parses one line of FFmpeg output and updates the shared progress fields. Both the key=value
    /// lines of -progress and the classic stats line are accepted. The frame and time finders
    /// search anywhere in the line, but speed= and fps= count only at the start of a line. So
    /// "frame=  250 fps= 30 ..." updates only the frame count, while a line "speed=1.01x" sets the
    /// speed to 1.01. Returns whether the line was structured progress.
    /// </summary>
    private bool NoteFfmpegProgressLine(string line)
    {
        bool structuredProgress = IsStructuredFfmpegProgressLine(line);
        // The frame count only moves up. For example, with 500 stored, another "frame=500" leaves
        // the advance time alone, so the watchdog's stall clock keeps running.
        if (TryExtractFrameNumber(line, out int frame) && frame > _lastFfmpegFrame)
        {
            _lastFfmpegFrame = frame;
            _lastFfmpegFrameAdvanceMs = Environment.TickCount64;
        }

        // Both keys are divided by 1000, since -progress reports out_time_ms in microseconds too.
        // For example, out_time_us=12500000 gives 12500 ms.
        if (TryExtractProgressMicroseconds(line, "out_time_us=", out long outTimeMicros) ||
            TryExtractProgressMicroseconds(line, "out_time_ms=", out outTimeMicros))
        {
            var base_ = Math.Max(0, outTimeMicros / 1000);
            Interlocked.Exchange(ref _lastEncodedMediaMs, base_);
            // CompareExchange sets the start only while it is still 0. The first positive media
            // time therefore fixes the wall-clock moment that media time zero corresponds to. For
            // example, at tick 100000 with 12500 ms encoded, the start becomes 87500, and later
            // lines do not move it.
            if (base_ > 0)
                Interlocked.CompareExchange(ref _streamWallClockStartMs,
                    Environment.TickCount64 - base_, 0);
        }
        else if (TryExtractFfmpegMediaTimeSeconds(line, out double mediaSeconds))
        {
            long baseMs = Math.Max(0, (long)Math.Round(mediaSeconds * 1000.0));
            Interlocked.Exchange(ref _lastEncodedMediaMs, baseMs);
            if (baseMs > 0)
                Interlocked.CompareExchange(ref _streamWallClockStartMs,
                    Environment.TickCount64 - baseMs, 0);
        }

        // A value of "N/A" or an unparsable value leaves the previous speed or fps in place.
        if (TryExtractProgressDouble(line, "speed=", trimTrailingX: true, out double speed))
            Volatile.Write(ref _lastFfmpegSpeed, speed);
        if (TryExtractProgressDouble(line, "fps=", trimTrailingX: false, out double fps))
            Volatile.Write(ref _lastFfmpegFps, fps);
        // Only structured lines refresh this timestamp. The encode display uses it to tell a
        // current speed from a stale one.
        if (structuredProgress)
            Interlocked.Exchange(ref _lastFfmpegProgressSeenMs, Environment.TickCount64);

        return structuredProgress;
    }

    /// <summary>
    /// A line counts as structured if, after leading whitespace and ignoring case, it starts with a
    /// -progress key. "frame=" also begins the classic stats line, so those lines count too.
    /// "stream_" covers the per-stream keys.
    /// </summary>
    private static bool IsStructuredFfmpegProgressLine(string line)
    {
        var trimmed = line.TrimStart();
        return trimmed.StartsWith("frame=", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("fps=", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("stream_", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("bitrate=", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("total_size=", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("out_time_us=", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("out_time_ms=", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("out_time=", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("dup_frames=", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("drop_frames=", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("speed=", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("progress=", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The trimmed line must be the prefix followed by nothing but an integer. "out_time_us=N/A"
    /// fails to parse and returns false with 0.
    /// </summary>
    private static bool TryExtractProgressMicroseconds(string line, string prefix, out long microseconds)
    {
        microseconds = 0;
        var trimmed = line.Trim();
        if (!trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return false;
        var raw = trimmed[prefix.Length..];
        return long.TryParse(raw, out microseconds);
    }

    /// <summary>
    /// For example, "speed= 1.02x" with trimTrailingX becomes "1.02" and parses to 1.02. The
    /// invariant culture reads "." as the decimal point whatever the user's locale.
    /// </summary>
    private static bool TryExtractProgressDouble(
        string line, string prefix, bool trimTrailingX, out double value)
    {
        value = 0;
        var trimmed = line.Trim();
        if (!trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return false;
        var raw = trimmed[prefix.Length..].Trim();
        if (trimTrailingX && raw.EndsWith("x", StringComparison.OrdinalIgnoreCase))
            raw = raw[..^1].Trim();
        if (raw.Equals("N/A", StringComparison.OrdinalIgnoreCase))
            return false;
        return double.TryParse(
            raw, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Finds the first "frame=" anywhere in the line, skips spaces and reads the digits after it.
    /// "frame=  250 fps=30" gives 250. "dup_frames=" and "drop_frames=" do not match, because "s"
    /// follows "frame". A count too large for int fails TryParse and returns false.
    /// </summary>
    private static bool TryExtractFrameNumber(string line, out int frame)
    {
        frame = 0;
        int idx = line.IndexOf("frame=", StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
            return false;

        idx += "frame=".Length;
        while (idx < line.Length && char.IsWhiteSpace(line[idx]))
            idx++;

        int start = idx;
        while (idx < line.Length && char.IsDigit(line[idx]))
            idx++;

        if (idx <= start)
            return false;

        return int.TryParse(line[start..idx], out frame);
    }

    // Pulls the output time (seconds) from an FFmpeg "time=HH:MM:SS.ss"
    // progress field, parsed with the invariant culture.
    private static bool TryExtractFfmpegMediaTimeSeconds(string line, out double seconds)
    {
        seconds = 0;
        // IndexOf also finds "time=" inside "out_time=", so -progress lines parse here too. For
        // example, "00:01:02.50" gives 1 × 60 + 2.5 = 62.5 s. "N/A" splits into one part and
        // returns false.
        int idx = line.IndexOf("time=", StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
            return false;

        idx += "time=".Length;
        while (idx < line.Length && char.IsWhiteSpace(line[idx])) idx++;

        int start = idx;
        while (idx < line.Length && !char.IsWhiteSpace(line[idx])) idx++;

        if (idx <= start)
            return false;

        var parts = line[start..idx].Trim().Split(':');
        if (parts.Length != 3)
            return false;
        if (!double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double h))
            return false;
        if (!double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double m))
            return false;
        if (!double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double s))
            return false;

        seconds = h * 3600.0 + m * 60.0 + s;
        return true;
    }

    /// <summary>
    /// Reads an "elapsed=H:MM:SS.ss" field the same way as the time field. For example,
    /// "elapsed=0:00:05.02" gives 5.02 s. Anything without exactly three colon-separated numbers
    /// returns false.
    /// </summary>
    private static bool TryExtractFfmpegElapsedSeconds(string line, out double seconds)
    {
        seconds = 0;
        int idx = line.IndexOf("elapsed=", StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
            return false;

        idx += "elapsed=".Length;
        while (idx < line.Length && char.IsWhiteSpace(line[idx]))
            idx++;

        int start = idx;
        while (idx < line.Length && !char.IsWhiteSpace(line[idx]))
            idx++;

        if (idx <= start)
            return false;

        var raw = line[start..idx].Trim();
        var parts = raw.Split(':');
        if (parts.Length != 3)
            return false;

        if (!double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double hh) ||
            !double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double mm) ||
            !double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double ss))
            return false;

        seconds = (hh * 3600.0) + (mm * 60.0) + ss;
        return true;
    }

    /// <summary>
    /// Replaces any previous encode timer with one linked to _streamCts, so stopping the stream
    /// also ends it. Once a second it reads the last speed and the age of the last structured
    /// progress line. It shows the speed only when the speed is finite and that line is under 5 s
    /// old. A stamp of 0 means no line yet, and the age becomes long.MaxValue. For example, a line
    /// seen 6 s ago shows "Encode: --".
    /// </summary>
    private void StartEncodingDelayTimer()
    {
        try { _encodingDelayCts?.Cancel(); } catch { }
        var parentToken = _streamCts?.Token ?? CancellationToken.None;
        _encodingDelayCts = CancellationTokenSource.CreateLinkedTokenSource(parentToken);
        var ct = _encodingDelayCts.Token;

        _encodingDelayTask = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                // Task.Delay throws when the token is cancelled, and the loop ends quietly.
                try { await Task.Delay(1000, ct).ConfigureAwait(false); }
                catch { break; }

                double speed = Volatile.Read(ref _lastFfmpegSpeed);
                long progressAge = Interlocked.Read(ref _lastFfmpegProgressSeenMs) is var seenAt && seenAt > 0
                    ? Math.Max(0, Environment.TickCount64 - seenAt)
                    : long.MaxValue;
                bool hasSignal = !double.IsNaN(speed) && !double.IsInfinity(speed) && progressAge < 5000;

                Dispatcher.UIThread.Post(() => SetEncodingSpeedVisual(speed, hasSignal));
            }
        }, ct);
    }

    /// <summary>
    /// The value is shown with two decimals and coloured by threshold: 0.995 or more uses the
    /// normal colour, 0.97 up to 0.995 uses DiagWarn, and lower values use DiagBad. For example,
    /// 0.996 shows "1.00x" in the normal colour, and 0.98 shows "0.98x" in DiagWarn. The cached
    /// _encodingDelayText is used when set, otherwise the control is looked up by name.
    /// </summary>
    private void SetEncodingSpeedVisual(double speed, bool hasSignal)
    {
        try
        {
            var tb = _encodingDelayText ?? this.FindControl<TextBlock>("EncodingDelayText");
            if (tb is null) return;

            if (!hasSignal)
            {
                tb.Text = "Encode: --";
                tb.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#C8BDE0"));
                return;
            }

            tb.Text = $"Encode: {speed:0.00}x";
            string color = speed >= 0.995 ? "#C8BDE0"
                : speed >= 0.97 ? DiagWarn
                : DiagBad;
            tb.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(color));
        }
        catch { }
    }

    // ---------- FFmpeg watchdog ----------

    private void StartFfmpegWatchdog(Process ffmpeg)
    {
        // The previous watchdog is cancelled but not awaited. It also exits on its own once
        // _ffmpeg no longer refers to its process.
        try { _ffmpegWatchdogCts?.Cancel(); } catch { }

        _ffmpegWatchdogCts = new CancellationTokenSource();
        _ffmpegWatchdogTask = Task.Run(() => FfmpegWatchdogLoopAsync(ffmpeg, _ffmpegWatchdogCts.Token));
    }

    /// <summary>
    /// Checks every 5 s and exits once its process is replaced or has exited. Nothing is judged
    /// before the first frame is counted, so a slow start is not treated as a stall.
    /// StreamPublishProgress.HasStalled decides whether the time since the frame count last rose
    /// counts as stalled. Because checks are 5 s apart, detection can come up to 5 s after that
    /// point. The message uses whole seconds, so 12,800 ms reads "12s".
    /// </summary>
    private async Task FfmpegWatchdogLoopAsync(Process ffmpeg, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(5000, ct).ConfigureAwait(false);

                if (ct.IsCancellationRequested)
                    break;

                if (!ReferenceEquals(_ffmpeg, ffmpeg) || ffmpeg.HasExited)
                    break;

                if (_lastFfmpegFrame <= 0)
                    continue;

                long stalledMs = Environment.TickCount64 - _lastFfmpegFrameAdvanceMs;

                if (!StreamPublishProgress.HasStalled(stalledMs))
                    continue;

                // Exchange lets only one restart request through per stream until
                // StopStreamingCoreAsync clears the flag. If a request is already pending, this
                // watchdog just ends.
                if (Interlocked.Exchange(ref _ffmpegRestartRequested, 1) != 0)
                    break;

                Dispatcher.UIThread.Post(() =>
                {
                    // The process is checked again on the UI thread, because a stop or restart may
                    // have replaced it after the post was queued.
                    if (!ReferenceEquals(_ffmpeg, ffmpeg))
                        return;

                    ScheduleAutomaticRestart(
                        ffmpeg,
                        $"FFmpeg frame counter stalled for {stalledMs / 1000}s");
                });
                break;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Dispatcher.UIThread.Post(() => Log("FFmpeg watchdog error: " + ex.Message));
        }
    }

    /// <summary>
    /// Starts a reconnect only for the process that is currently publishing, only before any manual
    /// stop, and only when no reconnect is already pending. The token source is stored before the
    /// task starts, so a second call right after is rejected.
    /// </summary>
    private void ScheduleAutomaticRestart(Process failedProcess, string reason)
    {
        if (!ReferenceEquals(Volatile.Read(ref _publishingFfmpeg), failedProcess) ||
            _manualStopRequested != 0 ||
            _automaticRestartCts != null)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _automaticRestartCts = cts;
        _ = ReconnectStreamAsync(failedProcess, reason, cts);
    }

    /// <summary>
    /// Holds _streamGate for the whole reconnect so it cannot overlap another start or stop, then
    /// rechecks that the failed process is still current. It keeps asking
    /// StreamRecovery.ReconnectDelay for a delay based on the attempt count. Each delay triggers a
    /// wait and a full start. It returns on the first start that leaves a publishing process
    /// running, or after a startup failure it reports. When no delay is left, it stops the stream
    /// and reports that reconnecting failed.
    /// </summary>
    private async Task ReconnectStreamAsync(
        Process failedProcess,
        string reason,
        CancellationTokenSource reconnect)
    {
        var stop = reconnect.Token;
        bool gateHeld = false;

        try
        {
            await _streamGate.WaitAsync(stop);
            gateHeld = true;

            if (!ReferenceEquals(_ffmpeg, failedProcess) || _manualStopRequested != 0)
                return;

            // The relay name is read before any attempt, because StopStreamingCoreAsync clears
            // _activeRelay before the final message is built.
            var relay = _activeRelay.Name;

            while (StreamRecovery.ReconnectDelay(Volatile.Read(ref _automaticRestartAttempt)) is TimeSpan delay)
            {
                stop.ThrowIfCancellationRequested();

                // Increment returns the new count, so the first attempt is reported as 1.
                int attempt = Interlocked.Increment(ref _automaticRestartAttempt);
                SetReconnectingState(attempt);
                Log(
                    $"{reason}. Reconnecting in {delay.TotalSeconds:0} s " +
                    $"(attempt {attempt}/{3}).");

                await Task.Delay(delay, stop);

                // Linking to the reconnect token means DisableAutomaticRestart also cancels a
                // start already in progress. The finally block disposes the source and clears it
                // so no later stop cancels a disposed source.
                _startRequestCts = CancellationTokenSource.CreateLinkedTokenSource(stop);

                try
                {
                    await StartStreamingCoreAsync(restarting: true);
                }
                finally
                {
                    _startRequestCts.Dispose();
                    _startRequestCts = null;
                }

                stop.ThrowIfCancellationRequested();

                if (Volatile.Read(ref _publishingFfmpeg) != null && IsStreamProcessRunning())
                    return;

                if (_startupFailure != null)
                {
                    ShowStartupResult();
                    return;
                }
            }

            await StopStreamingCoreAsync(preserveStatus: true);
            stop.ThrowIfCancellationRequested();
            var message =
                $"Could not reconnect to {relay} after {3} attempts. " +
                "Press Start to try again or choose another region in Settings.";
            Log(message);
            ShowConnectionFailure(message);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Manual Stop or runtime shutdown owns the final state.
        }
        finally
        {
            // The gate is released only if WaitAsync actually acquired it. _automaticRestartCts is
            // cleared only while it still belongs to this reconnect, so a newer one is not wiped.
            if (gateHeld)
                _streamGate.Release();

            if (ReferenceEquals(_automaticRestartCts, reconnect))
                _automaticRestartCts = null;
            reconnect.Dispose();
        }
    }

    /// <summary>
    /// Sets the manual-stop flag before cancelling. That way ScheduleAutomaticRestart and the
    /// reconnect's own recheck refuse any restart that arrives in between.
    /// </summary>
    private void DisableAutomaticRestart()
    {
        Interlocked.Exchange(ref _manualStopRequested, 1);

        try { _automaticRestartCts?.Cancel(); } catch { }
        _automaticRestartCts = null;
    }

    /// <summary>
    /// Builds a new info object that copies the template except AccountId and Tier, which come from
    /// the current account identity. The template itself is left unchanged.
    /// </summary>
    private StreamTelemetryInfo WithCurrentTelemetryIdentity(StreamTelemetryInfo template)
    {
        var identity = GetTelemetryAccountIdentity();
        return new()
        {
            InstallId = template.InstallId,
            AccountId = identity.AccountId,
            Tier = identity.Tier,
            AppVersion = template.AppVersion,
            Mode = template.Mode,
            Width = template.Width,
            Height = template.Height,
            Fps = template.Fps,
            BitrateKbps = template.BitrateKbps,
            Encoder = template.Encoder
        };
    }

    /// <summary>
    /// Reads both fields once, so a concurrent StopTelemetryClientAsync clearing _telemetryClient
    /// cannot null the client between the check and the send. The identity is built on the UI
    /// thread, and a failed send is only logged.
    /// </summary>
    private async Task UpdateActiveTelemetryAccountAsync()
    {
        var client = _telemetryClient;
        var template = _currentTelemetryInfo;
        if (client == null || template == null)
            return;

        try
        {
            var identity = await Dispatcher.UIThread.InvokeAsync(() => WithCurrentTelemetryIdentity(template));
            await client.SendClientInfoAsync(identity, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log("Telemetry account metadata update delayed: " + ex.Message);
        }
    }

#if STREAM_TELEMETRY_OPTIONS // another version, for an options-based telemetry client; LinkTelemetryAsync starts telemetry
    /// <summary>
    /// Derives every telemetry endpoint from ServerStatsUrl. The HLS prefix is its path cut before
    /// "/api/server-stats" with "/hls" appended, so "/eu/api/server-stats" becomes "/eu/hls". The
    /// cut needs marker &gt; 0, so a path that starts with "/api/server-stats" is kept whole and
    /// becomes "/api/server-stats/hls". The token and event WebSocket endpoints sit on the same
    /// scheme and authority.
    /// </summary>
    private async Task StartTelemetryClientAsync(
        RelayRegion relay,
        string key,
        CancellationToken ct,
        StreamTelemetryInfo clientInfo)
    {
        var stats = new Uri(relay.ServerStatsUrl);
        var hlsPath = stats.AbsolutePath;
        int marker = hlsPath.IndexOf("/api/server-stats", StringComparison.OrdinalIgnoreCase);
        if (marker > 0)
            hlsPath = hlsPath[..marker];
        hlsPath = hlsPath.TrimEnd('/');
        if (!hlsPath.EndsWith("/hls", StringComparison.OrdinalIgnoreCase))
            hlsPath += "/hls";

        var tokenUrl = stats.GetLeftPart(UriPartial.Authority) + "/auth-api/telemetry/session";
        // If no token can be obtained, the exception propagates and no client is created.
        var token = await RequestTelemetryTokenAsync(tokenUrl, key, ct);
        var options = new StreamTelemetryOptions
        {
            ServerUrl = relay.ServerStatsUrl,
            EventsWebSocketUrl = stats.GetLeftPart(UriPartial.Authority) + "/events/ws",
            HlsPathPrefix = "/" + hlsPath.TrimStart('/'),
            ApiToken = token,
            SendLogs = TelemetrySendLogsCheckBox.IsChecked == true
        };

        // When TryCreate returns null, any earlier client is stopped and the label shows telemetry
        // as unavailable. On success, the info and client are stored before Start so
        // StopTelemetryClientAsync can find them. The identity is passed as a delegate so it is
        // built when the client sends it.
        var client = StreamTelemetryClient.TryCreate(options, log: Log, diagnosticLineSource: GetDiagnosticLogSnapshot);
        if (client == null)
        {
            _ = StopTelemetryClientAsync();
            SetHlsTelemetryVisual("HLS: telemetry unavailable", "#FF9BAB");
            return;
        }

        _currentTelemetryInfo = clientInfo;
        _telemetryClient = client;
        client.Start(ct);
        _ = client.UpdateClientInfoAsync(() => WithCurrentTelemetryIdentity(clientInfo));
        SetHlsTelemetryVisual("HLS: telemetry starting", "#C8BDE0");
    }
#endif

    /// <summary>
    /// POSTs the key as an escaped query parameter and reads "token" from the JSON reply. It tries
    /// up to 24 times, 500 ms apart. Status 425 or 409 is retried without recording an error. Any
    /// other failure, including a blank or missing token, is recorded and retried, while
    /// cancellation is rethrown at once. After the last attempt it throws with the last recorded
    /// error as the inner exception, which is null if every reply was 425 or 409.
    /// </summary>
    private static async Task<string> RequestTelemetryTokenAsync(string tokenUrl, string key, CancellationToken ct)
    {
        var separator = tokenUrl.Contains('?') ? '&' : '?';
        var requestUrl = tokenUrl + separator + "key=" + Uri.EscapeDataString(key);
        Exception? lastError = null;

        for (int attempt = 0; attempt < 24; attempt++)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, requestUrl);
                using var response = await ServerStatsHttp.SendAsync(request, ct).ConfigureAwait(false);

                if (response.StatusCode == (System.Net.HttpStatusCode)425 ||
                    response.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    await Task.Delay(500, ct).ConfigureAwait(false);
                    continue;
                }

                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("token", out var tokenElement))
                {
                    var token = tokenElement.GetString();
                    if (!string.IsNullOrWhiteSpace(token))
                        return token;
                }

                throw new InvalidOperationException("Telemetry token response was invalid.");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                lastError = ex;
                if (attempt < 23)
                    await Task.Delay(500, ct).ConfigureAwait(false);
            }
        }

        throw new InvalidOperationException("Could not obtain a telemetry session token.", lastError);
    }

    private async Task StopTelemetryClientAsync()
    {
        // Exchange takes the client and clears the field in one step, so two overlapping stops
        // stop it only once. Errors from StopAsync are ignored.
        var client = Interlocked.Exchange(ref _telemetryClient, null);
        if (client != null)
        {
            try { await client.StopAsync().ConfigureAwait(false); } catch { }
        }
    }

    private void SetHlsTelemetryVisual(string textValue, string colorHex)
    {
        try
        {
            // The control is looked up by name on every call. A missing control or a bad colour is
            // ignored.
            var tb = this.FindControl<TextBlock>("HlsTelemetryText");
            if (tb is null) return;
            tb.Text = textValue;
            tb.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(colorHex));
        }
        catch { }
    }

    private void InitializeUpdater()
    {
        // Opened can fire more than once, and StartUpdaterCheck's flag keeps the launch to the
        // first time.
        Opened += (_, _) => StartUpdaterCheck();
    }

    private void StartUpdaterCheck()
    {
        // The flag is set before any check, so a missing checker or a failed launch is not retried
        // on later opens.
        if (_updaterStarted)
            return;

        _updaterStarted = true;

        try
        {
            // The checker must sit in the client's own folder. Without it, or without a known
            // process path, nothing is launched.
            var updater = Path.Combine(AppContext.BaseDirectory, "RenraDor.exe");
            var appExe = Environment.ProcessPath;

            if (!File.Exists(updater) || string.IsNullOrWhiteSpace(appExe))
                return;

            // Deletes BelrevanUpdater.exe from the same folder if it is there, before the checker
            // starts.
            TryDeleteLegacyUpdater();

            var currentVersion = GetCurrentBelrevanVersion();

            var start = new ProcessStartInfo
            {
                FileName = updater,
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // ArgumentList passes each value as one safe argv entry, including
            // spaces in the install directory. No shell or manual quoting.
            start.ArgumentList.Add("--check");
            start.ArgumentList.Add("--app-id");
            start.ArgumentList.Add(UpdateAppId);
            start.ArgumentList.Add("--app-name");
            start.ArgumentList.Add(UpdateAppName);
            start.ArgumentList.Add("--manifest");
            start.ArgumentList.Add(UpdateManifestUrl);
            start.ArgumentList.Add("--current");
            start.ArgumentList.Add(currentVersion);
            start.ArgumentList.Add("--app-exe");
            start.ArgumentList.Add(appExe);
            start.ArgumentList.Add("--parent-pid");
            start.ArgumentList.Add(Environment.ProcessId.ToString());

            // The returned Process is neither kept nor waited on. The checker runs on its own, and
            // the client carries on at once.
            Process.Start(start);
        }
        catch
        {
            // Client starts normally if updater launch fails.
        }
    }

    private static void TryDeleteLegacyUpdater()
    {
        try
        {
            var oldUpdater = Path.Combine(AppContext.BaseDirectory, "BelrevanUpdater.exe");
            if (File.Exists(oldUpdater))
                File.Delete(oldUpdater);
        }
        catch
        {
            // Do not block launch if Windows still has the legacy updater locked.
        }
    }

}
