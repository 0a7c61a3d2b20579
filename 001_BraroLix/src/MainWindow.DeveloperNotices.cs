/*
 * Declares the developer-notice state: a cancellation source created with the window and a notice
 * kind that starts as "info".
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Win32;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;
using Vortice.Direct3D11;
using Vortice.DXGI;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wasapi;
using NAudio.Wasapi.CoreAudioApi;
using Windows.Storage.Streams;
using Windows.Storage;
using SkColor = System.Drawing.Color;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.CompilerServices;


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
