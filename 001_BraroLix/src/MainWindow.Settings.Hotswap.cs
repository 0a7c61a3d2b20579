/*
 * Saves stream preferences, keeps a regional relay and its watch link chosen, and swaps the live
 * audio source without restarting FFmpeg. Saved values are loaded into the controls while saving
 * is suppressed, and only then are change handlers attached that write each edit back at once. The
 * relay poll loop, Start, Stop and settings changes all read one cached relay snapshot, refreshed
 * one request at a time, and they share the `_activeRelay`, `_streamLinkPresented` and
 * `_relayPreferencePending` flags that decide when the shown link may move. An audio change is
 * tried in place only when the new source's PCM format matches the running encoder input, and a
 * false return means no in-place swap happened.
 */
using Avalonia.Controls;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Avalonia.Threading;

namespace BraroLix
{
    public partial class MainWindow
    {
        #region Settings Window

        /// <summary>Loads every persisted choice into the controls, then connects change handlers.</summary>
        private void InitializeStreamPreferences()
        {
            InitializeRelaySelection();
            // A counter rather than a bool, so the nested increment inside
            // ApplySavedLicensedPreferences cannot turn saving back on before this outer block
            // ends.
            _preferenceUpdatesSuppressed++;
            try
            {
                // SelectPreference ignores blank or unmatched values, so with no saved value the
                // combo keeps its current item.
                SelectPreference(FpsCombo, _uiSettings.Fps);
                SelectPreference(BitrateCombo, _uiSettings.Bitrate);
                // These settings are nullable: a value is applied only when one was saved, and
                // null leaves the control's own state.
                if (_uiSettings.UseNvenc is { } gpu) GpuEncodingCheck.IsChecked = gpu;
                if (_uiSettings.RouteAppToSecondary is { } routed) RouteSecondaryCheck.IsChecked = routed;
                // Enum.TryParse also accepts numeric text such as "7", so IsDefined rejects
                // numbers outside AudioMode, and the index cast relies on the combo items being in
                // enum order.
                if (Enum.TryParse(_uiSettings.AudioModeName, out AudioMode savedMode) &&
                    Enum.IsDefined(savedMode))
                    AudioModeCombo.SelectedIndex = (int)savedMode;
                UpdateAudioUi();
                // Resolution and the VRChat toggles are restored there because they depend on the
                // license.
                ApplySavedLicensedPreferences();
            }
            finally { _preferenceUpdatesSuppressed--; }

            // Each handler saves the selected item's displayed text, and RememberPreference drops
            // the change while loading is suppressed.
            ResCombo.SelectionChanged += (_, _) => RememberPreference(s => s.Resolution = PreferenceValue(ResCombo));
            FpsCombo.SelectionChanged += (_, _) => RememberPreference(s => s.Fps = PreferenceValue(FpsCombo));
            BitrateCombo.SelectionChanged += (_, _) => RememberPreference(s => s.Bitrate = PreferenceValue(BitrateCombo));
            // IsChecked is nullable, and comparing with true stores an indeterminate null as
            // false.
            GpuEncodingCheck.IsCheckedChanged += (_, _) => RememberPreference(s => s.UseNvenc = GpuEncodingCheck.IsChecked == true);
            AudioModeCombo.SelectionChanged += (_, _) =>
            {
                RememberPreference(s =>
                {
                    // A cleared selection gives -1, and the previously saved mode is then kept.
                    if (AudioModeCombo.SelectedIndex >= 0)
                        s.AudioModeName = ((AudioMode)AudioModeCombo.SelectedIndex).ToString();
                });
            };
            RouteSecondaryCheck.IsCheckedChanged += (_, _) =>
                RememberPreference(s => s.RouteAppToSecondary = RouteSecondaryCheck.IsChecked == true);
            MonitorCombo.SelectionChanged += (_, _) =>
            {
                RememberPreference(s =>
                {
                    int index = MonitorCombo.SelectedIndex;
                    // The device name is stored instead of the index so the choice still matches
                    // after the monitor list is rebuilt in another order; PreferredMonitorIndex
                    // looks it up again.
                    if (index >= 0 && index < _monitors.Count) s.MonitorDeviceName = _monitors[index].DeviceName;
                });
            };
            AudioDeviceCombo.SelectionChanged += (_, _) =>
            {
                RememberPreference(s =>
                {
                    int index = AudioDeviceCombo.SelectedIndex;
                    // Indexes outside _renderDevices are ignored, so a selection event from a list
                    // that is being repopulated cannot save a wrong endpoint.
                    if (index >= 0 && index < _renderDevices.Count) s.AudioEndpointId = _renderDevices[index].Id;
                });
            };
            SecondaryAudioDeviceCombo.SelectionChanged += (_, _) =>
            {
                RememberPreference(s =>
                {
                    int index = SecondaryAudioDeviceCombo.SelectedIndex;
                    if (index >= 0 && index < _renderDevices.Count)
                        s.SecondaryAudioEndpointId = _renderDevices[index].Id;
                });
            };
            AppCombo.SelectionChanged += (_, _) =>
            {
                RememberPreference(s =>
                {
                    // Entries without an executable name leave the saved app unchanged.
                    if (AppCombo.SelectedItem is AppItem app && app.ExecutableName != null)
                        s.AppExecutableName = app.ExecutableName;
                });
            };
            VrchatControlCheck.IsCheckedChanged += (_, _) =>
                RememberPreference(s => s.VrchatControlEnabled = VrchatControlCheck.IsChecked == true);
            VrchatKeyboardCheck.IsCheckedChanged += (_, _) =>
                RememberPreference(s => s.VrchatKeyboardEnabled = VrchatKeyboardCheck.IsChecked == true);
            // Set only after every handler is attached, so selection events raised earlier are
            // never saved.
            _preferencesInitialized = true;
        }

        /// <summary>
        /// Each accepted change mutates the shared settings object and saves all settings straight
        /// away, with no batching.
        /// </summary>
        private void RememberPreference(Action<BelrevanUiSettings> update)
        {
            if (!_preferencesInitialized || _preferenceUpdatesSuppressed != 0) return;
            update(_uiSettings);
            SaveUiSettings();
        }

        /// <summary>
        /// Returns the item's content text, for example "60" for an item showing 60, or null when
        /// nothing is selected or the item is not a ComboBoxItem.
        /// </summary>
        private static string? PreferenceValue(ComboBox combo) =>
            (combo.SelectedItem as ComboBoxItem)?.Content?.ToString();

        /// <summary>
        /// Matching is ordinal and considers enabled items only, so a saved value whose item is
        /// disabled leaves the selection as it was.
        /// </summary>
        private static void SelectPreference(ComboBox combo, string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            ComboBoxItem? item = combo.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => i.IsEnabled && string.Equals(i.Content?.ToString(), value, StringComparison.Ordinal));
            if (item != null) combo.SelectedItem = item;
        }

        private void ApplySavedLicensedPreferences()
        {
            _preferenceUpdatesSuppressed++;
            try
            {
                // An unlicensed saved resolution shows "1280:720", but because saving is
                // suppressed the stored value is not overwritten, and a later call of this method
                // can restore it.
                if (_uiSettings.Resolution is { } resolution)
                    SelectPreference(ResCombo, IsLicensedResolution(resolution) ? resolution : "1280:720");
                // Without a standard license both boxes show unchecked while the saved true value
                // stays on disk.
                if (_uiSettings.VrchatControlEnabled is { } controlEnabled)
                    VrchatControlCheck.IsChecked = HasStandardLicense && controlEnabled;
                if (_uiSettings.VrchatKeyboardEnabled is { } keyboardEnabled)
                    VrchatKeyboardCheck.IsChecked = HasStandardLicense && keyboardEnabled;
            }
            finally { _preferenceUpdatesSuppressed--; }
        }

        /// <summary>
        /// An unmatched saved name returns -1 from FindIndex, not 0, so a missing saved monitor
        /// selects nothing; only when no name was saved does the first monitor become the default.
        /// </summary>
        private int PreferredMonitorIndex()
        {
            if (!string.IsNullOrEmpty(_uiSettings.MonitorDeviceName))
                return _monitors.FindIndex(m => string.Equals(m.DeviceName, _uiSettings.MonitorDeviceName, StringComparison.OrdinalIgnoreCase));
            return _monitors.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// With no saved id the default index applies only if it exists: defaultIndex 1 with three
        /// devices gives 1, and with one device gives -1.
        /// </summary>
        private int PreferredAudioIndex(string? endpointId, int defaultIndex)
        {
            if (!string.IsNullOrEmpty(endpointId))
                return _renderDevices.FindIndex(d => string.Equals(d.Id, endpointId, StringComparison.OrdinalIgnoreCase));
            return _renderDevices.Count > defaultIndex ? defaultIndex : -1;
        }

        private int PreferredAppIndex()
        {
            if (!string.IsNullOrEmpty(_uiSettings.AppExecutableName))
                return _apps.FindIndex(a => string.Equals(a.ExecutableName, _uiSettings.AppExecutableName, StringComparison.OrdinalIgnoreCase));
            // Same rule as the monitor lookup: an unmatched saved executable gives -1, and only
            // with no saved name is the first app chosen.
            return _apps.Count > 0 ? 0 : -1;
        }
        #endregion

        #region Relays
        private string ActiveIngestHost => _activeRelay.IngestHost;
        private string ActiveWatchHost => _activeRelay.WatchHost;

        /// <summary>
        /// The link may change only while Start can be pressed, no start request is in progress and
        /// no stream process is running.
        /// </summary>
        private bool CanChangeStreamLink =>
            StartBtn.IsEnabled && _startRequestCts == null && !IsStreamProcessRunning();

        private void InitializeRelaySelection()
        {
            // The normalized region is written back into the settings. An id that is not in the
            // directory falls back to the first built-in region.
            _uiSettings.Region = RelayDirectory.NormalizePreference(_uiSettings.Region);
            _activeRelay = _relayDirectory.Regions.FirstOrDefault(region => region.Id == _uiSettings.Region)
                ?? BelrevanRegions.BuiltIn[0];
            WatchLinkText.Text = "Checking streaming relays…";
            // Copying stays disabled until PresentStreamLink runs.
            CopyWatchBtn.IsEnabled = CopyRtspBtn.IsEnabled = false;
            // The key is withheld until a relay is selected, so an
            // obsolete saved key cannot leak while relay choice is pending.
        }

        private void UpdateStreamLinkUi() => WatchLinkText.Text = BuildWatchUrl(_streamKey);

        /// <summary>Makes the selected relay's watch address eligible for copy.</summary>
        private void PresentStreamLink()
        {
            // The flag is set first so that later relay changes rewrite the shown text through
            // ApplyRelay.
            _streamLinkPresented = true;
            UpdateStreamLinkUi();
            CopyWatchBtn.IsEnabled = CopyRtspBtn.IsEnabled = true;
            // Generating a key is allowed only when the link may change.
            GenKeyBtn.IsEnabled = CanChangeStreamLink;
        }

        private void ApplyRelay(RelayRegion selected)
        {
            // Compared by reference, so the same region object causes no update and no log line.
            if (_activeRelay == selected) return;
            // Worked out before _activeRelay is replaced, because ActiveWatchHost reads the old
            // relay. If only the ingest host differs, no notice is shown.
            bool watchHostChanged = !string.Equals(ActiveWatchHost, selected.WatchHost, StringComparison.OrdinalIgnoreCase);
            _activeRelay = selected;
            if (_streamLinkPresented)
            {
                UpdateStreamLinkUi();
                if (watchHostChanged)
                {
                    RelayLinkNotice.Text = $"Watch link updated for {selected.Name}. Share the updated link with viewers.";
                    RelayLinkNotice.IsVisible = true;
                }
            }
            Log($"Streaming region: {selected.Name}");
        }

        private void OnRelayPreferenceChanged()
        {
            // The preference is marked pending first. It is applied at once only when a link is
            // shown and the connection is idle; otherwise it waits for Start or the pass after
            // Stop.
            _relayPreferencePending = true;
            if (_streamLinkPresented && CanChangeStreamLink)
            {
                // The connection is idle, so the presented link may follow
                // the new preference right away.
                if (_relaySnapshot?.Select(_uiSettings.Region, null) is { } changed)
                {
                    ApplyRelay(changed.Region);
                    _relayPreferencePending = false;
                }
            }
            RefreshRelayStatus();
        }

        private async Task PollRelaysAsync()
        {
            // The loop ends only when _relayLifetime is cancelled. Other exceptions from a refresh
            // are not caught and end polling.
            var stop = _relayLifetime.Token;
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    // Forced so each tick runs a new check, unless a check is already in flight
                    // and is joined instead.
                    await GetRelaySnapshotAsync(force: true);
                    await Task.Delay(TimeSpan.FromSeconds(20), stop);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        }

        /// <summary>
        /// Periodic settings and Start-time checks share this single-flight
        /// snapshot. A fresh snapshot is reused rather than refreshed again.
        /// </summary>
        private Task<RelaySnapshot> GetRelaySnapshotAsync(bool force)
        {
            // Callers that arrive during a refresh share the same task. Without force, a snapshot
            // checked 10 s ago is reused, while one checked 20 s ago triggers a new refresh.
            var active = _relayRefresh;
            if (active is { IsCompleted: false })
                return _relayRefresh!;
            if (!force && _relaySnapshot is { } cached &&
                DateTimeOffset.UtcNow - cached.CheckedAt < TimeSpan.FromSeconds(15))
                return Task.FromResult(cached);

            // Stored before anyone awaits it, so later callers join this refresh instead of
            // starting another.
            _relayRefresh = RefreshRelaysAsync();
            return _relayRefresh;
        }

        private async Task<RelaySnapshot> RefreshRelaysAsync()
        {
            var snapshot = await _relayDirectory.RefreshAsync(_relayLifetime.Token);
            _relaySnapshot = snapshot;
            // On the first result the link is shown even if no relay is selectable; it then points
            // at the fallback relay chosen in InitializeRelaySelection.
            if (!_streamLinkPresented && CanChangeStreamLink)
            {
                // A new installation has no working link until its first
                // relay health check. Show it even when "Auto" is already
                // the configured preference.
                if (snapshot.Select(_uiSettings.Region) is { } initial)
                {
                    ApplyRelay(initial.Region);
                    _relayPreferencePending = false;
                }
                PresentStreamLink();
            }
            RefreshRelayStatus();
            return snapshot;
        }

        /// <summary>
        /// Quiet health checks may refresh availability, but they do not
        /// move a live watch link; only Start, pending preferences, or the
        /// automatic post-Stop preference pass may change the endpoint.
        /// </summary>
        private async Task RefreshRelayAfterStopAsync(long generation)
        {
            var stop = _relayLifetime.Token;
            try
            {
                // Waiting for an in-flight check first means the forced call below starts a check
                // after Stop instead of joining one that began before it.
                var refresh = _relayRefresh;
                if (refresh is { IsCompleted: false })
                    await refresh.WaitAsync(stop);
                // Checked after each await because a Start or a newer Stop may have happened
                // meanwhile, and then this pass must leave the link alone.
                if (!CanChangeStreamLink || generation != Interlocked.Read(ref _stopGeneration)) return;

                var snapshot = await GetRelaySnapshotAsync(force: true).WaitAsync(stop);
                if (!CanChangeStreamLink || generation != Interlocked.Read(ref _stopGeneration)) return;

                // A pending preference is applied from scratch. Otherwise the current relay is
                // kept when it is still available, so a working link does not move.
                RelayHealth? selected = _relayPreferencePending
                    ? snapshot.Select(_uiSettings.Region)
                    : snapshot.KeepAvailableOrSelect(_activeRelay.Id, _uiSettings.Region);
                if (selected != null)
                {
                    ApplyRelay(selected.Region);
                    _relayPreferencePending = false;
                }
                RefreshRelayStatus();
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        }

        /// <summary>
        /// The only place where an unpresented service selection may become
        /// real. Runs on the UI thread after the Start click is durable.
        /// </summary>
        private async Task<bool> PrepareRelayForPublishAsync(CancellationToken stop)
        {
            try
            {
                // Runs on the UI thread because it reads and changes controls and the shared relay
                // state.
                return await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    // Not forced: a snapshot younger than 15 s is reused, so pressing Start does
                    // not always wait for a new check.
                    var snapshot = await GetRelaySnapshotAsync(force: false).WaitAsync(stop);
                    stop.ThrowIfCancellationRequested();
                    // The current relay id is passed only while a link is shown and no newer
                    // preference is waiting.
                    string? presented = _streamLinkPresented && !_relayPreferencePending ? _activeRelay.Id : null;
                    var selected = snapshot.Select(_uiSettings.Region, presented);
                    // With no reachable relay this Start is rejected, but the link is still shown
                    // first.
                    if (selected == null)
                    {
                        // Present the link before rejecting this Start.
                        if (!_streamLinkPresented) PresentStreamLink();
                        _connectionFailure = "No streaming relay is reachable. " +
                            "Check your internet connection, then press Start to try again.";
                        Log(_connectionFailure);
                        RefreshRelayStatus();
                        return false;
                    }
                    // Require a second, explicit press before changing a
                    // presented link only when its watch host changes; a
                    // same-host selection can start immediately.
                    bool adopting = _streamLinkPresented &&
                        !string.Equals(ActiveWatchHost, selected.Region.WatchHost, StringComparison.OrdinalIgnoreCase);
                    ApplyRelay(selected.Region);
                    _relayPreferencePending = false;
                    PresentStreamLink();
                    RefreshRelayStatus();
                    // ApplyRelay has already made the notice visible, because the link is shown
                    // and the host changed. This replaces its text and returns false so the user
                    // presses Start again after sharing.
                    if (adopting)
                    {
                        RelayLinkNotice.Text =
                            $"Watch link updated for {selected.Region.Name}. Share the updated link, then press Start.";
                        return false;
                    }
                    return true;
                });
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested || _relayLifetime.IsCancellationRequested)
            {
                return false;
            }
        }

        private string CurrentRelayDescription()
        {
            if (_relaySnapshot == null) return "Checking streaming relays…";

            var active = _relaySnapshot.For(_activeRelay.Id);
            // A relay with no measured latency counts as unavailable. The wording then depends on
            // whether any other relay is ready.
            if (active?.Latency is not { } latency)
            {
                bool anyReady = _relaySnapshot.Relays.Any(relay => relay.Ready);
                return anyReady ? $"Current relay unavailable: {_activeRelay.Name}" : "No healthy streaming relay is reachable.";
            }

            // "AUTO" never reports an unavailable preference. Example: preference "EU", active
            // "US", EU not ready gives the " · preferred region unavailable" note.
            bool preferenceUnavailable = _uiSettings.Region != "AUTO" &&
                                         _uiSettings.Region != _activeRelay.Id &&
                                         _relaySnapshot.For(_uiSettings.Region)?.Ready != true;
            string note = preferenceUnavailable ? " · preferred region unavailable" : string.Empty;
            // This note replaces the unavailable note while the link cannot change.
            if (_relayPreferencePending && !CanChangeStreamLink)
                note = " · new preference applies after Stop";
            // Latency is shown with no decimals, so 41.6 ms appears as "42 ms".
            return $"Using {_activeRelay.Name} · {latency.TotalMilliseconds:0} ms{note}";
        }

        private void RefreshRelayStatus()
        {
            // Before the first snapshot the server visual is not changed, but the callback below
            // still runs.
            if (_relaySnapshot != null)
            {
                var current = _relaySnapshot.For(_activeRelay.Id);
                bool reachable = current?.Ready == true;
                string status = reachable ? $"Server: {_activeRelay.Name}" : "Server: unreachable";
                string detail = CurrentRelayDescription();
                // Relays flagged Legacy passed only a simpler check, and the detail says so.
                if (current is { Ready: true, Legacy: true }) detail += " · Basic reachability check";
                SetServerConnectionVisual(status, reachable ? "#5EE4A5" : DiagWarn, detail);
            }
            _relaySettingsChanged?.Invoke();
        }
        /// <summary>
        /// Any video or key change needs a new encoder. The key is compared case-insensitively, so
        /// a change in letter case alone does not restart.
        /// </summary>
        private static bool RequiresEncoderRestart(UiSnapshot old, UiSnapshot next) =>
            old.MonitorIndex != next.MonitorIndex ||
            old.ResItem != next.ResItem ||
            old.Fps != next.Fps ||
            old.BitrateK != next.BitrateK ||
            old.UseGpuEncoding != next.UseGpuEncoding ||
            !string.Equals(old.Key, next.Key, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A start time of 0 means unknown. Example: PID 1200 with ticks 0 and PID 1200 with ticks
        /// 5 count as the same app if the executable names match, but PID 1200 and PID 1300 never
        /// do.
        /// </summary>
        private static bool SameApplication(AppItem? left, AppItem? right)
        {
            if (ReferenceEquals(left, right)) return true;
            if (left == null || right == null) return false;

            // Two entries with the same name remain distinct. Only the same
            // process ID may denote the same process, with start time used
            // when both sides know it.
            return left.Pid == right.Pid &&
                   (left.StartUtcTicks == 0 || right.StartUtcTicks == 0 ||
                    left.StartUtcTicks == right.StartUtcTicks) &&
                   string.Equals(left.ExecutableName, right.ExecutableName,
                       StringComparison.OrdinalIgnoreCase);
        }

        private static bool RequiresAudioChange(UiSnapshot old, UiSnapshot next)
        {
            if (old.Mode != next.Mode) return true;
            // Modes not listed here need no audio change as long as the mode stays the same. For
            // app-only audio the secondary device matters only while routing is on.
            return next.Mode switch
            {
                AudioMode.DesktopMix => old.AudioDeviceIndex != next.AudioDeviceIndex,
                AudioMode.AppOnly =>
                    old.RouteAppToSecondary != next.RouteAppToSecondary ||
                    !SameApplication(old.App, next.App) ||
                    (next.RouteAppToSecondary &&
                     old.SecondaryAudioDeviceIndex != next.SecondaryAudioDeviceIndex),
                _ => false
            };
        }

        private bool TryProbeNextAudioFormat(UiSnapshot next,
            out string format, out int rate, out int channels)
        {
            // These selections always yield the FFmpeg graph's raw PCM.
            if (next.Mode == AudioMode.DesktopExcludeVrchat ||
                (next.Mode == AudioMode.AppOnly && !next.RouteAppToSecondary))
            {
                format = "s16le"; rate = 48000; channels = 2;
                return true;
            }

            // Desktop mix uses the main device; routed app audio uses the secondary device.
            int index = next.Mode == AudioMode.DesktopMix
                ? next.AudioDeviceIndex : next.SecondaryAudioDeviceIndex;
            // The out values are set before any early return, and empty or zero means the probe
            // failed.
            format = string.Empty; rate = channels = 0;
            if (index < 0 || index >= _renderDevices.Count) return false;
            try
            {
                // Probe the WASAPI format without restarting FFmpeg.
                using var enumerator = new MMDeviceEnumerator();
                using var device = enumerator.GetDevice(_renderDevices[index].Id);
                // Creating the loopback capture reads the endpoint's mix format without starting a
                // recording, and the usings release the device objects.
                using var capture = new WasapiLoopbackCapture(device);
                var wave = capture.WaveFormat;
                format = FfmpegSampleFormatForWaveFormat(wave);
                rate = wave.SampleRate;
                channels = wave.Channels;
                return true;
            }
            catch (Exception ex)
            {
                Log("[Seamless] Audio format probe failed: " + ex.Message);
                return false;
            }
        }

        private async Task<bool> TryHotSwapAudioAsync(UiSnapshot next)
        {
            // Fields are copied into locals so the checks and later steps see one consistent
            // encoder, pipe and token even if a Stop clears the fields.
            var encoder = _ffmpeg;
            var audioPipe = _audioChannel;
            var stop = _streamCts?.Token ?? CancellationToken.None;
            // False means there is no running stream to swap into.
            if (encoder == null || audioPipe == null || stop.IsCancellationRequested || !IsStreamProcessRunning())
                return false;

            // A failed probe still returns true: the swap counts as handled, the encoder keeps
            // running and the old audio stays.
            if (!TryProbeNextAudioFormat(next, out string format, out int rate, out int channels))
            {
                // The audio device is gone. Keep the current audio source
                // and stream, and point the user at another device instead
                // of restarting the encoder.
                _audioHotSwapFailed = true;
                Log("[Seamless] Audio output device unavailable; keeping existing audio capture.");
                Dispatcher.UIThread.Post(() => ShowStatusNotice("Live, no audio", "#E9A94D",
                    "The audio device is unavailable; the stream stays live with the previous audio. Pick another device."));
                return true;
            }

            // The running FFmpeg reads its audio pipe in the format it was started with, so any
            // difference in format, rate or channel count returns false.
            if (!string.Equals(format, _activeAudioFormat, StringComparison.OrdinalIgnoreCase) ||
                rate != _activeAudioRate || channels != _activeAudioChannels)
                return false;

            AppItem? boundApp = null;
            if (next.Mode == AudioMode.AppOnly)
            {
                if (next.App == null || !TryResolveLiveApp(next.App, out var liveApp))
                {
                    // The bound app closed: suspend the audio path with
                    // visible feedback, but leave video untouched.
                    _audioHotSwapFailed = true;
                    Log("[Seamless] The selected application is no longer running; keeping existing audio.");
                    Dispatcher.UIThread.Post(() => ShowStatusNotice(
                        "Live, app missing", "#E9A94D", "The selected app isn't running any more; the stream stays live with the previous audio. Pick another app."));
                    return true;
                }
                // Refresh to the app's current identity.
                boundApp = liveApp;
                // The snapshot is rewritten with the live app identity, so the recorded state has
                // the current PID and start time.
                next = next with { App = liveApp };
            }

            // Marks the reconfiguration for its whole duration. The finally block clears it on
            // every exit path.
            Interlocked.Exchange(ref _audioReconfigurationActive, 1);
            bool committed = false;
            try
            {
                stop.ThrowIfCancellationRequested();
                Log("[Seamless] Switching audio capture; FFmpeg remains connected.");
                // The old capture is disposed before the new one opens, and the reset flag tells
                // audio readers that the source changed.
                DisposeActiveAudioCapture();
                // Signal audio readers that the source is being reset.
                Interlocked.Exchange(ref _audioResetRequested, 1);
                // Resets the last-audio time to the moment of the switch.
                _lastAudioMs = Environment.TickCount64;
                Dispatcher.UIThread.Post(() => SetAudioMeterVisual(0.0));

                // Restore the previous selection's app routing before the
                // replacement capture is opened, so a capture failure or
                // cancellation never leaves the old route bound.
                if (!await _audioRoutes.RestoreAsync().ConfigureAwait(false))
                    Log("[Seamless] Previous app output could not be restored; check Windows Volume Mixer.");

                stop.ThrowIfCancellationRequested();
                if (next.Mode == AudioMode.DesktopMix)
                {
                    if (!TryStartWasapiLoopbackAudio(next.AudioDeviceIndex, "Desktop mix",
                        out var mixFormat, out var mixRate, out var mixChannels))
                        throw new InvalidOperationException("Desktop audio endpoint could not be opened.");
                    // The device may change format between the probe and opening it.
                    // AssertInputFormat then throws AudioPipeFormatChangedException, which returns
                    // false below.
                    AssertInputFormat(mixFormat, mixRate, mixChannels);
                    await AttachChangedWasapiCaptureAsync(stop).ConfigureAwait(false);
                    // Non-app modes clear the captured app identity.
                    _capturedAppPid = 0; _capturedAppStartUtcTicks = 0;
                }
                else
                {
                    if (next.Mode == AudioMode.AppOnly)
                    {
                        if (next.RouteAppToSecondary)
                        {
                            // boundApp is set because this branch runs only in app-only mode,
                            // where it was resolved above. A routing error becomes an exception
                            // whose message names the app.
                            string? routeError = await TryApplySecondaryRoutingAsync(next, boundApp!, stop).ConfigureAwait(false);
                            if (routeError != null)
                                throw new InvalidOperationException(AudioRoutingManager.RouteFailureMessage(
                                    routeError, Path.GetFileNameWithoutExtension(boundApp!.ExecutableName), true));
                            stop.ThrowIfCancellationRequested();
                            if (!TryStartWasapiLoopbackAudio(next.SecondaryAudioDeviceIndex, "App-only routed audio",
                                out var routedFormat, out var routedRate, out var routedChannels))
                                throw new InvalidOperationException("Routed WASAPI capture could not be opened.");
                            AssertInputFormat(routedFormat, routedRate, routedChannels);
                            await AttachChangedWasapiCaptureAsync(stop).ConfigureAwait(false);
                        }
                        else
                        {
                            // Without routing, the app's own process audio is captured directly.
                            _procAudio = await ProcessLoopbackCapture.StartAsync(boundApp!.Pid, true, stop, Log).ConfigureAwait(false);
                            AttachChangedProcessCapture(_procAudio);
                        }
                        _capturedAppPid = boundApp!.Pid;
                        _capturedAppStartUtcTicks = boundApp.StartUtcTicks;
                        // The rebind counter restarts because the capture is now bound to this app
                        // instance.
                        _appRebindChecks = 0;
                    }
                    else
                    {
                        // Every mode other than desktop mix and app-only lands here and captures
                        // the VRChat process when it is running.
                        int vrchatPid = FindProcessId("VRChat");
                        if (vrchatPid > 0)
                        {
                            _procAudio = await ProcessLoopbackCapture.StartAsync(vrchatPid, false, stop, Log).ConfigureAwait(false);
                            AttachChangedProcessCapture(_procAudio);
                        }
                        else Log("[Seamless] VRChat not running; sending silence.");
                        _capturedAppPid = 0; _capturedAppStartUtcTicks = 0;
                    }
                }

                stop.ThrowIfCancellationRequested();
                // Set only after the final cancellation check, so the finally block keeps the new
                // capture only when the swap fully succeeded.
                committed = true;
                _activeStreamUi = next;
                _audioHotSwapFailed = false;
                Log($"[Seamless] Audio source updated: {next.Mode}. FFmpeg PID={encoder.Id} unchanged.");
                Dispatcher.UIThread.Post(() => SetReadyState(true));
                return true;
            }
            catch (OperationCanceledException)
            {
                Log("[Seamless] Audio reconfiguration cancelled.");
                return true;
            }
            catch (AudioPipeFormatChangedException)
            {
                Log("[Seamless] Audio device changed PCM format after probe; FFmpeg restart required.");
                return false;
            }
            catch (Exception ex)
            {
                // Any partially attached capture is torn down below; video
                // stays live.
                Log("[Seamless] Audio source failed; video stays live: " + ex.Message);
                _audioHotSwapFailed = true;
                // The failed selection is recorded as active, so comparing it with the same
                // selection later reports no audio change.
                _activeStreamUi = next;
                Dispatcher.UIThread.Post(() => ShowStatusNotice("Live, no audio", "#E9A94D",
                    "Audio is unavailable; the stream stays live without it. " + ex.Message));
                return true;
            }
            finally
            {
                // On every uncommitted exit the partial capture is torn down. Routing is restored
                // only while the stream is still running.
                if (!committed)
                {
                    DisposeActiveAudioCapture();
                    // Restore app routing unless the stream was cancelled.
                    if (!stop.IsCancellationRequested)
                        await _audioRoutes.RestoreAsync().ConfigureAwait(false);
                }
                Interlocked.Exchange(ref _audioReconfigurationActive, 0);
            }
        }

        /// <summary>
        /// Uses the same comparison as the check before the swap, so a format change between probe
        /// and open is reported.
        /// </summary>
        private void AssertInputFormat(string format, int rate, int channels)
        {
            if (!string.Equals(format, _activeAudioFormat, StringComparison.OrdinalIgnoreCase) ||
                rate != _activeAudioRate || channels != _activeAudioChannels)
                throw new AudioPipeFormatChangedException();
        }
        #endregion
    }
}
