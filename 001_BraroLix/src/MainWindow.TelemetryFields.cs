/*
 * Declares two fields: a telemetry token that starts as an empty string and a TCP retransmission
 * baseline that starts at -1, below any count.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Controls;
using Vortice.Direct3D11;
using Vortice.DXGI;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wasapi.CoreAudioApi;


namespace BraroLix;

public partial class MainWindow
{
    private string _telemetryToken = "";
    private long _streamTcpRetransBaseline = -1;
}
