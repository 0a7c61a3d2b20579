/*
 * Copies the stream selections into one UiSnapshot through Snap(). The reads run on the UI thread through
 * Dispatcher.UIThread.InvokeAsync, and the record is returned to the awaiting caller.
 */
using Avalonia.Threading;


namespace BraroLix;

public partial class MainWindow
{
    /// <summary>
    /// Runs Snap on the UI thread. Reads everything a stream start or restart needs, so their
    /// work off the UI thread never touches Avalonia controls.
    /// </summary>
    private async Task<UiSnapshot> CaptureUiSnapshotAsync()
    {
        return await Dispatcher.UIThread.InvokeAsync(Snap);
    }
}
