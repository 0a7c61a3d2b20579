/*
 * Copies the stream selections into one UiSnapshot through Snap(). The reads run on the UI thread through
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
        return await Dispatcher.UIThread.InvokeAsync(Snap);
    }
}
