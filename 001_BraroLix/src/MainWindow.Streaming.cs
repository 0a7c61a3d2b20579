/*
 * Declares three fields for the last ffmpeg frame, speed and FPS. The frame starts at -1 and both
 * rates start at NaN, which compares unequal to every number, itself included.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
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
    private int _lastFfmpegFrame = -1;
    private double _lastFfmpegSpeed = double.NaN;
    private double _lastFfmpegFps = double.NaN;
}
