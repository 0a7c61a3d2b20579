/*
 * Nested helper classes hold the state that event callbacks need during a publish session, a
 * loopback capture, stop visuals, HLS telemetry and the sign-in and register dialogs, and each
 * reaches back into the window through its owner field. Audio callbacks push captured bytes into
 * the window's audio channel, and RunAudioWriter drains that channel into the FFmpeg process.
 * FFmpeg stderr lines feed progress tracking and logging, and an encoder exit triggers an
 * automatic restart unless a stop or restart expected it. StartStreamingAsync serializes starts
 * through a gate, drops a start that a stop has overtaken, and will not launch a second encoder
 * while one still runs. Work that touches controls from background threads is posted to
 * Dispatcher.UIThread.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using NAudio.Wave;

namespace BraroLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Per-session bundle that the audio and FFmpeg handlers close over; comparing its
    /// ffmpeg with the window's current process lets late callbacks from a replaced session
    /// recognise themselves and do nothing.
    /// </summary>
    sealed class PublishScope
    {
        /// <summary>
        /// An int rather than a bool so it can be set with Interlocked; it becomes 1 when
        /// app-only capture stops unexpectedly.
        /// </summary>
        public int captureFailed;
        /// <summary>
        /// Passed to NoteAudioLevel so the raw sample bytes can be read in the right sample
        /// format.
        /// </summary>
        public string audioFmt = string.Empty;
        public CancellationToken ct;
        public AudioMode mode;
        public Process ffmpeg = null!; public GpuEncoderProbe gpuProbe = null!;
        public StreamPublishProgress publishProgress = null!;
        public string? publishFailure; public MainWindow owner = null!;

        /// <summary>
        /// The bytes are copied because the array sits in the channel until the writer loop
        /// reaches it, while the capture may reuse e.Buffer; only BytesRecorded bytes are
        /// taken, so a 3528-byte callback yields a 3528-byte array.
        /// </summary>
        internal void OnAudioData(object? sender, WaveInEventArgs e)
        {
            // Reading the channel into a local keeps the null check and the write on one
            // instance even if the field is cleared concurrently; empty callbacks return
            // before _lastAudioMs is refreshed.
            var ch = owner._audioChannel; if (ch is null) return; if (e.BytesRecorded <= 0) return;
            owner._lastAudioMs = Environment.TickCount64;
            var buf = new byte[e.BytesRecorded];
            Buffer.BlockCopy(e.Buffer, 0, buf, 0, e.BytesRecorded);
            ch.Writer.TryWrite(buf);
            owner.NoteAudioLevel(buf, audioFmt);
        }

        /// <summary>
        /// Takes ownership of the caller's array without copying it, so the caller must not
        /// reuse the array after handing it over.
        /// </summary>
        internal void OnAudioBytes(byte[]? bytes)
        {
            var ch = owner._audioChannel; if (ch is null) return; if (bytes is null || bytes.Length == 0) return;
            owner._lastAudioMs = Environment.TickCount64;
            ch.Writer.TryWrite(bytes);
            owner.NoteAudioLevel(bytes, audioFmt);
        }

        internal void OnFfmpegError(object? sender, DataReceivedEventArgs e)
        {
            // Lines from a process that is no longer the window's current encoder, or that
            // arrive after cancellation, are dropped so they reach neither the log nor
            // progress tracking.
            if (!ReferenceEquals(owner._ffmpeg, ffmpeg) || ct.IsCancellationRequested || String.IsNullOrWhiteSpace(e.Data)) return;
            // Lines that NoteFfmpegProgressLine does not take as progress are logged, and
            // a video encoder open failure marks the GPU probe unsupported.
            if (!owner.NoteFfmpegProgressLine(e.Data))
            {
                if (gpuProbe is not null && FfmpegCommand.IsVideoEncoderOpenFailure(e.Data)) gpuProbe.Supported = false;
                Dispatcher.UIThread.Post(() => owner.Log($"[ffmpeg] {e.Data}"));
            }
            else if (string.Equals(e.Data, "progress=continue", StringComparison.Ordinal)
                && publishProgress.Report(owner._lastFfmpegFrame, Interlocked.Read(ref owner._lastEncodedMediaMs), Environment.TickCount64))
                Interlocked.Exchange(ref owner._automaticRestartAttempt, 0);
        }

        internal void OnFfmpegExited(object? sender, EventArgs e)
        {
            publishProgress.EncoderExited();
            // CompareExchange with 0 and 0 is an atomic read; both flags are read on the
            // exiting thread before posting, so the decision reflects state at the moment
            // of exit.
            bool expected = Interlocked.CompareExchange(ref owner._expectingFfmpegExit, 0, 0)==1;
            bool restarting = Interlocked.CompareExchange(ref owner._ffmpegRestartRequested, 0, 0)==1;
            Dispatcher.UIThread.Post(() =>
            {
                owner.Log("FFmpeg exited.");
                // The exiting process is passed along so ScheduleAutomaticRestart knows
                // which encoder failed.
                if (!expected && !restarting) owner.ScheduleAutomaticRestart(ffmpeg, "FFmpeg exited unexpectedly");
            });
        }

        /// <summary>
        /// The null-forgiving _audioChannel means this may only run while the channel
        /// exists.
        /// </summary>
        internal Task RunAudioWriter() => owner.AudioWriterLoop(ffmpeg, owner._audioChannel!, ct);

        /// <summary>
        /// Cancellation is checked first, then whether the encoder died during startup;
        /// only after both pass is the process published and the watchdog started, so
        /// neither the ready state nor the watchdog is set up for a dead or cancelled
        /// encoder.
        /// </summary>
        internal void ConfirmPublishing()
        {
            ct.ThrowIfCancellationRequested();
            if (ffmpeg.HasExited) throw new StreamConnectionException(publishFailure!);
            Volatile.Write(ref owner._publishingFfmpeg, ffmpeg);
            owner.SetReadyState(true);
            owner.StartFfmpegWatchdog(ffmpeg);
        }
    }

    /// <summary>
    /// Ties one WASAPI loopback capture to its session so the stop handler can check
    /// whether that capture is still the active one.
    /// </summary>
    sealed class LoopbackScope
    {
        public WasapiLoopbackCapture capture = null!;
        public PublishScope session = null!;

        internal void OnRecordingStopped(object? sender, StoppedEventArgs e)
        {
            // Stops caused by cancellation or by an audio reconfiguration in progress are
            // expected and ignored.
            if (session.ct.IsCancellationRequested
                || Volatile.Read(ref session.owner._audioReconfigurationActive) != 0) return;
            session.owner.Log(e.Exception is null
                ? "[Audio] Capture stopped unexpectedly."
                : $"[Audio] Capture stopped with error: {e.Exception.Message}");
            // Only app-only mode treats a stopped capture as fatal; in other modes the
            // event is only logged.
            if (session.mode == AudioMode.AppOnly)
            {
                Interlocked.Exchange(ref session.captureFailed, 1);
                // The token source may already be disposed by a concurrent stop, hence the
                // catch.
                try { session.owner._streamCts?.Cancel(); } catch (ObjectDisposedException) { }
                Dispatcher.UIThread.Post(async () =>
                {
                    // When a newer capture has replaced this one by the time the post
                    // runs, the newer session is left running.
                    if (!ReferenceEquals(session.owner._desktopAudio, capture)) return;
                    await session.owner.StopStreamingAsync();
                    session.owner.ShowStatusNotice("App audio stopped", "#E9A94D", "App audio capture stopped. Press Start to try again, or use Desktop Mix.");
                });
            }
        }
    }

    sealed class StopVisualScope
    {
        public MainWindow owner = null!;
        /// <summary>
        /// When true, the ready or status display is left as it is, so a failure message
        /// stays visible while the meter still drops to zero.
        /// </summary>
        public bool preserveStatus;

        internal void HideEncoderNotice() => owner.EncoderNotice.IsVisible = false;

        internal void ResetReadyVisual()
        {
            if (!preserveStatus) owner.SetReadyState(false);
            owner.SetAudioMeterVisual(0d);
        }

        internal void ResetReadyVisualAfterStop()
        {
            if (!preserveStatus) owner.SetReadyState(false);
            owner.SetAudioMeterVisual(0d);
        }
    }

    sealed class HlsTelemetryScope
    {
        public MainWindow owner = null!;
        public StreamTelemetryInfo clientInfo = default!;

        internal void OnHlsMessage(object? sender, string msg)
        {
            Dispatcher.UIThread.Post(() => owner.SetHlsTelemetryVisual("HLS: " + msg, "#9FB3FF"));
        }

        internal void OnChunkReady(object? sender, HlsChunkReadyEventArgs info)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // A negative delay means no measurement and shows "live"; otherwise 1.2 s
                // keeps the default colour, 2.4 s gives DiagWarn and 3.5 s gives DiagBad.
                double delay = info.HlsReadyDelaySeconds;
                if (delay < 0d)
                {
                    owner.SetHlsTelemetryVisual("HLS: live", "#9FB3FF");
                    return;
                }
                string color = delay <= 1.5 ? "#9FB3FF" : delay <= 3d ? DiagWarn : DiagBad;
                owner.SetHlsTelemetryVisual($"HLS: {delay:0.0}s ready", color);
            });
        }

        internal StreamTelemetryInfo CurrentTelemetryInfo() => owner.WithCurrentTelemetryIdentity(clientInfo);

        internal long LastEncodedMediaMs() => Interlocked.Read(ref owner._lastEncodedMediaMs);

        internal void OnReconnecting() => owner.SetHlsTelemetryVisual("HLS: reconnecting", DiagIdle);
    }

    /// <summary>
    /// Drives a two-step dialog: email and password first, then, if the account asks for
    /// it, an authenticator or recovery code; awaitingMfa picks which fields are shown.
    /// </summary>
    sealed class SignInDialogState
    {
        public TextBlock emailLabel = null!;
        public TextBlock passwordLabel = null!;
        public bool awaitingMfa;
        public TextBox emailBox = null!;
        public TextBox passwordBox = null!;
        public TextBlock codeLabel = null!;
        public TextBox codeBox = null!;
        public CheckBox trustDevice = null!;
        public Button recoveryButton = null!;
        public bool recoveryMode;
        public TextBlock infoLabel = null!;
        public Button signInButton = null!;
        public TextBlock errorText = null!;
        public Button cancelButton = null!;
        public MainWindow owner = null!;
        public Window dialog = null!;

        internal void UpdateMode()
        {
            emailLabel.IsVisible = passwordLabel.IsVisible = !awaitingMfa;
            emailBox.IsVisible = passwordBox.IsVisible = !awaitingMfa;
            codeLabel.IsVisible = codeBox.IsVisible = awaitingMfa;
            trustDevice.IsVisible = recoveryButton.IsVisible = awaitingMfa;
            codeLabel.Text = recoveryMode ? "Recovery code" : "Authenticator code";
            codeBox.Watermark = recoveryMode ? "Enter a recovery code" : "6-digit authenticator code";
            recoveryButton.Content = recoveryMode ? "Use authenticator" : "Use recovery code";
            infoLabel.Text = awaitingMfa ? "Enter the code for your Mochi Account." : "Sign in once, then Belrevan will refresh your licence automatically.";
            signInButton.Content = awaitingMfa ? "Verify and sign in" : "Sign in";
        }

        internal void ToggleRecovery(object? sender, RoutedEventArgs e)
        {
            recoveryMode = !recoveryMode;
            // The code box is cleared because authenticator and recovery codes differ in
            // form.
            codeBox.Text = string.Empty;
            UpdateMode();
        }

        /// <summary>
        /// Any exception is shown in errorText instead of escaping the async void handler,
        /// and both buttons stay disabled for the whole request so it can be neither
        /// resubmitted nor cancelled midway.
        /// </summary>
        internal async void SignIn(object? sender, RoutedEventArgs e)
        {
            errorText.Text = string.Empty;
            signInButton.IsEnabled = cancelButton.IsEnabled = false;
            signInButton.Content = awaitingMfa ? "Verifying…" : "Signing in…";
            try
            {
                if (!awaitingMfa)
                {
                    // A true result means a second factor is required; false means sign-in
                    // is already complete.
                    awaitingMfa = await owner.LoginMochiPasswordAsync(emailBox.Text ?? string.Empty, passwordBox.Text ?? string.Empty);
                    if (!awaitingMfa)
                    {
                        dialog.Close();
                        owner.RefreshAccountSettingsUi();
                        return;
                    }
                    passwordBox.Text = string.Empty;
                    UpdateMode();
                    codeBox.Focus();
                }
                else
                {
                    await owner.CompleteMochiTwoFactorAsync(codeBox.Text ?? string.Empty, trustDevice.IsChecked.GetValueOrDefault());
                    codeBox.Text = string.Empty;
                    dialog.Close();
                    owner.RefreshAccountSettingsUi();
                }
            }
            catch (Exception ex)
            {
                errorText.Text = ex.Message;
            }
            finally
            {
                signInButton.IsEnabled = cancelButton.IsEnabled = true;
                // After Close the dialog is hidden, so UpdateMode runs only when it stayed
                // open, for example after an error, restoring the button text that read
                // "Signing in…".
                if (dialog.IsVisible) UpdateMode();
            }
        }

        internal void Cancel(object? sender, RoutedEventArgs e) => dialog.Close();
    }

    sealed class RegisterDialogState
    {
        public Window dialog = null!;
        public bool submitting;
        public TextBox email = null!;
        public TextBox password = null!;
        public TextBox confirmation = null!;
        public TextBlock message = null!;
        public StackPanel fields = null!;
        public Button submit = null!;
        public Button close = null!;
        public TextBox displayName = null!;
        public MainWindow owner = null!;
        public StackPanel actions = null!;

        internal void CloseCancelled(object? sender, RoutedEventArgs e) => dialog.Close(false);

        /// <summary>
        /// Closing is refused while a submission is in flight.
        /// </summary>
        internal void OnClosing(object? sender, WindowClosingEventArgs args) => args.Cancel = submitting;

        internal void OnOpened(object? sender, EventArgs e) => email.Focus();

        internal void CloseConfirmed(object? sender, RoutedEventArgs e) => dialog.Close(true);
    }

    async Task StartStreamingAsync(bool restarting)
    {
        // The stop generation is captured before waiting on the gate; a stop that happens
        // during the wait changes it, and the start is abandoned once the gate is held.
        long stopGeneration = Interlocked.Read(ref _stopGeneration);
        // Only a manual start clears the manual-stop flag and, below, resets the restart
        // counter and cancels a pending automatic restart; a restart keeps them.
        if (!restarting) Interlocked.Exchange(ref _manualStopRequested, 0);
        if (!restarting)
        {
            await Dispatcher.UIThread.InvokeAsync(SetStartingState);
            Interlocked.Exchange(ref _automaticRestartAttempt, 0);
            try { _automaticRestartCts?.Cancel(); } catch { }
            _automaticRestartCts = null;
        }
        // After ConfigureAwait(false) the rest can run off the UI thread, which is why UI
        // changes below are posted to the dispatcher.
        await _streamGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (stopGeneration != Interlocked.Read(ref _stopGeneration)) return;
            _startRequestCts = new CancellationTokenSource();
            if (_ffmpeg != null)
            {
                bool exited;
                // HasExited throws for a process that was never started or has been disposed;
                // that case is treated as exited so a new start can go ahead.
                try { exited = _ffmpeg.HasExited; } catch { exited = true; }
                if (!exited)
                {
                    Log("Already streaming.");
                    Dispatcher.UIThread.Post(() => SetReadyState(true));
                    return;
                }
            }
            await StartStreamingCoreAsync(restarting).ConfigureAwait(false);
            ShowStartupResult();
        }
        finally
        {
            // Runs on every path, including the early returns, so the start token source is
            // disposed and the gate is always released for the next start or stop.
            _startRequestCts?.Dispose();
            _startRequestCts = null;
            _streamGate.Release();
        }
    }
}
