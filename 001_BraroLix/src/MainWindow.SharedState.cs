/*
 * Holds the window's shared static state and small view helpers: separate HTTP clients, each with
 * its own timeout, a cookie store for account requests, JSON options, and the theme palettes. Snap
 * reads the current combo box and checkbox selections into one UiSnapshot record. It falls back to
 * fixed defaults when a selection is missing or can't be parsed, and it passes the resolution
 * through the licence limit. App-loopback messages may arrive from other threads, so they are
 * posted to the UI thread before being logged.
 */
using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace BraroLix;

public partial class MainWindow : Window
{

    private static readonly TimeSpan MochiOfflineLicenceGrace = TimeSpan.FromDays(7);

    /// <summary>
    /// Static field initialisers run in text order, so this container already exists when
    /// CreateMochiAccountHttpClient runs for the field below.
    /// </summary>
    private static readonly CookieContainer MochiAccountCookies = new();

    /// <summary>
    /// The Web defaults give camelCase property names and let numbers be read from quoted strings;
    /// case-insensitive matching is also set explicitly here.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions MochiAccountJson = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
    };

    private static readonly HttpClient MochiAccountHttp = CreateMochiAccountHttpClient();
    private static readonly HttpClient ServerStatsHttp = new();

    /// <summary>
    /// The default HttpClient timeout is 100 seconds; a bug report that takes longer than 18
    /// seconds throws TaskCanceledException instead.
    /// </summary>
    private static readonly HttpClient BugReportHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(18),
    };

    /// <summary>
    /// The six-second cap keeps a slow notice fetch from holding up its caller for long.
    /// </summary>
    private static readonly HttpClient DeveloperNoticeHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(6),
    };

    /// <summary>
    /// A static lock object, so every window instance serialises diagnostics log access on the same
    /// lock.
    /// </summary>
    private static readonly object DiagnosticsLogGate = new();

    /// <summary>
    /// Each entry is a name followed by colour strings in Avalonia's hex form, either six digits or
    /// eight digits with alpha first. The last two arguments are null in every entry except Sakura.
    /// </summary>
    private static readonly ThemeChoice[] ThemeChoices =
    {
        new("Mochi", "#EC42DD", "#120C22", "#251B3D", "#5A557C", "#080A15", "#101221", "#17192A", "#0E1121", "#25243D", "#F7F7FB", "#AFA3C2", null, null),
        new("Mochi Classic", "#E186E9", "#14091C", "#2B183E", "#6C4A7A", "#0B0714", "#4D120B20", "#211230", "#170C23", "#241334", "#F7F7FB", "#AFA3C2", null, null),
        new("Graphite", "#B5C7D7", "#11171C", "#26323B", "#465663", "#0C1014", "#F0141A20", "#242D35", "#171F26", "#2F3A43", "#F7F7FB", "#AFA3C2", null, null),
        new("Onyx", "#D2CFDC", "#101015", "#27272F", "#454550", "#08090C", "#F0131419", "#202128", "#15161C", "#2A2B35", "#F7F7FB", "#AFA3C2", null, null),
        new("Obsidian", "#BD9EFF", "#140D20", "#332546", "#605178", "#090A10", "#F0151520", "#242235", "#181827", "#302B41", "#F7F7FB", "#AFA3C2", null, null),
        new("Ember", "#FFAE8E", "#20100B", "#483027", "#79554A", "#100E0F", "#F021191A", "#322323", "#231B1D", "#44302C", "#F7F7FB", "#AFA3C2", null, null),
        new("Northern", "#89E7D6", "#0B1E1C", "#1D3D3D", "#3B7773", "#081216", "#F0102429", "#19333A", "#10252B", "#22414A", "#F7F7FB", "#AFA3C2", null, null),
        new("Rosewood", "#ECA6C9", "#210E1A", "#41273A", "#784F67", "#130D16", "#F0241929", "#322235", "#211725", "#443044", "#F7F7FB", "#AFA3C2", null, null),
        new("Lavender", "#B99CFF", "#120D1C", "#2A2340", "#68598B", "#0D0917", "#4D171126", "#241936", "#191126", "#2B1D40", "#F7F7FB", "#AFA3C2", null, null),
        new("Ocean", "#75C7FF", "#07131B", "#183247", "#416D8A", "#06111A", "#4D071C2B", "#102B3D", "#0B1E2D", "#15364B", "#F7F7FB", "#AFA3C2", null, null),
        new("Mint", "#70E0B5", "#071712", "#17372E", "#3E7C68", "#06130F", "#4D081F18", "#102E24", "#0A2119", "#15392D", "#F7F7FB", "#AFA3C2", null, null),
        new("Peach", "#FF9FAE", "#1A0B0F", "#432128", "#8B4C59", "#16090D", "#4D281016", "#391820", "#281017", "#471E27", "#F7F7FB", "#AFA3C2", null, null),
        new("Blue", "#7FA8FF", "#09101E", "#1C2D55", "#4A6EB0", "#080B16", "#4D111938", "#172344", "#101934", "#1C2A4C", "#F7F7FB", "#AFA3C2", null, null),
        new("Moonberry", "#9EB7FF", "#0A1021", "#B639426F", "#C87B8ED6", "#0A0E1C", "#CC171E3A", "#C41E2550", "#B01A2145", "#AA222B56", "#F7F7FB", "#AFA3C2", null, null),
        new("Sakura", "#FF8FBD", "#210D1C", "#372139", "#63425E", "#100A1B", "#1A1024", "#2A1931", "#1A1024", "#3B2342", "#FFF2FA", "#C4AEC8", "#2D1229", "#29172E"),
        new("Neko", "#F58BC8", "#16091A", "#B6432B67", "#C77A5FA1", "#090D20", "#CC101326", "#C41A1730", "#B8181830", "#AA201B3A", "#F7F7FB", "#AFA3C2", null, null),
        new("Cyber", "#59F7E1", "#041918", "#12423D", "#3AA59B", "#051110", "#4D08201E", "#0C2F2C", "#092320", "#123733", "#F7F7FB", "#AFA3C2", null, null),
        new("Sunset", "#FFB36B", "#1B0F06", "#B84A2A13", "#C89C6135", "#140B05", "#CC2B160B", "#C43A1E10", "#A826140B", "#AA432713", "#F7F7FB", "#AFA3C2", null, null),
        new("Fuji", "#D9A4FF", "#180E24", "#B84D3568", "#C48E76BE", "#090D1C", "#CC14172D", "#C41A1E37", "#A8161830", "#AA222848", "#F7F7FB", "#AFA3C2", null, null),
    };

    /// <summary>
    /// Reuses two ThemeChoices entries by reference, which works because ThemeChoices is declared
    /// above and is initialised first. If no theme were named Sakura, First would throw
    /// InvalidOperationException and type initialisation would fail.
    /// </summary>
    private static readonly ThemeChoice[] FeaturedThemes =
    {
        ThemeChoices[0],
        new("Plum Fade", "#F555E4", "#200D21", "#351939", "#684864", "#090405", "#240428", "#341A3A", "#240428", "#3E2144", "#F7F7FB", "#C3AEC9", "#11003E", "#130413"),
        ThemeChoices.First(theme => theme.Name == "Sakura"),
        new("Midnight", "#92BFFF", "#0B1525", "#202D48", "#526783", "#0A101E", "#151F33", "#202C44", "#151F33", "#2A3650", "#EFF5FF", "#ABBCD8", "#171329", "#212942"),
        new("Matcha", "#B8E4A4", "#122016", "#263D30", "#557462", "#0E1813", "#1B2A21", "#263B2E", "#1B2A21", "#304839", "#EEF7EA", "#B6CBB9", "#151D19", "#24382A"),
        new("Peach Glow", "#FFB09E", "#2A151B", "#422932", "#865761", "#1B111B", "#301D28", "#422A35", "#301D28", "#49313E", "#FFF0EB", "#D6B4BF", "#231419", "#3B273A"),
    };

    private static readonly TimeSpan StreamAccessTimeout = TimeSpan.FromSeconds(5);

    private static readonly HttpClient RelayHttp = CreateRelayHttpClient();


    /// <summary>
    /// Reads control properties, so it must run on the UI thread. The resolution label falls back
    /// to "1280:720" and then goes through EnforceLicensedResolution. An fps label that doesn't
    /// parse gives 30. The bitrate label maps by exact text, for example "3 Mbps" gives 3000, and
    /// any other text gives 2000. An audio mode index of -1 (no selection) is clamped to 0. The
    /// device indices are passed on as they are, so -1 can reach the snapshot. SelectedApp is null
    /// unless the selected item is an AppItem.
    /// </summary>
    private UiSnapshot Snap() => new(
        MonitorIndex: MonitorCombo.SelectedIndex,
        Key: _streamKey,
        Relay: _activeRelay,
        ResItem: EnforceLicensedResolution((ResCombo.SelectedItem as ComboBoxItem)?.Content?.ToString()?.Trim() ?? "1280:720"),
        Fps: int.TryParse((FpsCombo.SelectedItem as ComboBoxItem)?.Content?.ToString(), out var fps) ? fps : 30,
        BitrateK: (BitrateCombo.SelectedItem as ComboBoxItem)?.Content?.ToString()?.Trim() switch
        {
            "1 Mbps" => 1000,
            "1.5 Mbps" => 1500,
            "2 Mbps" => 2000,
            "2.5 Mbps" => 2500,
            "3 Mbps" => 3000,
            "4 Mbps" => 4000,
            "5 Mbps" => 5000,
            _ => 2000
        },
        Mode: (AudioMode)Math.Max(0, AudioModeCombo.SelectedIndex),
        AudioDeviceIndex: AudioDeviceCombo.SelectedIndex,
        SecondaryAudioDeviceIndex: SecondaryAudioDeviceCombo.SelectedIndex,
        RouteAppToSecondary: RouteSecondaryCheck.IsChecked == true,
        App: AppCombo.SelectedItem as AppItem,
        UseGpuEncoding: GpuEncodingCheck.IsChecked == true);

    /// <summary>
    /// Both texts start as the idle placeholders "--" and "Waiting" in the idle colour until a
    /// reading replaces them.
    /// </summary>
    private static MetricView CreateMetric()
        => new()
        {
            Value = new TextBlock
            {
                Text = "--",
                Foreground = Brush(DiagIdle),
                FontSize = 24,
                FontWeight = FontWeight.SemiBold,
            },
            Detail = new TextBlock
            {
                Text = "Waiting",
                Foreground = Brush(DiagIdle),
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
            },
        };

    /// <summary>
    /// Uses a fixed colour rather than the active theme, and long text is cut with an ellipsis
    /// instead of wrapping.
    /// </summary>
    internal static TextBlock SmallLabel(string initialText)
        => new()
        {
            Text = initialText,
            Foreground = Brush("#CEC4E0"),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

    /// <summary>
    /// The theme brushes are read from _activeTheme once, when the button is built.
    /// </summary>
    private Button SecondaryButton(string label)
        => new()
        {
            Content = label,
            Background = Brush(_activeTheme.AccentSoft),
            Foreground = Brush(DiagText),
            BorderBrush = Brush(_activeTheme.AccentBorder),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 8),
        };

    /// <summary>
    /// The match ignores case, so a stored setting "mochi" selects the theme named "Mochi".
    /// </summary>
    private bool IsThemeActive(ThemeChoice theme)
        => string.Equals(theme.Name, _uiSettings.Theme, StringComparison.OrdinalIgnoreCase);

    private void SetReady()
    {
        SetReadyState(streaming: false);
    }

    /// <summary>
    /// Post queues the log call and returns without waiting, so a background thread can report
    /// without touching UI controls directly.
    /// </summary>
    private void QueueAppLoopbackLog(string msg) =>
        Dispatcher.UIThread.Post(() => Log($"[AppLoopback] {msg}"));

    private void OnAppLoopbackLog(string msg) => QueueAppLoopbackLog(msg);

    private (string AccountId, string Tier) GetAccountIdentity() => GetTelemetryAccountIdentity();
}
