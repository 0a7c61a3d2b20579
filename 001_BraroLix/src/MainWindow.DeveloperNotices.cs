/*
 * Declares the developer-notice state: a cancellation source created with the window and a notice
 * kind that starts as "info".
 */

namespace BraroLix;

public partial class MainWindow
{
    /// <summary>
    /// Readonly, so one source serves the window's whole lifetime, and once cancelled it cannot be
    /// reset.
    /// </summary>
    private readonly CancellationTokenSource _developerNoticeCancellation = new();
    private string _developerNoticeKind = "info";
}
