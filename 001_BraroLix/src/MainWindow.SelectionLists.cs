/*
 * Declares the lists and timer shared by device, monitor and app selection.
 */
using Avalonia.Threading;


namespace BraroLix;

public partial class MainWindow
{
    /// <summary>
    /// Runs parallel to AudioDeviceCombo and SecondaryAudioDeviceCombo: their SelectedIndex picks an
    /// endpoint id from this list.
    /// </summary>
    private readonly List<(string Id, string display)> _renderDevices = new();
    private readonly List<WinCapture.MonitorInfo> _monitors = new();
    private readonly List<AppItem> _apps = new();
    /// <summary>
    /// Fires every 5 seconds on the UI thread. The constructor hooks it to CheckAndRefreshAppAudio
    /// and starts it.
    /// </summary>
    private readonly DispatcherTimer _appRefreshTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    private byte[] _silenceChunk = Array.Empty<byte>();
}
