/*
 * Builds the main window and holds the account helpers. The constructor installs crash logging,
 * loads the XAML, runs the Initialize* setup calls, syncs the install record on a worker thread,
 * and wires the buttons and selectors to their handlers. It then fills the monitor, audio device
 * and app lists and starts the app-refresh timer. Most selection changes funnel into
 * RequestSoftRestart. The static helpers turn an account profile into status text, read API error
 * bodies, and keep the account session as a DPAPI-encrypted JSON file scoped to the current user.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;


namespace BraroLix;

public partial class MainWindow : Window
{
    private string _mochiAccountStatus = "Lite mode • no account required";
    private string _belrevanPairingWarning = "install pairing pending";

    public MainWindow()
    {
        // Installed before InitializeComponent so that a failure while loading the XAML can be
        // written by WriteCrashLog. The rethrow keeps the constructor failing instead of carrying
        // on with missing controls.
        InstallCrashLogging();
        try
        {
            InitializeComponent();
        }
        catch (Exception ex)
        {
            WriteCrashLog("InitializeComponent failed", ex);
            throw;
        }
        CacheOptionalControls();
        InitializeSettingsMenu();
        InitializeDeveloperNotice();
        InitializeDiagnostics();
        InitializeUpdater();
        // Runs off the UI thread. Both outcomes are posted back through Dispatcher.UIThread.Post
        // so that Log runs on the UI thread, and only the exception type name is logged.
        Task.Run(() =>
        {
            try
            {
                if (InstallRecordSync.Sync(AppContext.BaseDirectory))
                    Dispatcher.UIThread.Post(() => Log("[Install] Updated the install record after an update."));
            }
            catch (Exception ex)
            {
                Dispatcher.UIThread.Post(() => Log("[Install] Could not update the install record: " + ex.GetType().Name));
            }
        });
        GenKeyBtn.Click += (_, _) =>
        {
            // Does nothing until a link is shown and changes are allowed. A new key only refreshes
            // the link UI here and does not restart anything.
            if (!_streamLinkPresented || !CanChangeStreamLink) return;
            _streamKey = StreamLinks.NewKey();
            UpdateStreamLinkUi();
        };
        StartBtn.Click += async (_, _) => await StartStreamingAsync(false);
        StopBtn.Click += async (_, _) => await StopStreamingAsync();
        CopyWatchBtn.Click += async (_, _) => await CopyToClipboardAsync(BuildWatchUrl(_streamKey));
        CopyRtspBtn.Click += async (_, _) => await CopyToClipboardAsync(StreamLinks.RtspUrl(ActiveWatchHost, _streamKey));
        RefreshAppsBtn.Click += (_, _) => RefreshApps(true);
        AppCombo.DropDownOpened += (_, _) => RefreshApps(true);
        _appRefreshTimer.Tick += (_, _) => CheckAndRefreshAppAudio();
        AudioModeCombo.SelectionChanged += (_, _) =>
        {
            UpdateAudioUi();
            RequestSoftRestart("Changing audio mode…");
        };
        ResCombo.SelectionChanged += (_, _) => RequestSoftRestart("Changing scale…");
        FpsCombo.SelectionChanged += (_, _) => RequestSoftRestart("Changing FPS…");
        BitrateCombo.SelectionChanged += (_, _) => RequestSoftRestart("Changing bitrate…");
        AudioDeviceCombo.SelectionChanged += (_, _) => RequestSoftRestart("Changing audio output…");
        SecondaryAudioDeviceCombo.SelectionChanged += (_, _) => RequestSoftRestart("Changing secondary output…");
        // CheckAndRefreshAppAudio sets _refreshingAppList while it changes the selection in code,
        // so that swap does not trigger a second restart here.
        AppCombo.SelectionChanged += (_, _) =>
        {
            if (!_refreshingAppList) RequestSoftRestart("Changing app…");
        };
        RouteSecondaryCheck.IsCheckedChanged += (_, _) =>
        {
            UpdateAudioUi();
            RequestSoftRestart("Changing secondary routing…");
        };
        GpuEncodingCheck.IsCheckedChanged += (_, _) => RequestSoftRestart("GPU encoding changed…");
        MonitorCombo.SelectionChanged += (_, _) =>
        {
            _ = RefreshMonitorPreviewAsync();
            RequestSoftRestart("Changing monitor…");
        };
        RefreshMonitors();
        RefreshAudioDevices();
        RefreshApps(true);
        Opened += async (_, _) => await RefreshMonitorPreviewAsync();
        UpdateAudioUi();
        SetAudioMeterVisual(0);
        StartServerStatsPolling();
        // This is a second Opened handler, and both run when the window opens: the earlier one
        // loads the monitor preview and this one polls the relays without awaiting.
        Opened += (_, _) =>
        {
            PollRelaysAsync();
        };
        InitializeVrchatControl();
        InitializeMochiAccount();
        InitializeStreamPreferences();
        _appRefreshTimer.Start();
        // _audioRoutes is the shared Instance, so this assignment points its log output at this
        // window's Log.
        _audioRoutes.LocalLog = Log;
        SetReadyState(false);
    }

    /// <summary>
    /// Suspension wins over any tier. Otherwise the tier picks the text and the verification state
    /// is appended, e.g. Tier "Monthly" with Verified false gives "Standard / Monthly full licence
    /// • email verification pending".
    /// </summary>
    private static string LicenceStatusText(MochiAccountProfile profile)
    {
        if (profile.Suspended) return "Account suspended • Lite features only";
        var verified = profile.Verified ? "verified" : "email verification pending";
        return ParseTier(profile.Tier) switch
        {
            ClientMochiTier.Standard => $"Standard / Monthly full licence • {verified}",
            ClientMochiTier.Pro => $"Lifetime full licence • {verified}",
            _ => $"Lite account • {verified}"
        };
    }
    /// <summary>
    /// Maps the plan names Monthly and Lifetime to Standard and Pro, then tries the enum names
    /// case-insensitively. Anything unrecognised gives Lite, e.g. "pro" becomes Pro and "Yearly"
    /// becomes Lite.
    /// </summary>
    private static ClientMochiTier ParseTier(string tier)
    {
        if (string.Equals(tier, "Monthly", StringComparison.OrdinalIgnoreCase)) return ClientMochiTier.Standard;
        if (string.Equals(tier, "Lifetime", StringComparison.OrdinalIgnoreCase)) return ClientMochiTier.Pro;
        return Enum.TryParse<ClientMochiTier>(tier, true, out var parsed) ? parsed : ClientMochiTier.Lite;
    }
    /// <summary>
    /// Returns the Error field of a JSON error body when it is present and not blank. A non-JSON
    /// body, a read failure or a blank message returns fallback instead.
    /// </summary>
    private static async Task<string> ReadApiErrorAsync(HttpResponseMessage response, string fallback)
    {
        try
        {
            var payload = await response.Content.ReadFromJsonAsync<ApiErrorResponse>();
            if (!string.IsNullOrWhiteSpace(payload?.Error)) return payload.Error;
        }
        catch { }
        return fallback;
    }
    /// <summary>
    /// Returns null when the file is missing. If decryption or parsing fails, or the session has no
    /// Profile, the file is deleted so the next load does not hit it again, and null is returned.
    /// </summary>
    private static MochiAccountSession? LoadProtectedAccountSession()
    {
        try
        {
            if (!File.Exists(MochiAccountSessionPath)) return null;
            var encrypted = File.ReadAllBytes(MochiAccountSessionPath);
            // CurrentUser scope means only the same Windows user account can decrypt this file.
            var plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            var session = JsonSerializer.Deserialize<MochiAccountSession>(Encoding.UTF8.GetString(plain));
            if (session == null || session.Profile == null)
            {
                try { File.Delete(MochiAccountSessionPath); } catch { }
                return null;
            }
            return session;
        }
        catch
        {
            try { File.Delete(MochiAccountSessionPath); } catch { }
            return null;
        }
    }
    /// <summary>
    /// Any failure during encryption, directory creation or writing is ignored, so the caller gets
    /// no signal.
    /// </summary>
    private static void SaveProtectedAccountSession(MochiAccountSession session)
    {
        try
        {
            Directory.CreateDirectory(UiSettingsDirectory);
            var json = JsonSerializer.Serialize(session);
            var plain = Encoding.UTF8.GetBytes(json);
            var encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            // Writing a .tmp file first and moving it over the target with overwrite replaces the
            // session file in one step, rather than truncating it and writing in place.
            var tmp = MochiAccountSessionPath + ".tmp";
            File.WriteAllBytes(tmp, encrypted);
            File.Move(tmp, MochiAccountSessionPath, true);
        }
        catch { }
    }
    /// <summary>
    /// UseShellExecute hands the URL to the shell, which opens it in the default browser. Launch
    /// failures are ignored.
    /// </summary>
    private static void OpenMochiAccountUrl(string path)
    {
        try { Process.Start(new ProcessStartInfo { FileName = MochiAccountBaseUrl + path, UseShellExecute = true }); } catch { }
    }
}
