/*
 * Sets a 20-second publish timeout and a reconnect backoff of 1, 2 and 4 seconds after 0, 1 and 2
 * attempts made. From 3 attempts on, ReconnectDelay returns null.
 */
namespace BraroLix;

/// <summary>
/// Timing limits for recovering a stream: the publish timeout and the
/// reconnect backoff.
/// </summary>
internal static class StreamRecovery
{
    internal static readonly TimeSpan PublishTimeout = TimeSpan.FromSeconds(20);

    /// <summary>The number of reconnect attempts before giving up.</summary>
    internal const int MaxReconnectAttempts = 3;

    /// <summary>
    /// Backoff before the next attempt, or null once the budget is spent.
    /// The delay doubles with each attempt and has no jitter.
    /// </summary>
    internal static TimeSpan? ReconnectDelay(int attemptsMade) =>
        attemptsMade >= MaxReconnectAttempts ? null : TimeSpan.FromSeconds(1 << attemptsMade);
}
