/*
 * Declares the stream key, generated when the window is created, and a gate that admits one holder
 * at a time.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Threading;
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
    private string _streamKey = StreamLinks.NewKey();
    /// <summary>
    /// With an initial count of 1 and a maximum of 1, only one holder at a time gets past Wait or
    /// WaitAsync.
    /// </summary>
    private readonly SemaphoreSlim _streamGate = new(1, 1);
}
