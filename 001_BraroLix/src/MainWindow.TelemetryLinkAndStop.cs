/*
 * Keeps a telemetry link to the relay alive and tears down a running stream. LinkTelemetryAsync
 * loops until cancelled: it gets a token, connects a client, waits for it to disconnect, disposes
 * it and retries after a fixed pause. StopStreamingAsync cancels startup and automatic restart,
 * then runs StopStreamingCoreAsync while holding _streamGate. The core method clears the
 * negotiated-format fields and cancels the stream token before its first await, restores app audio
 * routing, and stops audio, capture and FFmpeg in order. It then posts the final button and status
 * state to the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace BraroLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Eight solid brushes, built once and shared by every window instance.
    /// </summary>
    private static readonly IBrush[] ThemeBrushes =
    {
        new SolidColorBrush(Color.FromUInt32(0xFFF7F7FB)),
        new SolidColorBrush(Color.FromUInt32(0xFFAFA3C2)),
        new SolidColorBrush(Color.FromUInt32(0xFFEC42DD)),
        new SolidColorBrush(Color.FromUInt32(0xFF120C22)),
        new SolidColorBrush(Color.FromUInt32(0xFF251B3D)),
        new SolidColorBrush(Color.FromUInt32(0xFF735193)),
        new SolidColorBrush(Color.FromUInt32(0xFF554568)),
        new SolidColorBrush(Color.FromUInt32(0xFFE186E9)),
    };

    /// <summary>
    /// Each pass gets a fresh token and connects a new client. Environment variables replace the
    /// relay's telemetry and token URLs only when they are set and not blank.
    /// </summary>
    private async Task LinkTelemetryAsync(StreamTelemetryInfo clientInfo, RelayRegion relay, string key, CancellationToken ct)
    {
        // Stored in a field so that each connect reads the current value on the UI thread, not
        // only the argument passed in.
        _currentTelemetryInfo = clientInfo;
        var relayTelemetryUrl = Environment.GetEnvironmentVariable("BELREVAN_TELEMETRY_URL");
        var relayTokenUrl = Environment.GetEnvironmentVariable("BELREVAN_TELEMETRY_TOKEN_URL");
        if (string.IsNullOrWhiteSpace(relayTelemetryUrl)) relayTelemetryUrl = relay.TelemetryUrl;
        if (string.IsNullOrWhiteSpace(relayTokenUrl)) relayTokenUrl = relay.TokenUrl;

        while (!ct.IsCancellationRequested)
        {
            StreamTelemetryClient? client = null;
            try
            {
                string token = await RequestTelemetryTokenAsync(relayTokenUrl, key, ct).ConfigureAwait(false);
                _telemetryToken = token;
                client = new StreamTelemetryClient();
                _telemetryClient = client;
                // Both handlers hand their work to the UI thread without waiting, so the client's
                // event never blocks on the UI.
                client.StatusChanged += (_, status) => _ = Dispatcher.UIThread.InvokeAsync(() =>
                {
                    StreamStatusText.Text = status;
                });
                client.HlsChunkReady += (_, chunk) => _ = Dispatcher.UIThread.InvokeAsync(() =>
                    Log("HLS groundwork queued ." + chunk.Extension));
                client.HlsChunkReady += new HlsTelemetryScope { owner = this, clientInfo = clientInfo }.OnChunkReady;
                // Falls back to clientInfo if the field has been cleared by the time this pass
                // connects.
                var clientInfoForRelay = await Dispatcher.UIThread.InvokeAsync(() => _currentTelemetryInfo ?? clientInfo);
                // The client gets a delegate instead of a number, so it can read the latest
                // encoded media time atomically whenever it needs it.
                await client.ConnectAsync(new Uri(relayTelemetryUrl), key, _telemetryToken,
                        () => Interlocked.Read(ref _lastEncodedMediaMs), ct, clientInfoForRelay)
                    .ConfigureAwait(false);
                await client.WaitForDisconnectAsync(ct).ConfigureAwait(false);
                if (!ct.IsCancellationRequested)
                    Log("Telemetry connection ended; reconnecting.");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // A cancellation caused by ct ends the loop without logging. Any other failure is
                // logged and then falls through to the retry delay.
                break;
            }
            catch (Exception error)
            {
                // An exception raised while cancellation is in progress also exits without
                // logging.
                if (ct.IsCancellationRequested) break;
                Log($"Telemetry reconnect pending: {error.Message}");
                Dispatcher.UIThread.Post(() => StreamStatusText.Text = "Telemetry reconnecting");
            }
            finally
            {
                // The shared field is cleared only if it still holds this pass's client, so a
                // client stored there by other code is left alone.
                if (_telemetryClient == client) _telemetryClient = null;
                if (client is not null)
                {
                    // Disposal errors are swallowed so they cannot escape the finally block and
                    // end the loop.
                    try { await client.DisposeAsync().ConfigureAwait(false); } catch { }
                }
                _telemetryToken = "";
            }

            // Fixed 3-second backoff between passes. Cancelling during the wait stops the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            if (ct.IsCancellationRequested) break;
        }

        _currentTelemetryInfo = null;
    }
    /// <summary>
    /// Stops streaming at the user's request. Teardown is serialized through _streamGate, which is
    /// released even if the core throws.
    /// </summary>
    private async Task StopStreamingAsync()
    {
        CancelStreamStartup();

        // Snapshot of the stop generation. The toggle is re-enabled below only if the value is
        // still the same after teardown, so a stop generation that moved on in the meantime keeps
        // control of the button.
        var stoppedGeneration = Interlocked.Read(ref _stopGeneration);
        // Marked before waiting on the gate, so the stop counts as manual while teardown is
        // pending.
        Interlocked.Exchange(ref _manualStopRequested, 1);
        try { _automaticRestartCts?.Cancel(); } catch { }
        _automaticRestartCts = null;
        await _streamGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopStreamingCoreAsync(false).ConfigureAwait(false);
        }
        finally
        {
            _streamGate.Release();
        }
        // When the relay lifetime is already cancelled, the UI is not touched.
        if (!_relayLifetime.IsCancellationRequested)
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (Interlocked.Read(ref _stopGeneration) == stoppedGeneration)
                    StreamToggle.IsEnabled = true;
                return Task.CompletedTask;
            });
    }

    /// <summary>
    /// preserveStatus stops the final UI post from overwriting the status text with "Ready".
    /// </summary>
    private async Task StopStreamingCoreAsync(bool preserveStatus = false)
    {
        // Publish negotiated-format teardown before any await.
        Volatile.Write(ref _publishingFfmpeg, null);
        // These fields are cleared synchronously, so code running while the awaits below are
        // pending sees no active stream format.
        _activeStreamUi = null;
        _activeAudioFormat = null;
        _activeAudioRate = 0;
        _activeAudioChannels = 0;
        _audioHotSwapFailed = false;
        // Cancel the old lifetime before every await below.
        try { _streamCts?.Cancel(); } catch (ObjectDisposedException) { }
        Dispatcher.UIThread.Post(() => RestoreSilenceOnlyWarning(false));
        // RestoreAsync returning false is only logged. Teardown continues either way.
        if (!await _audioRoutes.RestoreAsync().ConfigureAwait(false))
            Log("App output could not be reset automatically; check Windows Volume Mixer if necessary.");
        // Early exit when no stream resources exist; in that case only the audio controls are
        // refreshed. _streamCts was cancelled above but not cleared, so this path is taken only
        // when the field was already null.
        if (_ffmpeg is null && _desktopAudio is null && _procAudio is null && _audioChannel is null && _streamCts is null)
        {
            Dispatcher.UIThread.Post(() =>
            PrepareAudioControls(_isStreaming || _isStartingStream || _streamStartupCts is not null));
            return;
        }

        // App-capture tracking is reset so a later stream starts with no bound process.
        _capturedAppPid = 0;
        _capturedAppStartUtcTicks = 0;
        _appRebindChecks = 0;
        try { _restartDebounceCts?.Cancel(); } catch { }
        _restartDebounceCts = null;
        try { _streamCts?.Cancel(); } catch { }
        try { _ffmpegWatchdogCts?.Cancel(); } catch { }
        try { _encodingDelayCts?.Cancel(); } catch { }
        _ffmpegWatchdogCts = null;
        _encodingDelayCts = null;
        await StopTelemetryClientAsync().ConfigureAwait(false);

        // Handlers are detached before StopRecording, so the RecordingStopped event raised while
        // stopping does not reach this stream's handler.
        if (_desktopAudio is not null)
        {
            try
            {
                if (_desktopDataHandler is not null)
                    _desktopAudio.DataAvailable -= _desktopDataHandler;
                if (_desktopStoppedHandler is not null)
                    _desktopAudio.RecordingStopped -= _desktopStoppedHandler;
            }
            catch { /* backend already closing */ }
        }
        if (_procAudio is not null)
        {
            try
            {
                if (_procDataHandler is not null) _procAudio.DataAvailable -= _procDataHandler;
                if (_procErrorHandler is not null) _procAudio.Error -= _procErrorHandler;
            }
            catch { }
        }

        try { _desktopAudio?.StopRecording(); } catch { }
        try { _desktopAudio?.Dispose(); } catch { }
        _desktopAudio = null;
        try { _desktopAudioDevice?.Dispose(); } catch { }
        _desktopAudioDevice = null;
        try { _procAudio?.Stop(); } catch { }
        try { _procAudio?.Dispose(); } catch { }
        _procAudio = null;
        _desktopDataHandler = null;
        _desktopStoppedHandler = null;
        _procDataHandler = null;
        _procErrorHandler = null;
        // Completing the writer lets the audio writer task finish its loop. The wait is capped at
        // 800 ms, and the task may keep running past that.
        try { _audioChannel?.Writer.TryComplete(); } catch { }
        _audioChannel = null;
        var audioWriter = _audioWriterTask;
        _audioWriterTask = null;
        if (audioWriter is not null)
        {
            try { await Task.WhenAny(audioWriter, Task.Delay(800)).ConfigureAwait(false); } catch { }
        }
        var ffmpegWatchdog = _ffmpegWatchdogTask;
        _ffmpegWatchdogTask = null;
        if (ffmpegWatchdog is not null)
        {
            // The watchdog is given at most 500 ms. It was cancelled earlier, so it is expected to
            // end on its own.
            try { await Task.WhenAny(ffmpegWatchdog, Task.Delay(500)).ConfigureAwait(false); } catch { }
        }

        try
        {
            if (_wgcCapture is not null)
            {
                await _wgcCapture.DisposeAsync().ConfigureAwait(false);
                _wgcCapture = null;
            }
        }
        catch { }
        _videoPipePath = null;

        if (_ffmpeg is not null)
        {
            // Set before closing input, so code reading this flag treats the coming FFmpeg exit as
            // expected.
            Interlocked.Exchange(ref _expectingFfmpegExit, 1);
            try
            {
                // Broken pipe also aborts FFmpeg instead of leaving it blocked
                // in the rawvideo read after a user-requested shutdown.
                try { _ffmpeg.StandardInput.Close(); } catch { }
                if (!_ffmpeg.HasExited)
                {
                    // FFmpeg gets 800 ms to exit on its own after its input closes. After that,
                    // the whole process tree is killed.
                    await Task.WhenAny(_ffmpeg.WaitForExitAsync(), Task.Delay(800)).ConfigureAwait(false);
                    if (!_ffmpeg.HasExited)
                    {
                        try { _ffmpeg.Kill(entireProcessTree: true); }
                        catch { }
                    }
                }
            }
            catch { }
            finally
            {
                // Disposal and clearing happen in finally, so _ffmpeg is null after this block
                // even if waiting or killing throws.
                try { _ffmpeg.Dispose(); } catch { /* pipe/kill error already observed */ }
                _ffmpeg = null;
            }
        }
        try { _ffmpegJob?.Dispose(); } catch { }
        _ffmpegJob = null;
        // The token source is disposed only here, after the waits above. Until this point it had
        // only been cancelled.
        try { _streamCts?.Dispose(); } catch { }
        _streamCts = null;
        // If still marked as streaming, the button is reset to Idle. Otherwise the status becomes
        // "Ready" unless preserveStatus is set. Nothing is done once the window is closing.
        Dispatcher.UIThread.Post(() =>
        {
            if (UiClosing)
                return;
            if (_isStreaming)
                UpdateStreamButton(StreamState.Idle);
            else if (!preserveStatus)
                StreamStatusText.Text = "Ready";
            PrepareAudioControls(_isStreaming || _isStartingStream || _streamStartupCts is not null);
        });
    }
}
