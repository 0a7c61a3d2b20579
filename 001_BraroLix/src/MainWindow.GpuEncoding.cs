/*
 * Declares the cache of GPU encoder probe results, keyed by probe key.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Win32;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.DCommon;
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
    /// Holds at most one GpuEncoderProbe per GpuEncoderProbeKey. Assigning through the indexer
    /// replaces an existing entry, while Add with an existing key throws.
    /// </summary>
    private readonly Dictionary<GpuEncoderProbeKey, GpuEncoderProbe> _gpuEncoderProbes = new();
}
