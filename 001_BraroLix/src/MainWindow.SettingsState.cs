/*
 * Declares the saved UI settings, the relay and theme defaults, the publish-token cache and the
 * audio routing handle.
 */

namespace BraroLix;

public partial class MainWindow
{
    private BelrevanUiSettings _uiSettings = LoadUiSettings();
    /// <summary>
    /// Readonly and created together with the window.
    /// </summary>
    private readonly CancellationTokenSource _relayLifetime = new();
    /// <summary>
    /// Starts from the built-in regions and uses relay-catalog.json in the UI settings directory as
    /// its file.
    /// </summary>
    private readonly RelayDirectory _relayDirectory = new(
        BelrevanRegions.BuiltIn,
        Path.Combine(UiSettingsDirectory, "relay-catalog.json"),
        DefaultRtmpsPort);
    /// <summary>
    /// Defaults to the first built-in region, and the next field to the first theme, so both lists
    /// need at least one entry or construction throws.
    /// </summary>
    private RelayRegion _activeRelay = BelrevanRegions.BuiltIn[0];
    private ThemeChoice _activeTheme = ThemeChoices[0];
    private readonly PublishTokenCache _publishTokens = new();
    /// <summary>
    /// The shared singleton rather than a per-window instance.
    /// </summary>
    private readonly AudioRoutingManager _audioRoutes = AudioRoutingManager.Instance;
}
