/*
 * Moves one process's audio output to a chosen render device and later puts it back on the default
 * device, through a runner that makes the native policy calls. AudioRoutingManager serializes SET
 * and RESTORE with a single-permit semaphore. SET tries the lock without waiting and reports
 * "busy" if it is held. RESTORE waits up to 500 ms and otherwise hands off to a background retry
 * loop. The recorded target, its PID and a generation counter bumped on each SET are the shared
 * state that lets a retry stop once a newer route replaces the one it was restoring.
 * AudioRouteProcessRunner runs each native call under a timeout, refuses new calls while an
 * earlier one still runs, and reports outcomes as string codes that RouteFailureMessage turns into
 * user text.
 */
using System.Diagnostics;

namespace BraroLix;

/// <summary>
/// Orchestrates the SET → RESTORE of one app's audio output. The lock still
/// serializes, but the restore's wait is bounded (a RESTORE can never sit behind an
/// in-flight SET for the SET's whole lifetime) and a RESTORE that cannot run is
/// retried in the background.
/// </summary>
internal sealed class AudioRoutingManager
{
    /// <summary>
    /// Built with the process runner and the PID-to-target resolver. WriteLog reads LocalLog from
    /// this instance, so setting it here redirects log lines from every manager and from the
    /// runner.
    /// </summary>
    public static AudioRoutingManager Instance { get; } =
        new(new AudioRouteProcessRunner(),
            AudioRoutingHelper.ResolveProcessTarget);

    /// <summary>
    /// Bound on waiting for a native SET; past it the runner reports "timeout_pending" while the
    /// call keeps running.
    /// </summary>
    private static readonly TimeSpan RouteTimeout = TimeSpan.FromMilliseconds(3500);
    /// <summary>
    /// Bound on waiting for a native RESTORE, shorter than the SET bound.
    /// </summary>
    private static readonly TimeSpan RestoreTimeout = TimeSpan.FromMilliseconds(1500);
    // The wait is bounded under our control so a restore can never sit behind a
    // wedged SET for its whole lifetime.
    private static readonly TimeSpan RestoreWait = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Codes meaning an earlier native call may still be running; they get the wait-and-retry
    /// wording instead of the generic refusal.
    /// </summary>
    private static readonly HashSet<string> StillBusyCodes = new() { "busy", "timeout_pending", "termination_failed" };

    /// <summary>
    /// When set, receives every log line. The file fallback below is only a safety
    /// net for unset early use.
    /// </summary>
    public Action<string>? LocalLog { get; set; }

    /// <summary>
    /// Also returned by the runner when the policy throws AppAudioSessionMissingException.
    /// </summary>
    internal const string NoAudioSessionCode = "no_audio_session";
    // Two kinds of failure get their own wording; the rest share one clear message.
    //  - "no_audio_session"      → the app has not played sound yet: guide
    //                               play-then-retry, and offer the direct fallback.
    //  - "busy"/"timeout_pending"/"termination_failed"
    //                              → offer the honest retriable nudge: a previous
    //                               audio change is still finishing.
    //  - default                 → straightforward "it failed; retry or fall back."
    internal static string RouteFailureMessage(string? failureCode, string appName, bool live = false)
    {
        // A blank name becomes a generic phrase so the message still reads as a sentence; "
        // Player " becomes "Player".
        string safeAppName = string.IsNullOrWhiteSpace(appName) ? "the selected app" : appName.Trim();
        // live selects the wording for a stream that is already running, where retrying means
        // changing the setting or restarting.
        string retryAction = live ? "change the audio setting again, or stop and start the stream" : "press Start again";
        string fallback = "turn off \"Send app audio to another device\" to capture the app directly";
        if (failureCode == NoAudioSessionCode)
            return $"Windows can't send {safeAppName} to another device until it has played sound. " +
                   $"Play something in {safeAppName}, then {retryAction}. Or {fallback}.";
        // A null code falls through to the generic message, as do "error", "cancelled" and
        // "native_policy_failed".
        if (failureCode is not null && StillBusyCodes.Contains(failureCode))
            return $"Belrevan is still finishing the previous audio change. Wait a moment, then {retryAction}.";
        return $"Windows refused to send {safeAppName} to the other device. To try again, " +
               $"{retryAction}. Or {fallback}.";
    }

    /// <summary>
    /// Injected through the internal constructor; Instance uses AudioRouteProcessRunner.
    /// </summary>
    private readonly IAudioRouteRunner _runner;
    /// <summary>
    /// Turns the PID into the target string sent to the runner and remembered for RESTORE.
    /// </summary>
    private readonly Func<int, string> _resolveTarget;
    private readonly TimeSpan _retryDelay;
    private readonly int _retryAttempts;
    /// <summary>
    /// One permit: at most one SET, RESTORE or retry attempt touches the routed state at a time.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);
    /// <summary>
    /// Non-null while an app may still be redirected. It is cleared only after a successful
    /// RESTORE, so it stays set after a failed SET and a later restore still runs.
    /// </summary>
    private string? _routedProcess;
    /// <summary>
    /// Paired with _routedProcess and passed to the runner as originalPid.
    /// </summary>
    private int _routedPid;
    /// <summary>
    /// Incremented on every SET; a retry loop quits once this no longer matches the generation it
    /// was given.
    /// </summary>
    private long _routeGeneration;
    /// <summary>
    /// 1 while a retry loop runs; swapped atomically so a second loop cannot start.
    /// </summary>
    private int _retryRunning;
    /// <summary>
    /// Generation the running loop should restore. A later ScheduleRetry overwrites it, so the
    /// existing loop adopts the newest value.
    /// </summary>
    private long _retryGeneration;
    /// <summary>
    /// Counts ScheduleRetry calls, so a loop that is leaving can tell that a retry was asked for
    /// after it last looked.
    /// </summary>
    private long _retryRequests;

    // Awaitable handle to the background RESTORE retry, so callers and tests can
    // observe its completion; production callers simply fire and forget. Always
    // non-null; completes immediately when no retry is pending.
    internal Task RetryTask { get; private set; } = Task.CompletedTask;

    internal AudioRoutingManager(
        IAudioRouteRunner runner,
        Func<int, string> resolveTarget,
        TimeSpan? retryDelay = null,
        int retryAttempts = 15)
    {
        _runner = runner;
        _resolveTarget = resolveTarget;
        // With the defaults, 15 attempts 2 s apart give about 30 s of background retrying before
        // giving up.
        _retryDelay = retryDelay ?? TimeSpan.FromSeconds(2);
        _retryAttempts = retryAttempts;
    }

    /// <summary>
    /// Volatile because RestoreAsync reads it outside the lock.
    /// </summary>
    internal string? RoutedProcess => Volatile.Read(ref _routedProcess);

    /// <summary>
    /// Every exception is swallowed, so a log failure cannot disturb routing.
    /// </summary>
    internal static void WriteLog(string message)
    {
        try
        {
            // Prefer the configured sink; otherwise fall back to a local log file.
            var sink = Instance.LocalLog;
            if (sink is not null)
            {
                sink(message);
                return;
            }
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belrevan");
            Directory.CreateDirectory(dir);
            // Only this file path scrubs the message; a configured sink receives it unchanged.
            File.AppendAllText(
                Path.Combine(dir, "audio-routing.log"),
                $"[{DateTimeOffset.Now:O}] {PrivacyScrub.ForLocalLog(message)}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics must never affect the stream path.
        }
    }

    /// <summary>Starts routing one already-resolved process. Non-blocking.</summary>
    public async Task<bool> RouteAsync(int pid, string endpoint, CancellationToken cancellationToken)
        => await RouteWithReasonAsync(pid, endpoint, cancellationToken).ConfigureAwait(false) is null;

    /// <summary>
    /// Acquires the route lock without waiting and then routes exactly the supplied
    /// PID. Returns null on success, otherwise a failure code.
    /// </summary>
    public async Task<string?> RouteWithReasonAsync(int pid, string endpoint, CancellationToken cancellationToken)
    {
        // A zero timeout means SET never queues: a held lock returns "busy" at once.
        if (!await _operation.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            WriteLog("[AudioRoute] SET skipped: another operation is still running.");
            return "busy";
        }
        try
        {
            // An empty endpoint fails before any state changes.
            if (string.IsNullOrWhiteSpace(endpoint)) return "error";
            // Bumping the generation makes any pending retry for the previous route exit without
            // acting. It is bumped before the previous route is undone, so a RESTORE that timed out
            // behind this SET retries for the route this SET records.
            Interlocked.Increment(ref _routeGeneration);
            // A previous route must be undone first. If that restore fails, the new SET is refused
            // and the old route stays recorded.
            if (_routedProcess is not null && !await RestoreCurrentAsync().ConfigureAwait(false)) return "error";

            // The target is recorded before the native call, so a SET that fails or times out can
            // still be restored later.
            var target = _resolveTarget(pid);
            _routedPid = pid;
            Volatile.Write(ref _routedProcess, target);

            var route = await _runner.RunAsync(endpoint, target, "SET", RouteTimeout, cancellationToken, pid).ConfigureAwait(false);
            if (!route.Success)
            {
                WriteLog("[AudioRoute] SET failed (" + route.Code + "). The app stays recorded so Stop resets it to the Windows default.");
                // An empty code maps to "error". Otherwise codes such as "timeout_pending" or
                // "no_audio_session" pass through to RouteFailureMessage.
                return string.IsNullOrEmpty(route.Code) ? "error" : route.Code;
            }
            WriteLog("[AudioRoute] Native per-app routing active.");
            return null;
        }
        catch (OperationCanceledException)
        {
            WriteLog("[AudioRoute] SET cancelled.");
            return "cancelled";
        }
        catch (Exception ex)
        {
            // Logs only the exception type and HRESULT, not its message.
            WriteLog($"[AudioRoute] SET error: {ex.GetType().Name} (0x{ex.HResult:X8}).");
            return "error";
        }
        finally { _operation.Release(); }
    }

    /// <summary>Restores the current app immediately. No-op when no app is routed.</summary>
    public async Task<bool> RestoreAsync()
    {
        // Lock-free fast path: when nothing is routed, there is nothing to wait for.
        if (RoutedProcess is null) return true;
        // Waits at most 500 ms. On timeout it schedules a retry for the current generation and
        // returns false instead of blocking the caller.
        if (!await _operation.WaitAsync(RestoreWait).ConfigureAwait(false))
        {
            WriteLog("[AudioRoute] RESTORE delayed: a routing call is still running; retrying in the background.");
            ScheduleRetry(Interlocked.Read(ref _routeGeneration));
            return false;
        }
        // The generation is read under the lock, so any retry is tied to exactly this route.
        var generation = Interlocked.Read(ref _routeGeneration);
        bool restored;
        try
        {
            restored = await RestoreCurrentAsync().ConfigureAwait(false);
        }
        finally { _operation.Release(); }
        // The retry is scheduled after the lock is released; its first attempt runs only after
        // _retryDelay.
        if (!restored) ScheduleRetry(generation);
        return restored;
    }

    /// <summary>
    /// The caller must hold _operation. It sends RESTORE to the fixed device "DefaultRenderDevice"
    /// with no cancellation token, so a stop cannot abort it part-way. Target and PID are cleared
    /// only on success; on failure they stay set so a retry or the next SET tries again.
    /// </summary>
    private async Task<bool> RestoreCurrentAsync()
    {
        var target = _routedProcess;
        if (target is null) return true;
        var restore = await _runner.RunAsync(
            "DefaultRenderDevice",
            target,
            "RESTORE",
            RestoreTimeout,
            CancellationToken.None,
            _routedPid).ConfigureAwait(false);
        if (!restore.Success)
        {
            WriteLog("[AudioRoute] RESTORE failed (" + restore.Code + "). Will retry; if it keeps failing, reset the application's output in the Windows Volume Mixer.");
            return false;
        }
        Volatile.Write(ref _routedProcess, null);
        _routedPid = 0;
        return true;
    }

    // Fire-and-forget restore retries for a RESTORE that lost the lock or failed.
    // Each attempt waits, skips while another operation holds the lock, and stops
    // once a newer route has superseded the one being restored.
    private void ScheduleRetry(long generation)
    {
        // The generation is stored before the running check, so an already running loop picks it
        // up.
        Interlocked.Exchange(ref _retryGeneration, generation);
        Interlocked.Increment(ref _retryRequests);
        // A loop is already running; it will use the generation just stored.
        if (Interlocked.Exchange(ref _retryRunning, 1) == 1) return;
        RetryTask = Task.Run(async () =>
        {
            var seenRequests = Interlocked.Read(ref _retryRequests);
            try
            {
                // Each attempt sleeps first, so with the defaults the first retry comes 2 s after
                // scheduling.
                for (var attempt = 0; attempt < _retryAttempts; attempt++)
                {
                    await Task.Delay(_retryDelay).ConfigureAwait(false);
                    // A held lock costs that attempt; it is not waited for.
                    if (!await _operation.WaitAsync(0).ConfigureAwait(false)) continue; // Start/Stop busy; try again
                    try
                    {
                        seenRequests = Interlocked.Read(ref _retryRequests);
                        // Exits without acting if nothing is routed any more or a SET happened
                        // since scheduling. For example, scheduled at generation 3, a new Start
                        // bumps it to 4 and the loop leaves the new route alone.
                        if (_routedProcess is null ||
                            Interlocked.Read(ref _routeGeneration) != Interlocked.Read(ref _retryGeneration)) return;
                        if (await RestoreCurrentAsync().ConfigureAwait(false))
                        {
                            WriteLog("[AudioRoute] RESTORE succeeded on retry.");
                            return;
                        }
                    }
                    finally { _operation.Release(); }
                }

                // Reached after every attempt was skipped or failed.
                WriteLog("[AudioRoute] RESTORE gave up. Reset the application's output in the Windows Volume Mixer.");
            }
            catch (Exception ex)
            {
                WriteLog("[AudioRoute] RESTORE retry error: " + ex.GetType().Name + ".");
            }
            finally
            {
                Volatile.Write(ref _retryRunning, 0);
                // A retry asked for after the loop last looked found the flag still set; it runs now.
                if (Interlocked.Read(ref _retryRequests) != seenRequests) ScheduleRetry(Interlocked.Read(ref _retryGeneration));
            }
        });
    }
}

/// <summary>
/// Process-level routing through the native Windows app-audio policy. Each call
/// runs on a background task under a bounded wait, and no new call starts while a
/// previous one is still running.
/// </summary>
internal sealed class AudioRouteProcessRunner : IAudioRouteRunner
{
    // A native call that may have outlived its bounded wait.
    private Task? _pending;

    /// <summary>
    /// Maps each outcome to a code. "success" when the call finishes in time. "timeout_pending"
    /// when it outlives the timeout. "termination_failed" when the wait is cancelled or an earlier
    /// call still runs. "cancelled", "no_audio_session" or "native_policy_failed" otherwise. An
    /// overrunning task stays in _pending and blocks later calls until it finishes.
    /// </summary>
    public async Task<AudioRouteResult> RunAsync(
        string device,
        string target,
        string operation,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        int originalPid = 0)
    {
        var stopwatch = Stopwatch.StartNew();
        // Every result is logged. TimedOut is set only for the timeout codes, and ExitCode is
        // always null here.
        AudioRouteResult Result(string code)
        {
            var route = new AudioRouteResult(
                code == "success",
                code is "timeout" or "timeout_pending",
                null,
                stopwatch.ElapsedMilliseconds,
                code);
            AudioRoutingManager.WriteLog(
                $"[AudioRoute] Native {operation} all result={code}, duration={route.ElapsedMilliseconds} ms.");
            return route;
        }

        try
        {
            // A previous SET/RESTORE can outlive its bounded UI wait inside the
            // native transaction. Never start another native call over it.
            var pending = _pending;
            // An earlier call that outlived its wait is still inside the native transaction, so no
            // new call starts.
            if (pending is not null && !pending.IsCompleted) return Result("termination_failed");
            pending = _pending;
            // Awaiting a finished pending task observes any exception it ended with before the
            // slot is cleared.
            if (pending is not null && pending.IsCompleted)
            {
                try { await _pending.ConfigureAwait(false); }
                catch { /* already logged and converted */ }
                _pending = null;
            }

            // Cancellation before the native call starts surfaces as "cancelled" through the catch
            // below.
            cancellationToken.ThrowIfCancellationRequested();
            // Runs the blocking native call on a pool thread; note the argument order is target,
            // device, PID.
            var work = Task.Run(() =>
                NativeWindowsAppAudioPolicy.Apply(target, device, originalPid));
            // Stored before waiting, so a timeout leaves it in place for the next call to check.
            _pending = work;
            // A cancelled delay completes without throwing inside WhenAny, so cancellation during
            // the wait becomes "termination_failed" rather than "cancelled".
            if (await Task.WhenAny(work, Task.Delay(timeout, cancellationToken)).ConfigureAwait(false) != work)
                return Result(cancellationToken.IsCancellationRequested
                    ? "termination_failed"
                    : "timeout_pending");

            // Rethrows any native exception into the catches below.
            await work.ConfigureAwait(false);
            _pending = null;
            return Result("success");
        }
        catch (OperationCanceledException)
        {
            return Result("cancelled");
        }
        catch (AppAudioSessionMissingException)
        {
            _pending = null;
            return Result(AudioRoutingManager.NoAudioSessionCode);
        }
        catch (Exception exception)
        {
            AudioRoutingManager.WriteLog(
                $"[AudioRoute] Native {operation} failed ({exception.GetType().Name}, HRESULT=0x{exception.HResult:X8}).");
            // _pending keeps the faulted task here; the next call observes it and clears it.
            return Result("native_policy_failed");
        }
    }
}

/// <summary>
/// The process runner always passes null for ExitCode.
/// </summary>
internal sealed record AudioRouteResult(
    bool Success,
    bool TimedOut,
    int? ExitCode,
    long ElapsedMilliseconds,
    string Code);
