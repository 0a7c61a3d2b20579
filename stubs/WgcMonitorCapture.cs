/*
 * Stand-in for Windows Graphics Capture of one monitor (GraphicsCaptureItem, Direct3D11 frame
 * pool). It reads the same pixels from the X server in DISPLAY (the Xvfb screen here) through
 * libX11's XGetImage. A monitor handle is the X screen number plus one, the handle that the
 * user32 stand-in (user32.c) hands out.
 */
using System.Runtime.InteropServices;

namespace BraroLix;

internal sealed class WgcMonitorCapture : IDisposable
{
    private const string X11 = "libX11.so.6";
    private const int ZPixmap = 2;

    [DllImport(X11)] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport(X11)] private static extern int XCloseDisplay(IntPtr display);
    [DllImport(X11)] private static extern IntPtr XRootWindow(IntPtr display, int screen);
    [DllImport(X11)] private static extern int XDisplayWidth(IntPtr display, int screen);
    [DllImport(X11)] private static extern int XDisplayHeight(IntPtr display, int screen);
    [DllImport(X11)] private static extern IntPtr XGetImage(IntPtr display, IntPtr drawable, int x, int y, uint width, uint height, ulong planeMask, int format);
    [DllImport(X11)] private static extern int XDestroyImage(IntPtr image);

    /// <summary>The leading fields of Xlib's XImage.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XImage
    {
        public int width, height, xoffset, format;
        public IntPtr data;
        public int byte_order, bitmap_unit, bitmap_bit_order, bitmap_pad, depth, bytes_per_line, bits_per_pixel;
    }

    private readonly IntPtr _display;
    private readonly int _screen;
    private readonly object _gate = new();

    public int Width { get; }
    public int Height { get; }

    public WgcMonitorCapture(IntPtr monitor)
    {
        _display = XOpenDisplay(IntPtr.Zero);
        if (_display == IntPtr.Zero) throw new InvalidOperationException("No X display to capture (DISPLAY is not set).");
        _screen = Math.Max(0, (int)monitor - 1);
        Width = XDisplayWidth(_display, _screen);
        Height = XDisplayHeight(_display, _screen);
    }

    /// <summary>Grabs the screen now and fits it into one BGRA frame of the given layout.</summary>
    public unsafe void CopyLatestFrame(BgraFrameLayout layout, Span<byte> destination)
    {
        lock (_gate)
        {
            IntPtr image = XGetImage(_display, XRootWindow(_display, _screen), 0, 0, (uint)Width, (uint)Height, ulong.MaxValue, ZPixmap);
            if (image == IntPtr.Zero) throw new IOException("XGetImage failed.");
            try
            {
                var info = Marshal.PtrToStructure<XImage>(image);
                if (info.bits_per_pixel != 32) throw new IOException($"Unsupported X image depth {info.bits_per_pixel}.");
                var source = new ReadOnlySpan<byte>((void*)info.data, info.bytes_per_line * info.height);
                layout.CopyFrom(source, info.bytes_per_line, info.width, info.height, destination);
            }
            finally { XDestroyImage(image); }
        }
    }

    public void Dispose()
    {
        lock (_gate) XCloseDisplay(_display);
    }
}
