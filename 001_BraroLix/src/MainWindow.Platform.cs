/*
 * Copies the monitor, duplication device, audio mode, app, output device, secondary routing and
 * GPU encoder selections into one UiSnapshot. The reads run on the UI thread through
 * Dispatcher.UIThread.InvokeAsync, and the record is returned to the awaiting caller.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using WinRT;
using Avalonia.Controls;
using Avalonia.Threading;
using Vortice.Direct3D11;
using Vortice.DXGI;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wasapi;
using NAudio.Wasapi.CoreAudioApi;


namespace BraroLix;

public partial class MainWindow
{
    /// <summary>
    /// Runs on UI thread. Reads everything the checkpoint builder needs so the
    /// worker task never touches Avalonia controls.
    /// </summary>
    private async Task<UiSnapshot> CaptureUiSnapshotAsync()
    {
        return await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var selectedMonitor = MonitorCombo.SelectedItem as MonitorItem;
            // The combo position picks an entry in _monitors, and that entry's Index is used. An
            // out-of-range selection gives monitor index 0.
            var monitorIndex = MonitorCombo.SelectedIndex >= 0 && MonitorCombo.SelectedIndex < _monitors.Count
                ? _monitors[MonitorCombo.SelectedIndex].Index
                : 0;
            // Missing selections fall back to the "fallback" label, an empty endpoint id and audio
            // mode 0, because Math.Max turns -1 into 0. The validity flag needs a MonitorItem
            // selection and an Index that lies within the range of _monitors.
            return new UiSnapshot(
                _streamKey,
                MonitorCombo.SelectedIndex,
                selectedMonitor?.Display ?? "fallback",
                monitorIndex,
                selectedMonitor != null && monitorIndex >= 0 && monitorIndex < _monitors.Count,
                DupCombo.SelectedIndex >= 0 && DupCombo.SelectedIndex < _renderDevices.Count
                    ? _renderDevices[DupCombo.SelectedIndex].endpointId
                    : "",
                Math.Max(0, AudioModeCombo.SelectedIndex),
                AppCombo.SelectedItem as AppItem,
                AudioDeviceCombo.SelectedItem as AudioDeviceItem,
                RouteSecondaryCheck.IsChecked == true,
                SecondaryAudioDeviceCombo.SelectedItem as AudioDeviceItem,
                SelectedGpuEncoderChoice());
        });
    }
}
