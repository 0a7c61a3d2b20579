/*
 * Declares the nested data shapes MainWindow shares: account profile, cookie and session records,
 * small reply objects with nullable or defaulted fields, holders for groups of controls, and value
 * records for a chosen application, a snapshot of form settings and a socket state. Apart from
 * property defaults, these types carry only a ToString override and one static factory.
 */
using Avalonia.Controls;

namespace BraroLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// The two account id strings are separate fields, both empty by default, while DisplayName and
    /// Tier default to "Mochi" and "Lite", so a freshly created profile shows those values rather
    /// than blanks.
    /// </summary>
    private sealed class MochiAccountProfile
    {
        public string LinkedAccountId { get; set; } = string.Empty;
        public string ServerAccountId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = "Mochi";
        public string Email { get; set; } = string.Empty;
        public string Tier { get; set; } = "Lite";
        public bool Verified { get; set; }
        public bool IsAdmin { get; set; }
        public bool Suspended { get; set; }
    }

    /// <summary>
    /// Path defaults to "/", and an ExpiresUtc never assigned stays DateTime.MinValue, the default
    /// for a DateTime.
    /// </summary>
    private sealed class MochiSavedCookie
    {
        public string Name { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string Path { get; set; } = "/";
        public DateTime ExpiresUtc { get; set; }
    }

    /// <summary>
    /// Cookies and Profile start as new instances, so a newly created session has a non-null list
    /// and profile until something assigns null to them.
    /// </summary>
    private sealed class MochiAccountSession
    {
        public string Token { get; set; } = string.Empty;
        public List<MochiSavedCookie> Cookies { get; set; } = new();
        public DateTime ExpiresUtc { get; set; }
        public DateTime LastValidatedUtc { get; set; }
        public DateTime LastLinkedUtc { get; set; }
        public MochiAccountProfile Profile { get; set; } = new();
    }

    private sealed class MochiCsrfResponse
    {
        public string Token { get; set; } = string.Empty;
    }

    private sealed class MochiWebLoginResponse
    {
        public bool Ok { get; set; }
        public bool RequiresTwoFactor { get; set; }
        public string? Error { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// Id, UserId and AccountId are all nullable and independent, so any mix of them may be
    /// present. DisplayName and Tier use the same defaults as the profile type.
    /// </summary>
    private sealed class MochiWebMeResponse
    {
        public bool Authenticated { get; set; }
        public string? Id { get; set; }
        public string? UserId { get; set; }
        public string? AccountId { get; set; }
        public string DisplayName { get; set; } = "Mochi";
        public string Email { get; set; } = string.Empty;
        public string Tier { get; set; } = "Lite";
        public bool Verified { get; set; }
        public bool IsAdmin { get; set; }
        public bool Suspended { get; set; }
    }

    /// <summary>
    /// Error is nullable, so a reply without that field leaves it null.
    /// </summary>
    private sealed class ApiErrorResponse
    {
        public string? Error { get; set; }
    }

    private sealed class BelrevanInstallLinkResponse
    {
        public bool Ok { get; set; }
        public string? InstallId { get; set; }
        public string? AccountId { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Every member is required and init-only, so the compiler rejects creating this holder unless
    /// all nine controls are supplied, and none can be swapped afterwards.
    /// </summary>
    private sealed class AccountSettingsUi
    {
        public required TextBlock Heading { get; init; }
        public required TextBlock NameText { get; init; }
        public required TextBlock EmailText { get; init; }
        public required TextBlock StatusText { get; init; }
        public required Border TierBadge { get; init; }
        public required TextBlock TierText { get; init; }
        public required Button PrimaryButton { get; init; }
        public required Button SecondaryButton { get; init; }
        public required Button TertiaryButton { get; init; }
    }

    /// <summary>
    /// Record equality compares all four fields, so two items with the same Pid but different
    /// StartUtcTicks are unequal. ToString returns only Display, so a control that shows items by
    /// their string form lists just that text.
    /// </summary>
    private sealed record AppItem(int Pid, string Display, string? ExecutableName = null, long StartUtcTicks = 0)
    {
        public override string ToString() => Display;
    }

    /// <summary>
    /// A positional record whose values cannot be reassigned after creation, so a captured set of
    /// settings stays fixed even if the form changes later.
    /// </summary>
    private sealed record UiSnapshot(int MonitorIndex, string Key, RelayRegion Relay, string ResItem, int Fps, int BitrateK, AudioMode Mode, int AudioDeviceIndex, int SecondaryAudioDeviceIndex, bool RouteAppToSecondary, AppItem App, bool UseGpuEncoding);

    private sealed class MetricView
    {
        public required TextBlock Value { get; init; }
        public required TextBlock Detail { get; init; }
    }

    /// <summary>
    /// As with the account holder, every control here is required at construction.
    /// </summary>
    private sealed class DiagnosticsView
    {
        public required MetricView Pipe { get; init; }
        public required MetricView Encoder { get; init; }
        public required TextBlock EncoderSpeedReadout { get; init; }
        public required MetricView Rtmps { get; init; }
        public required MetricView Retrans { get; init; }
        public required MetricView ServerIngest { get; init; }
        public required TextBlock HlsReadout { get; init; }
        public required TextBlock LiveStreamsReadout { get; init; }
        public required MetricView RtspOutput { get; init; }
        public required TextBlock Summary { get; init; }
        public required TextBox Path { get; init; }
        public required Button TraceButton { get; init; }
        public required Button OpenLogButton { get; init; }
    }

    private readonly record struct RtmpsSocketSnapshot(bool Found, System.Net.NetworkInformation.TcpState State, int LocalPort, string RemoteAddress)
    {
        /// <summary>
        /// Found is false, State is Unknown, the port is 0 and the address is empty. Because the
        /// property is expression-bodied, each read builds a new value.
        /// </summary>
        public static RtmpsSocketSnapshot Missing => new(false, System.Net.NetworkInformation.TcpState.Unknown, 0, string.Empty);
    }

    private readonly partial record struct GpuEncoderProbeKey(string FfmpegPath, DateTime LastWriteTimeUtc, long FileLength, VideoEncoder Encoder, BgraFrameLayout Frame, int Fps, int Bitrate);
}
