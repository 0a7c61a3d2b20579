/*
 * Finds the processes that can be picked as an app audio source and keeps the stream bound to the
 * right one. ScanAppProcesses builds the picker list from titled windows, a VRChat special case
 * and browser roots that own active audio. ChooseAppAudioTarget matches the selected item to a
 * live process, using the Toolhelp parent map and the active WASAPI session PIDs for multi-process
 * browsers. CheckAndRefreshAppAudio, driven by the refresh timer, compares that choice with the
 * captured PID. After a repeated mismatch it reselects the item silently and asks for a soft
 * restart. A process is identified by PID, executable name and UTC start ticks, where 0 ticks
 * means unknown.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;


namespace BraroLix;

public partial class MainWindow
{
    /// <summary>
    /// Two items are the same process when the PID and the executable name (compared
    /// case-insensitively) match and the start times agree. A start time of 0 on either side counts
    /// as unknown and skips that check. Example: PID 4120 chrome.exe with 0 ticks matches PID 4120
    /// chrome.exe with any ticks, but two known, different tick values do not match, which
    /// separates a reused PID.
    /// </summary>
    private static bool SameAppProcess(AppItem? a, AppItem? b)
    {
        return a != null && b != null && a.Pid == b.Pid &&
               string.Equals(a.ExecutableName, b.ExecutableName, StringComparison.OrdinalIgnoreCase) &&
               (a.StartUtcTicks == 0 || b.StartUtcTicks == 0 || a.StartUtcTicks == b.StartUtcTicks);
    }
    /// <summary>
    /// Checks that a live process still has this PID, the same exe name and, when it is known, the
    /// same start time. A missing process or any access error counts as not current.
    /// </summary>
    private static bool IsCurrentAppProcess(AppItem app)
    {
        try
        {
            using var process = Process.GetProcessById(app.Pid);
            if (process.HasExited || !string.Equals(process.ProcessName + ".exe", app.ExecutableName, StringComparison.OrdinalIgnoreCase)) return false;
            if (app.StartUtcTicks != 0 && process.StartTime.ToUniversalTime().Ticks != app.StartUtcTicks) return false;
            return true;
        }
        catch { return false; }
    }
    private static List<AppItem> ScanAppProcesses()
    {
        var windowed = new List<AppItem>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // Processes without a main window handle are skipped. Exceptions are caught per
                // process, so one exited or inaccessible process does not end the scan.
                if (p.HasExited || p.MainWindowHandle == IntPtr.Zero) continue;
                var title = (p.MainWindowTitle ?? "").Trim();
                // Prefer real visible app windows. Ignore hidden/background helper processes.
                if (title.Length == 0) continue;
                var display = $"{p.ProcessName} — {Trim(title, 70)}";
                windowed.Add(new AppItem(p.Id, display, p.ProcessName + ".exe", ProcessStartTicks(p)));
            }
            catch { }
            finally { p.Dispose(); }
        }

        // VRChat can run fullscreen/borderless and may briefly show no useful main-window title.
        // Keep that special case even though normal apps are primarily window/audio matched.
        try
        {
            // Added with a fixed label, and only when its PID is not already listed from the
            // window pass.
            foreach (var p in Process.GetProcessesByName("VRChat"))
            {
                try
                {
                    if (!p.HasExited && !windowed.Any(a => a.Pid == p.Id))
                        windowed.Add(new AppItem(p.Id, "VRChat", "VRChat.exe", ProcessStartTicks(p)));
                }
                catch { }
                finally { p.Dispose(); }
            }
        }
        catch { }
        // Chromium/Firefox browsers do not belong in the main-window list: their
        // actual audio usually comes from a child process. Add the browser root
        // only when an active audio session is inside that root's process tree.
        try
        {
            // One Toolhelp snapshot of the parent map serves every audio PID in this loop.
            var parents = GetParentProcessIds();
            foreach (var audioPid in GetActiveAudioProcessIds())
            {
                try
                {
                    using var audioProcess = Process.GetProcessById(audioPid);
                    var executable = audioProcess.ProcessName + ".exe";
                    if (!IsMultiProcessBrowser(executable)) continue;

                    var rootPid = audioPid;
                    // Walks up from the audio PID while the parent has the same executable name,
                    // for at most 48 steps. It stops at a PID of 0, a self-parent, a missing entry
                    // or a parent it cannot open. Example: chrome.exe 900 has parent chrome.exe
                    // 880, whose parent is explorer.exe, so the root is 880.
                    for (var depth = 0; depth < 48 && parents.TryGetValue(rootPid, out var parentPid) && parentPid > 0 && parentPid != rootPid; depth++)
                    {
                        try
                        {
                            using var parent = Process.GetProcessById(parentPid);
                            if (!string.Equals(parent.ProcessName + ".exe", executable, StringComparison.OrdinalIgnoreCase)) break;
                            rootPid = parentPid;
                        }
                        catch { break; }
                    }

                    // A root that is already listed, for example from the window pass, is not
                    // added twice.
                    if (windowed.Any(a => a.Pid == rootPid)) continue;
                    using var root = Process.GetProcessById(rootPid);
                    if (root.HasExited) continue;
                    windowed.Add(new AppItem(rootPid, root.ProcessName + " — active audio (background)", executable, ProcessStartTicks(root)));
                }
                catch { }
            }
        }
        catch { }
        // Keep unique display labels, but include PID when duplicate titles/processes exist
        var ordered = new List<AppItem>();
        // Labels are grouped case-insensitively and the groups are sorted alphabetically. Within a
        // group the newest start time comes first, then the higher PID. The PID is appended only
        // when a group has more than one entry, e.g. two "notepad — Untitled" items become
        // "notepad — Untitled (PID 7312)" and "notepad — Untitled (PID 5120)".
        foreach (var group in windowed.GroupBy(a => a.Display, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            var byLaunch = group.OrderByDescending(a => a.StartUtcTicks).ThenByDescending(a => a.Pid).ToList();
            foreach (var app in byLaunch)
            {
                var display = byLaunch.Count > 1 ? $"{app.Display} (PID {app.Pid})" : app.Display;
                ordered.Add(app with { Display = display });
            }
        }
        return ordered;
    }
    /// <summary>
    /// Reading StartTime can throw, for example for a process this user cannot open. In that case 0
    /// is returned, which SameAppProcess and IsCurrentAppProcess treat as unknown.
    /// </summary>
    private static long ProcessStartTicks(Process p)
    {
        try { return p.StartTime.ToUniversalTime().Ticks; } catch { return 0; }
    }
    /// <summary>
    /// Compares against a fixed list of six browser executables in lower case; null gives false.
    /// </summary>
    private static bool IsMultiProcessBrowser(string? executableName)
    {
        var name = executableName?.ToLowerInvariant();
        return name == "chrome.exe" || name == "msedge.exe" || name == "brave.exe" ||
               name == "firefox.exe" || name == "opera.exe" || name == "vivaldi.exe";
    }
    /// <summary>
    /// Candidates are listed items with the same executable that are still live. For a non-browser
    /// the result is the exact match, then the selected item if allowSelectedFallback is set and it
    /// is still live, then the newest candidate, and finally null.
    /// </summary>
    private static AppItem? ChooseAppAudioTarget(AppItem selected, IReadOnlyList<AppItem> discovered, bool allowSelectedFallback)
    {
        // Use current handle-backed windows only. This avoids continuing to target
        // the final frame of a just-closed player/browser after its Windows session
        // has gone away.
        var candidates = discovered
            .Where(a => string.Equals(a.ExecutableName, selected.ExecutableName, StringComparison.OrdinalIgnoreCase))
            .Where(IsCurrentAppProcess)
            .ToList();
        var exact = candidates.FirstOrDefault(a => SameAppProcess(a, selected));

        // Most playback targets are single-process. Do not start chasing unrelated
        // same-named processes such as a separate NVIDIA Broadcast instance.
        if (!IsMultiProcessBrowser(selected.ExecutableName))
            return exact ?? (allowSelectedFallback && IsCurrentAppProcess(selected) ? selected : null) ?? candidates.OrderByDescending(a => a.StartUtcTicks).FirstOrDefault();

        // Chromium/Firefox media commonly runs in a renderer/child process instead
        // of the PID for the visible window. Choose the current browser process with
        // an active audio session inside its process tree.
        var audioPids = GetActiveAudioProcessIds();
        // For browsers, each candidate is scored by how many active audio PIDs lie in its process
        // tree, and candidates scoring zero are dropped. The exact match is returned whenever it
        // scored, even with fewer sessions; otherwise the most sessions wins, then the newest
        // start. Example: exact window 200 with 1 session beats window 100 with 2, and without 200
        // scoring, 100 wins. With no scored candidate the code falls through to the non-browser
        // rule.
        if (audioPids.Count > 0 && candidates.Count > 0)
        {
            var parents = GetParentProcessIds();
            var scored = candidates
                .Select(app => new
                {
                    App = app,
                    ActiveSessions = audioPids.Count(pid => IsInProcessTree(pid, app.Pid, parents))
                })
                .Where(c => c.ActiveSessions > 0)
                .OrderByDescending(c => c.ActiveSessions)
                // If both exact and another child share audio, keep the exact page/window stable.
                .ThenByDescending(c => exact != null && SameAppProcess(c.App, exact))
                .ThenByDescending(c => c.App.StartUtcTicks)
                .ToList();
            if (scored.Count > 0) return scored.FirstOrDefault(c => exact != null && SameAppProcess(c.App, exact))?.App ?? scored[0].App;
        }
        // Keep the exact window stable until audio appears again.
        return exact ?? (allowSelectedFallback && IsCurrentAppProcess(selected) ? selected : null) ?? candidates.OrderByDescending(a => a.StartUtcTicks).FirstOrDefault();
    }
    /// <summary>
    /// Collects the PIDs of sessions in the Active state on every active render endpoint. A failure
    /// on one device or session skips only that item, so the set may be partial or empty.
    /// </summary>
    private static HashSet<int> GetActiveAudioProcessIds()
    {
        var result = new HashSet<int>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                using (device)
                {
                    try
                    {
                        var sessions = device.AudioSessionManager.Sessions;
                        for (var i = 0; i < sessions.Count; i++)
                        {
                            try
                            {
                                var session = sessions[i];
                                if (session.State != AudioSessionState.AudioSessionStateActive) continue;
                                // GetProcessID is unsigned, so it is cast unchecked to int, and
                                // only positive values are kept.
                                var pid = unchecked((int)session.GetProcessID);
                                if (pid > 0) result.Add(pid);
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }
        return result;
    }
    /// <summary>
    /// Walks from child to parent for up to 48 steps and returns true once it reaches rootPid, so a
    /// childPid equal to rootPid is true at once. A missing parent entry, a self-parent or a PID of
    /// 0 ends the walk with false.
    /// </summary>
    private static bool IsInProcessTree(int childPid, int rootPid, IReadOnlyDictionary<int, int> parents)
    {
        var current = childPid;
        for (var depth = 0; depth < 48 && current > 0; depth++)
        {
            if (current == rootPid) return true;
            if (!parents.TryGetValue(current, out var parentPid) || parentPid == current) return false;
            current = parentPid;
        }
        return false;
    }
    /// <summary>
    /// Builds a map from each PID to its parent PID using a Toolhelp process snapshot. An invalid
    /// handle or a failed first read gives an empty map.
    /// </summary>
    private static Dictionary<int, int> GetParentProcessIds()
    {
        var parents = new Dictionary<int, int>();
        var snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        if (snapshot == IntPtr.Zero || snapshot == new IntPtr(-1)) return parents;
        try
        {
            // The Win32 API requires dwSize to hold the structure size before Process32FirstW is
            // called.
            var entry = new ProcessEntry32 { dwSize = (uint)Marshal.SizeOf<ProcessEntry32>() };
            if (!Process32FirstW(snapshot, ref entry)) return parents;
            do { parents[(int)entry.th32ProcessID] = (int)entry.th32ParentProcessID; }
            while (Process32NextW(snapshot, ref entry));
        }
        finally { CloseHandle(snapshot); }
        return parents;
    }
    /// <summary>
    /// Returns early while the window is closing, when the audio mode is not SelectedApp, or while
    /// the app drop-down is open. After the list refresh, rebinding is checked only when a stream
    /// process is running, secondary routing is off and a PID has been captured.
    /// </summary>
    private void CheckAndRefreshAppAudio()
    {
        if (_closeInProgress || Math.Max(0, AudioModeCombo.SelectedIndex) != (int)AudioMode.AppOnly || AppCombo.IsDropDownOpen) return;
        RefreshApps(false);
        if (!IsStreamProcessRunning() || RouteSecondaryCheck.IsChecked == true || _capturedAppPid <= 0) return;
        if (AppCombo.SelectedItem is not AppItem selected) return;
        var preferred = ChooseAppAudioTarget(selected, _apps, true);
        if (preferred == null) return;
        // Do not rebind off a NEW short-lived activation helper such as a browser
        // --type=gpu/renderer process unless Windows still reports audio there.
        if (preferred.Pid == _capturedAppPid && (_capturedAppStartUtcTicks == 0 || preferred.StartUtcTicks == _capturedAppStartUtcTicks))
        {
            // The preferred process is the captured one, so the mismatch count is cleared. If the
            // combo shows a different item for that process, the selection moves to the matching
            // list entry without a restart.
            _appRebindChecks = 0;
            if (!SameAppProcess(selected, preferred))
            {
                var replacement = _apps.FirstOrDefault(a => SameAppProcess(a, preferred));
                if (replacement != null)
                {
                    // _refreshingAppList makes the AppCombo selection handler skip its soft
                    // restart. The counter is incremented and decremented in try/finally, so it
                    // returns to its earlier value even if the assignment throws.
                    _refreshingAppList = true;
                    _preferenceUpdatesSuppressed++;
                    try { AppCombo.SelectedItem = replacement; }
                    finally
                    {
                        _preferenceUpdatesSuppressed--;
                        _refreshingAppList = false;
                    }
                }
            }
            return;
        }
        // Require the candidate to remain valid for two checks before restarting.
        _appRebindChecks++;
        // The counter is cleared only when the captured process is preferred again. A restart
        // therefore comes on the second mismatched check, one timer interval after the first.
        if (_appRebindChecks < 2) return;
        _appRebindChecks = 0;
        var replacementApp = _apps.FirstOrDefault(a => SameAppProcess(a, preferred));
        if (replacementApp != null)
        {
            _refreshingAppList = true;
            _preferenceUpdatesSuppressed++;
            try { AppCombo.SelectedItem = replacementApp; }
            finally
            {
                _preferenceUpdatesSuppressed--;
                _refreshingAppList = false;
            }
        }
        // The restart is requested even when no list entry matches the preferred process.
        RequestSoftRestart("App audio moved to another process…");
    }
}
