/*
 * The seam between AudioRoutingManager and the process that applies a route.
 */
namespace BraroLix;

/// <summary>
/// Runs one routing call (SET or RESTORE) for a process against an output device.
/// </summary>
internal interface IAudioRouteRunner
{
    Task<AudioRouteResult> RunAsync(
        string device,
        string target,
        string operation,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        int originalPid = 0);
}
