/*
 * Starts or restarts one live stream. It checks the UI snapshot and relay access, stops any
 * previous run, sets up the chosen audio source, starts monitor capture into a pipe, and launches
 * the bundled ffmpeg to publish to the relay. Audio from WASAPI loopback or process loopback
 * callbacks is queued into a bounded channel that a separate writer task drains, and a 20 ms
 * silence chunk is sized for the final audio format. FFmpeg's stderr lines are parsed for speed,
 * fps, encoded time and frame count, which go into shared fields that are reset at the start of
 * each run. Startup counts as live only after the publish-progress watcher reports a start. Any
 * failure is sorted into a startup or connection message, and the partly built stream is torn down
 * through StopStreamingCoreAsync.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Avalonia.Controls;
using Avalonia.Threading;
using NAudio.CoreAudioApi;

namespace BraroLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// When restarting is true, relay preparation and the account check are skipped, and the
    /// earlier token and stream setup are reused through the snapshot.
    /// </summary>
    private async Task StartStreamingCoreAsync(bool restarting)
    {
        // Measures the whole start attempt; the finally block logs it on every exit path,
        // including the early returns.
        var startupTimer = Stopwatch.StartNew();
        // Set from a capture callback thread through Volatile.Write and read only in the
        // cancellation handler, so a cancelled start can report that app audio died instead of a
        // plain cancel.
        var captureFailed = 0;
        // Both failure messages are cleared first, so a message left over from an earlier attempt
        // is never shown for this one. App-audio problems go to _startupFailure; relay, ffmpeg and
        // unexpected errors go to _connectionFailure.
        _startupFailure = null;
        _connectionFailure = null;
        try
        {
            try
            {
                if (!restarting && !await PrepareRelayForPublishAsync(_startRequestCts!.Token).ConfigureAwait(false)) return;
                var snapshot = await CaptureUiSnapshotAsync().ConfigureAwait(false);
                // The index is checked against the current monitor list because the snapshot may
                // refer to a monitor that is gone. This return happens before any previous stream
                // is stopped.
                if (snapshot.MonitorIndex < 0 || snapshot.MonitorIndex >= _monitors.Count) { Log("Pick a monitor first."); return; }
                var mon = _monitors[snapshot.MonitorIndex];
                var streamKey = snapshot.Key;
                var watchUrl = StreamLinks.HlsUrl(snapshot.Relay.WatchHost, streamKey);

                if (!restarting && !await EnsureAccountForStreamingAsync(_startRequestCts!.Token).ConfigureAwait(false)) return;
                // The publish token is obtained before the publish URL is built, because it
                // becomes part of that URL and is later masked out of the logged ffmpeg arguments.
                var publishToken = await GetPublishTokenAsync(streamKey, _startRequestCts!.Token).ConfigureAwait(false);
                await RegisterStreamForFallbackAsync(snapshot.Relay.IngestHost, streamKey, publishToken, _startRequestCts.Token).ConfigureAwait(false);
                var publishUrl = StreamLinks.PublishUrl(snapshot.Relay.IngestHost, DefaultRtmpsPort, streamKey, publishToken);
                var resItem = snapshot.ResItem;
                var fps = snapshot.Fps;
                var videoMaxKbps = snapshot.BitrateK;
                Log(restarting ? "Restarting stream..." : "Starting stream...");
                Log($"Video settings: {resItem}, {fps} FPS, {videoMaxKbps / 1000.0:0.#} Mbps video, 128 kbps audio");
                Log($"OS: {Environment.OSVersion} | .NET: {RuntimeInformation.FrameworkDescription}");

                var stepPerf = Stopwatch.StartNew();
                // Any earlier run is torn down before new per-run state is created, so its
                // handlers and processes cannot write into the new channel or fields.
                await StopStreamingCoreAsync(preserveStatus: true).ConfigureAwait(false);
                Log($"[StartupPerf] stop_previous_ms={stepPerf.ElapsedMilliseconds}");
                // Stopping the previous run takes time, so cancellation is checked again before
                // new resources are created.
                _startRequestCts.Token.ThrowIfCancellationRequested();
                // The stream token is linked to the start request, so cancelling the request also
                // cancels every per-run loop and callback that checks ct.
                _streamCts = CancellationTokenSource.CreateLinkedTokenSource(_startRequestCts.Token);
                var ct = _streamCts.Token;
                // Fills the audio format with silent defaults first, so the format variables hold
                // valid values even if every capture attempt below fails.
                UseSilentAudio(out var audioFmt, out var audioRate, out var audioChannels, "real audio capture has not been initialised yet");

                // Audio (WASAPI loopback -> VRChat OR whole desktop)
                AudioMode mode = snapshot.Mode;
                stepPerf.Restart();
                if (mode == AudioMode.DesktopMix)
                {
                    // Desktop mix never fails the stream: a loopback start failure only downgrades
                    // to silence.
                    if (!TryStartWasapiLoopbackAudio(snapshot.AudioDeviceIndex, "Desktop mix", out audioFmt, out audioRate, out audioChannels))
                        Log("Desktop audio capture failed. Continuing stream with silent audio.");
                }
                else if (mode == AudioMode.AppOnly)
                {
                    var app = snapshot.App;
                    // TryResolveLiveApp may bind to a different PID than the one picked in the UI;
                    // the log below shows both when they differ.
                    if (app is null || !TryResolveLiveApp(app, out var liveApp))
                        throw new AppAudioStartupException("Select a running application and try again.", false);
                    Log($"[AppAudio] Target: {liveApp.ExecutableName} PID={liveApp.Pid}" +
                        (app.Pid == liveApp.Pid ? "" : $" (rebound from PID={app.Pid})"));
                    // Records the captured process instance as PID plus start time and resets the
                    // rebind counter for this run.
                    _capturedAppPid = liveApp.Pid;
                    _capturedAppStartUtcTicks = liveApp.StartUtcTicks;
                    _appRebindChecks = 0;
                    if (snapshot.RouteAppToSecondary)
                    {
                        stepPerf.Restart();
                        // Returns null on success or an error value that is turned into a
                        // user-facing routing message. The elapsed time is logged before the
                        // cancellation check, so a cancelled routing step still reports its
                        // duration.
                        var routeError = await TryApplySecondaryRoutingAsync(snapshot, liveApp, ct).ConfigureAwait(false);
                        Log($"[StartupPerf] route_audio_ms={stepPerf.ElapsedMilliseconds}");
                        ct.ThrowIfCancellationRequested();
                        if (routeError != null)
                            throw new AppAudioStartupException(AudioRoutingManager.RouteFailureMessage(routeError, Path.GetFileNameWithoutExtension(liveApp.ExecutableName), false), true);
                        stepPerf.Restart();
                        // With routing, the app's audio is captured by loopback on the secondary
                        // device, so failure there is fatal in app-only mode rather than a fall
                        // back to silence.
                        if (!TryStartWasapiLoopbackAudio(snapshot.SecondaryAudioDeviceIndex, "App-only routed audio", out audioFmt, out audioRate, out audioChannels))
                            throw new AppAudioStartupException("Routed app audio capture could not initialize. Try again or use Desktop Mix.", false);
                    }
                    else
                    {
                        try
                        {
                            stepPerf.Restart();
                            // Direct process loopback takes the app's audio without routing, and
                            // the capture's sample format, rate and channel count replace the
                            // silent defaults.
                            _procAudio = await ProcessLoopbackCapture.StartAsync(liveApp.Pid, true, ct, Log).ConfigureAwait(false);
                            ct.ThrowIfCancellationRequested();
                            // The Error event can fire off the UI thread, so the handler posts its
                            // log line to the dispatcher. The delegate is stored in
                            // _procErrorHandler.
                            _procErrorHandler = msg => Dispatcher.UIThread.Post(() => Log("[AppLoopback] " + msg));
                            _procAudio.Error += _procErrorHandler;
                            audioFmt = _procAudio.FfmpegSampleFormat;
                            audioRate = _procAudio.SampleRate;
                            audioChannels = _procAudio.Channels;
                            Log($"[StartupPerf] app_loopback_ms={stepPerf.ElapsedMilliseconds}");
                            Log("App-only audio: direct Windows process loopback (no secondary routing).");
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            try { _procAudio?.Dispose(); } catch { }
                            _procAudio = null;
                            _procErrorHandler = null;
                            Log("Direct app capture failed: " + ex.Message);
                            throw new AppAudioStartupException("Direct app audio capture failed. Enable secondary routing or use Desktop Mix.", false);
                        }
                    }
                }
                else
                {
                    // In the remaining mode, capture is built around the VRChat process. If it is
                    // not found (PID not positive), the stream goes on with silence.
                    var vrchatPid = FindProcessId("VRChat");
                    if (vrchatPid <= 0)
                    {
                        Log("VRChat.exe not running. Continuing stream with silent audio.");
                    }
                    else
                    {
                        try
                        {
                            // The same process loopback type is started with its second argument
                            // false; the failure log below names this exclusion capture.
                            _procAudio = await ProcessLoopbackCapture.StartAsync(vrchatPid, false, ct, Log).ConfigureAwait(false);
                            _procErrorHandler = msg => Dispatcher.UIThread.Post(() => Log("[AppLoopback] " + msg));
                            _procAudio.Error += _procErrorHandler;
                            audioFmt = _procAudio.FfmpegSampleFormat;
                            audioRate = _procAudio.SampleRate;
                            audioChannels = _procAudio.Channels;
                        }
                        catch (Exception ex)
                        {
                            Log("VRChat-exclusion audio capture failed. Continuing stream with silent audio: " + ex.Message);
                            try { _procAudio?.Dispose(); } catch { }
                            _procAudio = null;
                            _procErrorHandler = null;
                        }
                    }
                }

                // Holds at most 8 pending chunks. When the writer falls behind, the oldest audio
                // is dropped rather than blocking capture callbacks. SingleWriter is false because
                // writes come from capture callbacks, not from one known thread.
                _audioChannel = Channel.CreateBounded<byte[]>(
                    new BoundedChannelOptions(8)
                    {
                        SingleReader = true,
                        SingleWriter = false,
                        FullMode = BoundedChannelFullMode.DropOldest
                    });
                // Starts the last-audio timestamp now, so the time since the last audio is
                // measured from channel creation, not from an older run.
                _lastAudioMs = Environment.TickCount64;

                if (_desktopAudio is not null)
                {
                    var capture = _desktopAudio;
                    _desktopDataHandler = (_, e) =>
                    {
                        // Ignores callbacks after cancellation and empty reads, so nothing is
                        // queued for a stream that is stopping.
                        if (ct.IsCancellationRequested || e.BytesRecorded <= 0) return;
                        // NAudio reuses the capture buffer for later callbacks, so each chunk gets
                        // its own copy before it is queued.
                        var chunk = new byte[e.BytesRecorded];
                        Buffer.BlockCopy(e.Buffer, 0, chunk, 0, e.BytesRecorded);
                        _lastAudioMs = Environment.TickCount64;
                        _audioChannel?.Writer.TryWrite(chunk);
                        NoteAudioLevel(chunk, audioFmt);
                    };
                    _desktopStoppedHandler = (_, e) =>
                    {
                        // Ignores events from a capture object that has since been replaced, as
                        // well as clean stops with no exception. Only an app-only run marks the
                        // capture as failed.
                        if (!ReferenceEquals(_desktopAudio, capture) || ct.IsCancellationRequested) return;
                        if (e.Exception is null) return;
                        if (mode == AudioMode.AppOnly) Volatile.Write(ref captureFailed, 1);
                        Log("[Audio] Capture stopped: " + e.Exception.Message);
                    };
                    _desktopAudio.DataAvailable += _desktopDataHandler;
                    _desktopAudio.RecordingStopped += _desktopStoppedHandler;
                    try
                    {
                        // StartRecording returns before the device is running, so the state is
                        // polled every 10 ms for up to 2000 ms while it remains Starting.
                        _desktopAudio.StartRecording();
                        var waitTimer = Stopwatch.StartNew();
                        while (_desktopAudio.CaptureState == CaptureState.Starting && waitTimer.ElapsedMilliseconds < 2000)
                            await Task.Delay(10, ct).ConfigureAwait(false);
                        ct.ThrowIfCancellationRequested();
                        // Anything other than Capturing after the wait, such as still Starting
                        // after 2 s, is treated as a start failure.
                        if (_desktopAudio.CaptureState != CaptureState.Capturing)
                            throw new InvalidOperationException("WASAPI did not enter the capturing state.");
                        Log($"[StartupPerf] wasapi_init_ms={stepPerf.ElapsedMilliseconds}");
                        Log("[Audio] Capture initialized; silence is a valid input state.");
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // App-only audio has no silent fallback. Desktop capture instead unhooks
                        // both handlers and disposes the capture and its device, so no callback
                        // can reach the channel afterwards.
                        if (mode == AudioMode.AppOnly)
                            throw new AppAudioStartupException("App audio capture could not start. Try again or use Desktop Mix.", false);
                        Log("Desktop audio capture could not start; continuing with silence.");
                        _desktopAudio.RecordingStopped -= _desktopStoppedHandler;
                        _desktopAudio.DataAvailable -= _desktopDataHandler;
                        _desktopAudio.Dispose();
                        _desktopAudio = null;
                        _desktopAudioDevice?.Dispose();
                        _desktopAudioDevice = null;
                    }
                }

                if (_procAudio is not null)
                {
                    // Process loopback data is written to the channel as delivered, and it
                    // refreshes the same last-audio timestamp as the desktop path.
                    _procDataHandler = data =>
                    {
                        if (ct.IsCancellationRequested) return;
                        _lastAudioMs = Environment.TickCount64;
                        _audioChannel?.Writer.TryWrite(data);
                        NoteAudioLevel(data, audioFmt);
                    };
                    _procAudio.DataAvailable += _procDataHandler;
                }

                var bytesPerSample = BytesPerSampleForFfmpegFormat(audioFmt);
                // Sizes one 20 ms chunk of silence in the final format. For example, at 48000 Hz,
                // 2 channels and 4 bytes per sample: 960 samples * 2 * 4 = 7680 bytes.
                var samplesPerChunk = (int)(audioRate * 0.02);
                _silenceChunk = new byte[samplesPerChunk * audioChannels * bytesPerSample];

                Log($"Watch: {watchUrl}");

                var ffmpegPath = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
                // Audio capture is already running at this point, so a missing ffmpeg.exe tears
                // the run down before returning with a connection message.
                if (!File.Exists(ffmpegPath)) { Log("ERROR: ffmpeg.exe not found next to app. Put ffmpeg.exe in output folder."); _connectionFailure = "FFmpeg is missing. Put ffmpeg.exe next to Belrevan and press Start again."; await StopStreamingCoreAsync(preserveStatus: true).ConfigureAwait(false); return; }

                IntPtr hMon = GetHMonitor(mon);
                _videoPipePath = FreshWgcPipeStreamer.CreatePipePath();
                _wgcCapture = new FreshWgcPipeStreamer(hMon, fps, Log);
                // Capture writes frames into the named pipe that ffmpeg reads. The returned layout
                // can be smaller than the chosen resolution, which acts only as a limit, and that
                // layout, not resItem, drives the encoder and telemetry.
                var frameLayout = _wgcCapture.StartCapture(_videoPipePath, resItem, ct);
                Log($"[FreshWGC] Encoder input: {frameLayout.Width}x{frameLayout.Height} (limit {resItem})");

                // The GPU probe runs only when GPU encoding is enabled. A null probe result falls
                // back to the CPU encoder.
                GpuEncoderProbe? gpuProbe = snapshot.UseGpuEncoding
                    ? await SelectGpuEncoderAsync(ffmpegPath, frameLayout, fps, videoMaxKbps, restarting, ct).ConfigureAwait(false)
                    : null;
                var encoder = gpuProbe?.Encoder ?? VideoEncoder.Cpu;
                ct.ThrowIfCancellationRequested();

                var ffArgs = FfmpegCommand.Build(new FfmpegOptions(audioFmt, audioRate, audioChannels, fps, frameLayout, _videoPipePath, encoder, videoMaxKbps, publishUrl));
                // The publish token appears in the arguments through the publish URL, so it is
                // masked before logging whenever it is non-empty.
                Log(string.IsNullOrEmpty(publishToken) ? ffArgs : ffArgs.Replace(publishToken, "***"));

                // Reset stream metrics state for this run.
                _lastFfmpegFrame = -1;
                // _lastFfmpegFrame starts at -1 so even a first reported frame 0 counts as an
                // advance. The speed and fps fields use NaN to mean that no reading has arrived
                // yet this run.
                _lastFfmpegFrameAdvanceMs = Environment.TickCount64;
                Interlocked.Exchange(ref _ffmpegRestartRequested, 0);
                Interlocked.Exchange(ref _expectingFfmpegExit, 0);
                Interlocked.Exchange(ref _streamWallClockStartMs, 0);
                Interlocked.Exchange(ref _lastEncodedMediaMs, 0);
                Interlocked.Exchange(ref _lastFfmpegElapsedMs, 0);
                Volatile.Write(ref _lastFfmpegSpeed, double.NaN);
                Volatile.Write(ref _lastFfmpegFps, double.NaN);
                Interlocked.Exchange(ref _lastFfmpegProgressSeenMs, 0);
                StartEncodingDelayTimer();

                // Capture TCP retransmit baseline at streaming start for delta reporting in diagnostics.
                var initialTcpStats = TryGetSystemTcpStats();
                // Stores -1 when system TCP stats are unavailable, so later reporting can tell
                // there is no baseline.
                Interlocked.Exchange(ref _streamTcpRetransBaseline, initialTcpStats?.Item1 ?? -1);
                Interlocked.Exchange(ref _streamDiagnosticStartTickMs, Environment.TickCount64);

                var publishProgress = new StreamPublishProgress();
                // Only stderr is read: ffmpeg writes its progress and diagnostics there.
                // EnableRaisingEvents is needed for the Exited handler below to fire.
                var ffmpeg = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = ffmpegPath,
                        Arguments = ffArgs,
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    },
                    EnableRaisingEvents = true
                };
                _ffmpeg = ffmpeg;

                ffmpeg.ErrorDataReceived += (_, e) =>
                {
                    // Blank lines are skipped. Every other line goes to the publish-progress
                    // watcher first, because startup success depends on it.
                    var data = e.Data; if (string.IsNullOrWhiteSpace(data)) return;

                    publishProgress.Observe(data);

                    double parsedSpeed = ParseFfmpegRealtimeSpeed(data);
                    // A NaN parse result means the line had no value, so the last good reading is
                    // kept rather than overwritten.
                    if (!double.IsNaN(parsedSpeed)) Volatile.Write(ref _lastFfmpegSpeed, parsedSpeed);
                    double parsedFps = ParseFfmpegCaptureFps(data);
                    if (!double.IsNaN(parsedFps)) Volatile.Write(ref _lastFfmpegFps, parsedFps);

                    // Extract FFmpeg progress position for drift correction.
                    var timeMatch = Regex.Match(data, @"time=(\d{2}):(\d{2}):(\d{2}(?:\.\d+)?)", RegexOptions.IgnoreCase);
                    if (timeMatch.Success)
                    {
                        var h = int.Parse(timeMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                        var m = int.Parse(timeMatch.Groups[2].Value, CultureInfo.InvariantCulture);
                        var sec = double.Parse(timeMatch.Groups[3].Value, CultureInfo.InvariantCulture);
                        // Converts ffmpeg's time= position to milliseconds. For example,
                        // time=00:01:05.50 gives (0*3600 + 1*60 + 5.5) * 1000 = 65500, which is
                        // stored in both the media and elapsed fields.
                        Interlocked.Exchange(ref _lastEncodedMediaMs, (long)(((h * 3600.0) + (m * 60.0) + sec) * 1000.0));
                        Interlocked.Exchange(ref _lastFfmpegElapsedMs, (long)(((h * 3600.0) + (m * 60.0) + sec) * 1000.0));
                        Interlocked.Exchange(ref _lastFfmpegProgressSeenMs, Environment.TickCount64);
                    }
                    var frameMatch = Regex.Match(data, @"frame=\s*(\d+)");
                    if (frameMatch.Success)
                    {
                        if (int.TryParse(frameMatch.Groups[1].Value, NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out var frame))
                        {
                            // Only an increase in the frame count moves the advance timestamp, so
                            // a repeated count leaves it marking when output last grew. The
                            // progress-seen stamp below is refreshed for any frame line.
                            if (frame > _lastFfmpegFrame)
                            {
                                _lastFfmpegFrame = frame;
                                _lastFfmpegFrameAdvanceMs = Environment.TickCount64;
                            }
                        }
                        Interlocked.Exchange(ref _lastFfmpegProgressSeenMs, Environment.TickCount64);
                    }

                    // Always log diagnostic messages regardless of log level.
                    if (IsDiagnostic(data)) Log($"[FFmpeg] {data}");
                    // Normal progress lines: log at Normal+ only.
                    else if (_ffmpegLogLevel >= 1) Log($"[FFmpeg] {data}");
                };
                ffmpeg.Exited += (_, _) =>
                {
                    Log("FFmpeg exited.");
                };

                // Frame capture starts before ffmpeg launches. The task is also handed to the
                // publish wait, which can then react if capture ends.
                var captureTask = _wgcCapture.StartAsync();
                // Account identity is read on the UI thread because this method runs off it after
                // the ConfigureAwait(false) calls.
                var (accountId, tier) = await Dispatcher.UIThread.InvokeAsync(() => GetTelemetryAccountIdentity());
                var telemetry = new StreamTelemetryInfo
                {
                    InstallId = BelrevanInstallIdentity.GetOrCreate(),
                    AccountId = accountId,
                    AppVersion = BelrevanInstallIdentity.AppVersion,
                    Tier = tier,
                    Mode = mode.ToString(),
                    Width = frameLayout.Width,
                    Height = frameLayout.Height,
                    Fps = fps,
                    BitrateKbps = videoMaxKbps,
                    Encoder = FfmpegCommand.EncoderName(encoder)
                };
                // The last cancellation check before the ffmpeg process exists; after this point a
                // cancel must go through StopStreamingCoreAsync to end it.
                ct.ThrowIfCancellationRequested();

                var launchPerf = Stopwatch.StartNew();
                ffmpeg.Start();
                // The active settings are recorded only after ffmpeg has started, so they describe
                // the format that ffmpeg was actually launched with.
                _activeStreamUi = snapshot;
                _activeAudioFormat = audioFmt;
                _activeAudioRate = audioRate;
                _activeAudioChannels = audioChannels;
                _audioHotSwapFailed = false;
                Log($"[StartupPerf] ffmpeg_launch_ms={launchPerf.ElapsedMilliseconds}");

                // .NET requires BeginErrorReadLine after Start; the ErrorDataReceived handler gets
                // no lines until it is called.
                ffmpeg.BeginErrorReadLine();
                // Telemetry is started without awaiting; it is stopped through the stream token.
                _ = LinkTelemetryAsync(telemetry, snapshot.Relay, streamKey, ct);

                // Audio writer (dedicated thread)
                _audioWriterTask = Task.Run(() => AudioWriterLoop(ffmpeg, _audioChannel!, ct), ct);

                // Track FFmpeg in a Job Object so it cannot outlive the app even if this
                // process is terminated without running its normal shutdown code.
                try
                {
                    // Any job object from an earlier run is disposed before the new ffmpeg process
                    // is assigned to a fresh one. Failure here only logs a warning.
                    _ffmpegJob?.Dispose();
                    _ffmpegJob = new JobObject();
                    _ffmpegJob.AddProcess(ffmpeg);
                }
                catch (Exception ex) { Log($"WARNING: Could not attach ffmpeg to Job Object: {ex.Message}"); }

                // A failure to set the priority is ignored; the stream runs at whatever priority
                // ffmpeg got.
                try { ffmpeg.PriorityClass = ProcessPriorityClass.Normal; }
                catch { }

                var publishFailure = string.Concat("Could not start streaming to ", snapshot.Relay.Name, ". Check your connection or choose another region in Settings.");
                try
                {
                    // A false result and a timeout both become StreamConnectionException with
                    // different texts, so the handler below records them as connection failures.
                    if (!await publishProgress.WaitForStartAsync(captureTask, StreamRecovery.PublishTimeout, ct).ConfigureAwait(false))
                        throw new StreamConnectionException(publishFailure);
                }
                catch (TimeoutException)
                {
                    throw new StreamConnectionException(string.Concat("Connecting to ", snapshot.Relay.Name, " timed out. Check your connection or choose another region in Settings."));
                }

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Logs "live" only if the run was not cancelled and ffmpeg is still running
                    // when the UI thread gets to it.
                    if (ct.IsCancellationRequested || ffmpeg.HasExited) return;
                    Log(gpuProbe is null ? "Stream is live (CPU encoder)." : $"Stream is live ({gpuProbe.Encoder}).");
                });
                // The publish scope takes over the confirmed encoder: ready state, watchdog, and an
                // automatic restart if it exits unexpectedly.
                var publishScope = new PublishScope { ct = ct, ffmpeg = ffmpeg, publishProgress = publishProgress, publishFailure = publishFailure, owner = this };
                ffmpeg.Exited += publishScope.OnFfmpegExited;
                await Dispatcher.UIThread.InvokeAsync(publishScope.ConfirmPublishing);
            }
            catch (OperationCanceledException)
            {
                // Teardown happens first. The app-audio message then replaces a plain cancel only
                // if a capture callback flagged a failure.
                Log("Stream startup cancelled.");
                await StopStreamingCoreAsync(preserveStatus: true).ConfigureAwait(false);
                if (Volatile.Read(ref captureFailed) != 0)
                {
                    _startupFailure = "App audio capture stopped. Try again or use Desktop Mix.";
                    Log(_startupFailure);
                }
            }
            catch (AppAudioStartupException ex)
            {
                // The message is recorded before teardown, so it is set even if stopping takes a
                // while.
                _startupFailure = ex.Message;
                Log(_startupFailure);
                await StopStreamingCoreAsync(preserveStatus: true).ConfigureAwait(false);
            }
            catch (StreamConnectionException ex)
            {
                _connectionFailure = ex.Message;
                Log(_connectionFailure);
                await StopStreamingCoreAsync(preserveStatus: true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Unexpected errors show a generic message, and the full exception, stack
                // included, goes only to the log.
                _connectionFailure = "Belrevan could not start the stream. Open Diagnostics for details and press Start to try again.";
                Log($"ERROR: {ex}");
                await StopStreamingCoreAsync(preserveStatus: true).ConfigureAwait(false);
            }
        }
        finally
        {
            // Runs after success, every handled failure and every early return, so each attempt
            // logs its total start time.
            Log($"[StartupPerf] total_start_ms={startupTimer.ElapsedMilliseconds}");
        }
    }
}
