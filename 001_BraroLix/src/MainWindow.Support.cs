/*
 * Implements the main window's support logic: crash and text logging, relay stats polling,
 * connection and stream status visuals, a monitor preview, the audio level meter, and refreshing
 * the monitor, audio device and app pickers. Work on background threads, such as stats polling,
 * preview capture and audio level sampling, hands its results to the UI thread through Dispatcher
 * posts or invokes before touching controls. The monitor, device and app refreshes raise the
 * shared _preferenceUpdatesSuppressed counter while they repopulate their combos and lower it in
 * finally blocks. The stream state methods share SetStatusVisual, so the header text, its colour
 * and the status dot change together.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using NAudio.CoreAudioApi;

namespace BraroLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Hooks process-wide handlers so unhandled and unobserved task exceptions are written to the
    /// crash log file.
    /// </summary>
    private static void InstallCrashLogging()
    {
        // Idempotent: repeated calls must not subscribe the handlers twice.
        if (Interlocked.Exchange(ref _crashLoggingInstalled, 1) != 0)
        {
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // An ExceptionObject that is not an Exception has no stack to record, so only its
            // string form goes to the main text log instead of the crash log.
            if (e.ExceptionObject is Exception ex)
            {
                WriteCrashLog("Unhandled exception", ex);
            }
            else
            {
                WriteTextLog("Unhandled exception: " + e.ExceptionObject);
            }
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            WriteCrashLog("Unobserved task exception", e.Exception);
            // Marking the exception observed stops the runtime from treating it as unhandled once
            // it has been logged.
            e.SetObserved();
        };
    }

    /// <summary>
    /// Caches optional controls so frequent UI updates don't re-walk the control tree.
    /// </summary>
    private void CacheOptionalControls()
    {
        // Any of these may be null if the control is absent; the meter and status methods fall
        // back to FindControl when their cached field is null.
        _audioLevelFill = this.FindControl<Border>("AudioLevelFill");
        _audioLevelText = this.FindControl<TextBlock>("AudioLevelText");
        _statusDot = this.FindControl<Border>("StatusDot");
        _encodingDelayText = this.FindControl<TextBlock>("EncodingDelayText");
    }

    // Logging

    private static string LogPath => Path.Combine(AppContext.BaseDirectory, "brarolix.log");
    private static string CrashLogPath => Path.Combine(AppContext.BaseDirectory, "belrevan-crash.log");

    private void Log(string msg)
    {
        // Each line gets a local HH:mm:ss timestamp, and the message passes through
        // PrivacyScrub.ForLocalLog before it reaches the console or the file.
        var line = $"[{DateTime.Now:HH:mm:ss}] {PrivacyScrub.ForLocalLog(msg)}";
        Console.WriteLine(line);
        WriteTextLog(line);
    }

    private static void WriteTextLog(string line)
    {
        // All file errors are swallowed so that logging can never throw into the caller, including
        // from the crash handlers.
        try
        {
            File.AppendAllText(LogPath, line + Environment.NewLine);
        }
        catch
        {
        }
    }

    private static void WriteCrashLog(string title, Exception ex)
    {
        try
        {
            // Crash entries carry a full date, unlike the time-only text log, and end with a blank
            // line to separate them from the next entry.
            File.AppendAllText(CrashLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {title}{Environment.NewLine}{PrivacyScrub.ForLocalLog(ex.ToString())}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    // Server stats polling

    /// <summary>
    /// Polls the active relay's stats endpoint every 10s for the live stream count.
    /// Starting again cancels any previous polling loop.
    /// </summary>
    private void StartServerStatsPolling()
    {
        // Cancelling the old source ends its loop at the next delay, so only one polling loop
        // remains active after each call.
        try { _serverStatsCts?.Cancel(); } catch { }
        _serverStatsCts = new CancellationTokenSource();
        var ct = _serverStatsCts.Token;

        _ = Task.Run(async () =>
        {
            // The first poll runs at once, then every 10 seconds; cancellation makes Task.Delay
            // throw, and the catch breaks out of the loop.
            while (!ct.IsCancellationRequested)
            {
                await UpdateServerStatsOnceAsync(ct).ConfigureAwait(false);

                try { await Task.Delay(10_000, ct).ConfigureAwait(false); }
                catch { break; }
            }
        }, ct);
    }

    private async Task UpdateServerStatsOnceAsync(CancellationToken ct)
    {
        // The relay is captured once so that the UI update below can tell whether the active relay
        // changed while the request was in flight.
        var relay = _activeRelay;
        var countText = "Mochis live: --";

        try
        {
            // The linked source stops the request after 5 seconds or as soon as polling is
            // cancelled, whichever comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));

            var json = await ServerStatsHttp.GetStringAsync(relay.StatsUrl, timeout.Token).ConfigureAwait(false);
            if (TryExtractActiveStreams(json, out var count))
            {
                countText = $"Mochis live: {count}";
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // Fall through and show the placeholder count.
        }

        Dispatcher.UIThread.Post(() =>
        {
            // A reference comparison drops results from a relay the user has switched away from,
            // so a late reply cannot overwrite the newer relay's count.
            if (_activeRelay != relay) return;

            SetServerStatsVisual(countText, "#FFB6F2");
        });
    }

    /// <summary>
    /// Succeeds only when the root has an integer "activeStreams" of zero or more; for example
    /// {"activeStreams":3} gives 3, while -1, 2.5, a string, a root that is not an object or
    /// malformed JSON return false with count 0.
    /// </summary>
    private static bool TryExtractActiveStreams(string json, out int count)
    {
        count = 0;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("activeStreams", out var value)
                || !value.TryGetInt32(out var parsed)
                || parsed < 0)
            {
                return false;
            }

            count = parsed;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    private void SetServerStatsVisual(string textValue, string colorHex)
    {
        try
        {
            // The control is looked up on every call rather than cached, and any failure, such as
            // an unparsable colour, is ignored.
            var serverStats = this.FindControl<TextBlock>("ServerStatsText");
            if (serverStats == null)
            {
                return;
            }

            serverStats.Text = textValue;
            serverStats.Foreground = new SolidColorBrush(Color.Parse(colorHex));
        }
        catch
        {
        }
    }

    private void SetServerConnectionVisual(string status, string colorHex, string description)
    {
        var statusLabel = this.FindControl<TextBlock>("ServerConnectionText");
        var statusDot = this.FindControl<Border>("ServerConnectionDot");
        // One brush is shared by the label's text and the dot's fill, so the two always match;
        // each control is updated only if it exists.
        var background = new SolidColorBrush(Color.Parse(colorHex));

        if (statusLabel != null)
        {
            statusLabel.Text = status;
            statusLabel.Foreground = background;
            ToolTip.SetTip(statusLabel, description);
        }

        if (statusDot != null)
        {
            statusDot.Background = background;
            ToolTip.SetTip(statusDot, description);
        }
    }

    // Log folder — opens the folder that holds the client log file, so the
    // operator can attach it without hunting through directories.

    private void OpenLogFolder()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists; this is the same base
            // directory that LogPath and CrashLogPath use.
            Directory.CreateDirectory(AppContext.BaseDirectory);
            // UseShellExecute lets the shell open the folder path in the default file browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = AppContext.BaseDirectory,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            Log($"WARNING: Could not open log folder: {ex.Message}");
        }
    }

    // Monitor preview — background-capture the selected monitor so the user sees what they're sharing.
    // Scaled down to the preview size and handed to Avalonia as a PNG-decoded bitmap. Uses
    // CopyFromScreen, so it only shows what's actually visible on the monitor right now.

    private async Task RefreshMonitorPreviewAsync()
    {
        try
        {
            // The selected index is read on the UI thread, the capture runs on the thread pool,
            // and the result is applied back on the UI thread.
            var idx = await Dispatcher.UIThread.InvokeAsync(() => MonitorCombo.SelectedIndex);
            if (idx < 0 || idx >= _monitors.Count)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    MonitorPreviewImage.Source = null;
                    MonitorPreviewPlaceholder.IsVisible = true;
                });
                return;
            }

            var mon = _monitors[idx];
            var bmp = await Task.Run(() => CaptureMonitorPreview(mon, 960, 540)).ConfigureAwait(false);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                MonitorPreviewImage.Source = bmp;
                // A null bitmap from a failed capture shows the placeholder instead of leaving a
                // stale preview.
                MonitorPreviewPlaceholder.IsVisible = bmp == null;
            });
        }
        catch
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                MonitorPreviewImage.Source = null;
                MonitorPreviewPlaceholder.IsVisible = true;
            });
        }
    }

    /// <summary>
    /// Returns null on any failure, which the caller treats as "no preview".
    /// </summary>
    private static Bitmap? CaptureMonitorPreview(WinCapture.MonitorInfo mon, int targetW, int targetH)
    {
        try
        {
            using var full = new System.Drawing.Bitmap(mon.W, mon.H, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(full))
            {
                // Copies the monitor's rectangle in virtual-desktop coordinates, so a monitor
                // placed left of the primary has a negative X.
                g.CopyFromScreen(mon.X, mon.Y, 0, 0, new System.Drawing.Size(mon.W, mon.H), System.Drawing.CopyPixelOperation.SourceCopy);
            }

            using var scaled = new System.Drawing.Bitmap(targetW, targetH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(scaled))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.Clear(System.Drawing.Color.Transparent);

                // Fit the monitor's aspect inside the preview frame with empty bars
                // rather than stretching it — so the ratio reads true (a 16:10
                // display doesn't look 16:9, and vice versa).
                var scale = Math.Min(targetW / (double)mon.W, targetH / (double)mon.H);
                // For example, a 2560×1600 monitor in a 960×540 frame gives scale = min(0.375,
                // 0.3375) = 0.3375, a 864×540 image and 48-pixel bars on each side.
                var dw = (int)(mon.W * scale);
                var dh = (int)(mon.H * scale);
                g.DrawImage(full, new System.Drawing.Rectangle((targetW - dw) / 2, (targetH - dh) / 2, dw, dh));
            }

            // The PNG round trip through a memory stream converts the System.Drawing bitmap into
            // one that Avalonia can decode.
            using var ms = new MemoryStream();
            scaled.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            ms.Position = 0;
            return new Bitmap(ms);
        }
        catch
        {
            return null;
        }
    }

    // Controls

    private void UpdateAudioUi()
    {
        // Math.Max maps "no selection" (-1) to enum value 0; app and secondary controls need
        // AppOnly, and the device combo needs DesktopMix.
        var mode = (AudioMode)Math.Max(0, AudioModeCombo.SelectedIndex);
        var appOnly = mode == AudioMode.AppOnly;
        AppCombo.IsEnabled = appOnly;
        RefreshAppsBtn.IsEnabled = appOnly;
        AudioDeviceCombo.IsEnabled = mode == AudioMode.DesktopMix;
        RouteSecondaryCheck.IsEnabled = appOnly;
        // The secondary device combo is enabled only in AppOnly mode with secondary routing
        // checked, and a null checkbox state counts as unchecked.
        SecondaryAudioDeviceCombo.IsEnabled = appOnly && (RouteSecondaryCheck.IsChecked ?? false);
    }

    // DeviceName arrives as "\\.\DISPLAY5" (GDI canonical form) or a bare "DISPLAY5"
    // — show just "DISPLAY5" in either case.
    private static string ShortDisplayName(string deviceName)
    {
        return deviceName.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase) ? deviceName[4..] : deviceName;
    }

    private void RefreshMonitors()
    {
        // A counter rather than a flag, restored in finally so that it stays balanced even if
        // enumeration throws.
        _preferenceUpdatesSuppressed++;
        try
        {
        _monitors.Clear();
        _monitors.AddRange(WinCapture.GetMonitors());
        var items = _monitors.Select((m, i) =>
        {
            var name = ShortDisplayName(m.DeviceName);
            var prim = m.IsPrimary ? " — Primary" : "";
            // For example "Monitor 1 (DISPLAY1) — 1920×1080 @ 0,0 — Primary"; the number follows
            // enumeration order, not the device name.
            return $"Monitor {i + 1} ({name}) — {m.W}×{m.H} @ {m.X},{m.Y}{prim}";
        }).ToList();
        MonitorCombo.ItemsSource = items;
        MonitorCombo.SelectedIndex = PreferredMonitorIndex();
        Log($"Found {_monitors.Count} monitor(s).");
        }
        finally
        {
            _preferenceUpdatesSuppressed--;
        }
    }

    private void RefreshAudioDevices()
    {
        _preferenceUpdatesSuppressed++;
        try
        {
        _renderDevices.Clear();
        using var enumerator = new MMDeviceEnumerator();
        foreach (var end in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            // Stores the endpoint ID alongside the friendly name, because only the names are shown
            // and the list index links a selection back to its ID.
            _renderDevices.Add((end.ID, end.FriendlyName));
        }

        var names = _renderDevices.Select(d => d.Item2).ToList();
        AudioDeviceCombo.ItemsSource = names;
        SecondaryAudioDeviceCombo.ItemsSource = names;
        if (_renderDevices.Count > 0)
        {
            AudioDeviceCombo.SelectedIndex = PreferredAudioIndex(_uiSettings.AudioEndpointId, 0);
            // With two or more devices, the secondary defaults to the second one, so the primary
            // and secondary do not start out on the same output.
            SecondaryAudioDeviceCombo.SelectedIndex = PreferredAudioIndex(
                _uiSettings.SecondaryAudioEndpointId, _renderDevices.Count > 1 ? 1 : 0);
        }
        Log($"Found {_renderDevices.Count} output device(s).");
        }
        finally
        {
            _preferenceUpdatesSuppressed--;
        }
    }

    private void RefreshApps(bool logRefresh = true)
    {
        // The app list and the combo are owned by the UI thread; marshal there
        // instead of mutating them from a background thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Blocks the calling thread until the UI-thread run finishes, so callers see the
            // updated list on return.
            Dispatcher.UIThread.InvokeAsync(() => RefreshApps(logRefresh)).GetAwaiter().GetResult();
            return;
        }

        // The foreground process can change after the picked entry's window
        // disappears; match the saved selection to the detected entry, not to one
        // exact process rendering.
        var previous = AppCombo.SelectedItem as AppItem;
        // Comparing the scan against the current list before touching the combo keeps an unchanged
        // result from resetting the selection.
        var discovered = ScanAppProcesses();

        // The picker polls every few seconds while open and collection change
        // notifications can repaint the dropdown, collapsing it mid-click.
        // Only mutate the ItemsSource when the real observable candidate set
        // changed; otherwise the periodic refresh is a silent no-op.
        if (_apps.Count == discovered.Count &&
            _apps.Zip(discovered, (old, now) => SameAppProcess(old, now) && string.Equals(old.Display, now.Display, StringComparison.Ordinal)).All(equal => equal))
        {
            if (logRefresh) Log($"App list already current ({_apps.Count} window(s)).");
            return;
        }

        _preferenceUpdatesSuppressed++;
        // _refreshingAppList stays true only while the combo is repopulated and is always cleared
        // in finally together with the suppression counter.
        _refreshingAppList = true;
        try
        {
        _apps.Clear();
        _apps.AddRange(discovered);
        AppCombo.ItemsSource = _apps.ToList();
        // The new list is searched first for the same process, then through ChooseAppAudioTarget
        // for a suitable replacement; with no prior pick, the saved preference decides.
        var match = previous is null
            ? null
            : _apps.FirstOrDefault(a => SameAppProcess(a, previous));
        match ??= previous is null ? null : ChooseAppAudioTarget(previous, _apps, false);

        if (previous is null)
        {
            AppCombo.SelectedIndex = PreferredAppIndex();
        }
        else
        {
            AppCombo.SelectedItem = match;
        }
        }
        finally
        {
            _refreshingAppList = false;
            _preferenceUpdatesSuppressed--;
        }

        var selected = AppCombo.SelectedItem as AppItem;
        // If the picked app's process changed while streaming app-only audio,
        // soft-restart so the capture follows the new process. A transiently
        // empty list leaves the running capture alone.
        if (previous is not null && !SameAppProcess(previous, selected))
        {
            // A soft restart is needed only when a stream is running in app-only mode without
            // secondary routing, since that capture is tied to the app's process.
            if (IsStreamProcessRunning()
                && Math.Max(0, AudioModeCombo.SelectedIndex) == (int)AudioMode.AppOnly
                && !(RouteSecondaryCheck.IsChecked ?? false))
            {
                if (selected is null)
                {
                    // Keep the running capture while the app reopens; the next
                    // list refresh picks it up again when its window returns.
                    Log("[AppAudio] Selected app exited; waiting for it to reopen.");
                }
                else
                {
                    RequestSoftRestart("Selected app process changed…");
                }
            }
        }

        if (logRefresh) Log($"Found {_apps.Count} app window(s).");
    }

    /// <summary>
    /// Builds the HLS watch URL for a stream key.
    /// </summary>
    private string BuildWatchUrl(string key)
    {
        // Uses whichever watch host is currently active, so the link changes when the relay does.
        return StreamLinks.HlsUrl(ActiveWatchHost, key);
    }

    // Stream lifecycle drives the header status: ready / starting / restarting / reconnecting.
    private void SetReadyState(bool streaming)
    {
        (_isStreaming, _isStartingStream) = (streaming, false);
        StreamConnectionNotice.IsVisible = false;
        StartBtn.IsEnabled = !streaming;
        // Generating a new key is allowed only while idle and after a stream link has been
        // presented.
        GenKeyBtn.IsEnabled = !streaming && _streamLinkPresented;
        StopBtn.IsEnabled = streaming;
        StartBtn.Content = "Start";
        SetStatusVisual(streaming ? "Live" : "Ready to stream",
                        streaming ? "#B56CFF" : "#32D17C");

        // When idle, the encoding speed and HLS readouts are reset to their placeholders so that
        // figures from the last stream do not linger.
        if (!streaming)
        {
            SetEncodingSpeedVisual(double.NaN, false);
        }

        if (!streaming)
        {
            SetHlsTelemetryVisual("HLS: --", "#9FB3FF");
        }
    }

    private void SetStartingState()
    {
        _isStartingStream = true;
        StreamConnectionNotice.IsVisible = false;
        StartBtn.IsEnabled = GenKeyBtn.IsEnabled = false;
        StopBtn.IsEnabled = true;
        StartBtn.Content = "Starting...";
        SetStatusVisual("Starting...", "#E9A94D");
    }

    private void SetRestartingState()
    {
        StartBtn.IsEnabled = GenKeyBtn.IsEnabled = false;
        StopBtn.IsEnabled = true;
        StartBtn.Content = "Restarting...";
        SetStatusVisual("Restarting...", "#E9A94D");
    }

    private void SetReconnectingState(int attempt)
    {
        // Builds on the restarting state and then overrides the button caption and status, showing
        // the attempt against a fixed 3, e.g. "Reconnecting 2/3".
        SetRestartingState();
        StartBtn.Content = "Reconnecting...";
        SetStatusVisual($"Reconnecting {attempt}/{3}", "#E9A94D");
        SetEncodingSpeedVisual(double.NaN, false);
        SetHlsTelemetryVisual("HLS: --", "#9FB3FF");
    }

    private void ShowConnectionFailure(string message)
    {
        // Resets the buttons to the idle state first, then replaces the idle status with the
        // failure notice.
        SetReadyState(false);
        ShowStatusNotice("Connection failed", "#E9A94D", message);
    }

    private void ShowStatusNotice(string status, string colorHex, string message)
    {
        SetStatusVisual(status, colorHex);
        // Must follow SetStatusVisual, which sets the tooltip to the short status; this call
        // replaces it with the full message.
        ToolTip.SetTip(StatusText, message);
        StreamConnectionNotice.Text = message;
        StreamConnectionNotice.IsVisible = true;
    }

    private void SetStatusVisual(string text, string colorHex)
    {
        StatusText.Text = text;
        StatusText.Foreground = new SolidColorBrush(Color.Parse(colorHex));
        ToolTip.SetTip(StatusText, text);

        // Uses the cached dot when available and otherwise looks it up; the text and the dot get
        // the same colour.
        var dot = _statusDot ?? this.FindControl<Border>("StatusDot");
        if (dot != null)
        {
            dot.Background = new SolidColorBrush(Color.Parse(colorHex));
        }
    }

    private void NoteAudioLevel(byte[]? buffer, string? audioFmt)
    {
        // Empty or null buffers leave the meter untouched, so its level neither rises nor decays.
        if (buffer is null || buffer.Length == 0) return;

        double peak = 0;
        if (string.Equals(audioFmt, "f32le", StringComparison.OrdinalIgnoreCase))
        {
            // At most the first 2048 samples are scanned, across all interleaved channels, to
            // bound the cost per buffer.
            var samples = Math.Min(buffer.Length / 4, 2048);
            for (var i = 0; i < samples; i++)
            {
                var value = Math.Abs(BitConverter.ToSingle(buffer, i * 4));
                if (value > peak) peak = value;
            }
        }
        else
        {
            var bps = BytesPerSampleForFfmpegFormat(audioFmt);
            // An unknown format size falls back to 16-bit; a size that matches no branch below
            // leaves the peak at 0.
            if (bps <= 0) bps = 2;
            var samples = Math.Min(buffer.Length / bps, 2048);
            if (bps == 2)
            {
                for (var i = 0; i < samples; i++)
                {
                    // Scales by 32768, so -32768 reads as exactly 1.0 full scale.
                    var value = Math.Abs(BitConverter.ToInt16(buffer, i * 2) / 32768.0);
                    if (value > peak) peak = value;
                }
            }
            else if (bps == 3)
            {
                for (var i = 0; i < samples; i++)
                {
                    var o = i * 3;
                    var v = buffer[o] | (buffer[o + 1] << 8) | (buffer[o + 2] << 16);
                    // Sign-extends the 24-bit value: bytes 00 00 80 give 0x800000, become
                    // -8388608, and read as 1.0.
                    if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000);
                    var value = Math.Abs(v / 8388608.0);
                    if (value > peak) peak = value;
                }
            }
            else if (bps == 4)
            {
                for (var i = 0; i < samples; i++)
                {
                    var value = Math.Abs(BitConverter.ToInt32(buffer, i * 4) / 2147483648.0);
                    if (value > peak) peak = value;
                }
            }
        }

        // Peak display level with fast attack and gentle decay.
        peak = Math.Clamp(peak, 0, 1);
        // A new peak shows at once, while a quiet buffer decays the level by 18%: 0.5 followed by
        // a 0.1 peak gives max(0.1, 0.41) = 0.41.
        _audioMeterLevel = Math.Max(peak, _audioMeterLevel * 0.82);

        var now = Environment.TickCount64;
        // UI updates are throttled to one per 45 ms; the level still accumulates between posts, so
        // later updates include the skipped peaks.
        if (now - _lastAudioMeterUiMs < 45) return;
        _lastAudioMeterUiMs = now;

        var level = _audioMeterLevel;
        Dispatcher.UIThread.Post(() => SetAudioMeterVisual(level));
    }

    private void SetAudioMeterVisual(double level)
    {
        level = Math.Clamp(level, 0, 1);

        var fill = _audioLevelFill ?? this.FindControl<Border>("AudioLevelFill");
        var text = _audioLevelText ?? this.FindControl<TextBlock>("AudioLevelText");

        if (fill != null)
        {
            var track = this.FindControl<Border>("AudioLevelTrack");
            // Subtracts 2 from the track width for its border and assumes 180 when the track is
            // missing or not laid out; level 0.5 on a 202-wide track gives a 100-wide fill.
            var trackWidth = track is { Bounds.Width: > 2 }
                ? track.Bounds.Width - 2
                : 180;
            fill.Width = trackWidth * level;
        }

        if (text != null)
        {
            text.Text = $"{(int)Math.Round(level * 100)}%";
        }

        if (level < 0.001)
        {
            // The geometric decay never reaches exactly zero on its own, so very small levels are
            // snapped to 0 to let the meter settle.
            _audioMeterLevel = 0;
        }
    }

    /// <summary>
    /// The ellipsis is added after the cut, so the result can be max + 1 characters long:
    /// ("abcdef", 3) gives "abc…".
    /// </summary>
    private static string Trim(string s, int max) => s.Length > max ? s[..max] + "…" : s;

    private async Task CopyToClipboardAsync(string text)
    {
        // Blank text is ignored, and a missing clipboard is logged instead of thrown, so copy
        // buttons fail quietly.
        if (string.IsNullOrWhiteSpace(text)) return;
        var top = TopLevel.GetTopLevel(this);
        if (top?.Clipboard is null) { Log("Clipboard not available."); return; }
        await top.Clipboard.SetTextAsync(text);
        Log("Copied: " + text);
    }
}
