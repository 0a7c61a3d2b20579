/*
 * Declares the window's helper data types (an encoder-probe key and result, saved UI settings,
 * theme and region choices, server reply shapes, startup exceptions) and runs its two-pass close.
 * The first close request is cancelled while timers, startup and relay work are halted, the stream
 * is stopped and settings are saved. A flag is then set and Close is called again, and the second
 * pass goes through to the base handler.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace BraroLix;

public partial class MainWindow : Window
{
    private readonly partial record struct GpuEncoderProbeKey
    {
        /// <summary>
        /// Out parameters follow field order, so a key unpacks positionally, e.g. var (path,
        /// written, length, encoder, frame, fps, bitrate) = key.
        /// </summary>
        public void Deconstruct(
            out string FfmpegPath,
            out DateTime LastWriteTimeUtc,
            out long FileLength,
            out VideoEncoder Encoder,
            out BgraFrameLayout Frame,
            out int Fps,
            out int Bitrate)
        {
            FfmpegPath = this.FfmpegPath;
            LastWriteTimeUtc = this.LastWriteTimeUtc;
            FileLength = this.FileLength;
            Encoder = this.Encoder;
            Frame = this.Frame;
            Fps = this.Fps;
            Bitrate = this.Bitrate;
        }
    }

    private sealed class GpuEncoderProbe(VideoEncoder encoder, bool supported)
    {
        public VideoEncoder Encoder { get; } = encoder;
        /// <summary>
        /// Encoder is fixed at construction, but Supported can change later; volatile makes a write
        /// from one thread visible to readers on other threads without a lock.
        /// </summary>
        public volatile bool Supported = supported;
    }

    private sealed class BelrevanUiSettings
    {
        /// <summary>
        /// A freshly constructed instance starts at 4; the nullable settings below start as null,
        /// which keeps "never chosen" apart from false or an empty choice.
        /// </summary>
        public int Version { get; set; } = 4;
        public string Region { get; set; } = "AUTO";
        public string Theme { get; set; } = "Mochi";
        public ThemeColours? CustomColours { get; set; }
        public string? Resolution { get; set; }
        public string? Fps { get; set; }
        public string? Bitrate { get; set; }
        public bool? UseNvenc { get; set; }
        public string? AudioModeName { get; set; }
        public bool? RouteAppToSecondary { get; set; }
        public string? MonitorDeviceName { get; set; }
        public string? AudioEndpointId { get; set; }
        public string? SecondaryAudioEndpointId { get; set; }
        public string? AppExecutableName { get; set; }
        public bool? VrchatControlEnabled { get; set; }
        public bool? VrchatKeyboardEnabled { get; set; }
        public bool? LegacyHelperPromptDismissed { get; set; }
    }

    private sealed class AudioPipeFormatChangedException : Exception { }
    /// <summary>
    /// Themes that omit Text and MutedText get these defaults; the two fade colours are optional
    /// and default to null.
    /// </summary>
    private sealed record ThemeChoice(string Name, string Accent, string AccentText, string AccentSoft, string AccentBorder, string AppBackground, string CardBackground, string ControlBackground, string PanelBackground, string TrackBackground, string Text = "#F7F7FB", string MutedText = "#AFA3C2", string? BackgroundFade = null, string? CardFade = null);
    private sealed record ThemeColours(string Background, string Card, string Text, string? BackgroundFade, string? CardFade)
    {
        /// <summary>
        /// Background and Card are parsed with Color.Parse and rewritten by RgbHex, so a malformed
        /// colour string throws here. Card is taken from PanelBackground, not CardBackground.
        /// </summary>
        public static ThemeColours FromTheme(ThemeChoice theme) => new(
            RgbHex(Color.Parse(theme.AppBackground)),
            RgbHex(Color.Parse(theme.PanelBackground)),
            theme.Text,
            theme.BackgroundFade,
            theme.CardFade);
    }

    private sealed record RegionChoice(string Id, string Name)
    {
        /// <summary>
        /// Anything that formats the record with ToString shows Name rather than the generated
        /// record text; Id is not shown.
        /// </summary>
        public override string ToString() => Name;
    }

    private sealed class BelrevanStreamPolicyResponse
    {
        public bool RequireAccount { get; set; }
    }

    private sealed class BelrevanPublishTokenResponse
    {
        public bool Ok { get; set; }
        public string? Token { get; set; }
        public DateTimeOffset ExpiresUtc { get; set; }
        public string? Error { get; set; }
    }

    private sealed class StreamConnectionException(string message) : Exception(message) { }

    private sealed class AppAudioStartupException(
        string message,
        bool cleanupHandled = false)
        : Exception(message)
    {
        public bool CleanupHandled { get; } = cleanupHandled;
    }

    /// <summary>
    /// The override must return void, so the shutdown awaits run after this method has already
    /// returned to its caller.
    /// </summary>
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        if (_closeCompleted)
        {
            base.OnClosing(e);
            return;
        }

        // Cancel is set before the first await, because the caller reads it as soon as the method
        // yields; set later, the window would close with the stream still running.
        e.Cancel = true;
        // Further close requests that arrive while shutdown is running are cancelled and otherwise
        // ignored.
        if (_closeInProgress) return;
        _closeInProgress = true;

        _appRefreshTimer.Stop();
        DisableAutomaticRestart();
        CancelStreamStartup();
        _relayLifetime.Cancel();
        try
        {
            await StopStreamingAsync();
            SaveUiSettings();
            // Any exception thrown by Cancel is swallowed so the remaining shutdown steps still
            // run.
            try { _serverStatsCts?.Cancel(); } catch { }
            StopVrchatControl();
        }
        finally
        {
            // The finally block runs even if stopping or saving throws. The flag is set before
            // Close, so the re-entered OnClosing takes the first branch and the window really
            // closes.
            _closeCompleted = true;
            Close();
        }
    }
}
