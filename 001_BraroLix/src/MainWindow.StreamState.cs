/*
 * Small pieces the stream start, stop and audio hot swap lean on: reading FFmpeg's stats lines,
 * the stream button states, and attaching or dropping the live audio capture while FFmpeg keeps
 * running.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using NAudio.CoreAudioApi;

namespace BraroLix;

public partial class MainWindow
{
    private enum StreamState { Idle, Starting, Live }

    /// <summary>0 logs only FFmpeg's diagnostics; 1 and above also logs its progress lines.</summary>
    private int _ffmpegLogLevel;

    private bool UiClosing => _closeInProgress || _closeCompleted;

    private void UpdateStreamButton(StreamState state)
    {
        if (state == StreamState.Starting) SetStartingState();
        else SetReadyState(state == StreamState.Live);
    }

    /// <summary>The audio controls follow the chosen mode; they stay usable while live, where a change is hot-swapped.</summary>
    private void PrepareAudioControls(bool streaming) => UpdateAudioUi();

    /// <summary>Hides the "no audio" reading once nothing is streaming.</summary>
    private void RestoreSilenceOnlyWarning(bool visible)
    {
        if (!visible) SetAudioMeterVisual(0);
    }

    /// <summary>"speed=1.02x" gives 1.02; a line without a speed gives NaN.</summary>
    private static double ParseFfmpegRealtimeSpeed(string line) => ParseStat(line, @"speed=\s*([\d.]+)x");

    /// <summary>"fps= 29" gives 29; a line without an fps gives NaN.</summary>
    private static double ParseFfmpegCaptureFps(string line) => ParseStat(line, @"\bfps=\s*([\d.]+)");

    private static double ParseStat(string line, string pattern)
    {
        var match = Regex.Match(line, pattern);
        return match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : double.NaN;
    }

    /// <summary>Errors, warnings and failures, as opposed to FFmpeg's routine progress lines.</summary>
    private static bool IsDiagnostic(string line) =>
        Regex.IsMatch(line, @"error|warn|fail|invalid|refused|denied|unable|could not|not found|broken pipe|timed? ?out", RegexOptions.IgnoreCase);

    /// <summary>Hooks the newly opened desktop capture to the running stream's audio channel and starts it.</summary>
    private async Task AttachChangedWasapiCaptureAsync(CancellationToken stop)
    {
        var capture = _desktopAudio ?? throw new InvalidOperationException("Desktop audio endpoint could not be opened.");
        _desktopDataHandler = (_, e) =>
        {
            if (stop.IsCancellationRequested || e.BytesRecorded <= 0) return;
            _lastAudioMs = Environment.TickCount64;
            var chunk = e.Buffer[..e.BytesRecorded];
            _audioChannel?.Writer.TryWrite(chunk);
            NoteAudioLevel(chunk, _activeAudioFormat);
        };
        _desktopStoppedHandler = (_, e) =>
        {
            if (ReferenceEquals(_desktopAudio, capture) && e.Exception != null) Log("[Audio] Capture stopped: " + e.Exception.Message);
        };
        capture.DataAvailable += _desktopDataHandler;
        capture.RecordingStopped += _desktopStoppedHandler;
        capture.StartRecording();
        var wait = Stopwatch.StartNew();
        while (capture.CaptureState == CaptureState.Starting && wait.ElapsedMilliseconds < 2000)
            await Task.Delay(10, stop).ConfigureAwait(false);
        if (capture.CaptureState != CaptureState.Capturing)
            throw new InvalidOperationException("WASAPI did not enter the capturing state.");
    }

    private void AttachChangedProcessCapture(ProcessLoopbackCapture capture)
    {
        _procErrorHandler = message => Dispatcher.UIThread.Post(() => Log("[AppLoopback] " + message));
        _procDataHandler = data =>
        {
            _lastAudioMs = Environment.TickCount64;
            _audioChannel?.Writer.TryWrite(data);
            NoteAudioLevel(data, _activeAudioFormat);
        };
        capture.Error += _procErrorHandler;
        capture.DataAvailable += _procDataHandler;
    }

    /// <summary>Unhooks, stops and drops whichever capture feeds the stream; FFmpeg is left alone.</summary>
    private void DisposeActiveAudioCapture()
    {
        if (_desktopAudio is { } desktop)
        {
            if (_desktopDataHandler != null) desktop.DataAvailable -= _desktopDataHandler;
            if (_desktopStoppedHandler != null) desktop.RecordingStopped -= _desktopStoppedHandler;
            try { desktop.StopRecording(); } catch { }
            try { desktop.Dispose(); } catch { }
        }
        try { _desktopAudioDevice?.Dispose(); } catch { }
        if (_procAudio is { } process)
        {
            if (_procDataHandler != null) process.DataAvailable -= _procDataHandler;
            if (_procErrorHandler != null) process.Error -= _procErrorHandler;
            try { process.Dispose(); } catch { }
        }
        (_desktopAudio, _desktopAudioDevice, _procAudio) = (null, null, null);
        (_desktopDataHandler, _desktopStoppedHandler, _procDataHandler, _procErrorHandler) = (null, null, null, null);
    }
}
