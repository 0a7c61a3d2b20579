/*
 * Copies the stream selections into one UiSnapshot through Snap(). The reads run on the UI thread through
 * Dispatcher.UIThread.InvokeAsync, and the record is returned to the awaiting caller.
 */
using Avalonia.Threading;


namespace BraroLix;

public partial class MainWindow
{
    /// <summary>
    /// Runs on UI thread. Reads everything the checkpoint builder needs so the
    /// worker task never touches Avalonia controls.
    /// </summary>
    private async Task<UiSnapshot> CaptureUiSnapshotAsync()
    {
        return await Dispatcher.UIThread.InvokeAsync(Snap);
    }
}
