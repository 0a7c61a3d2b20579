/*
 * Lists attached monitors: user32 enumerates the displays, and each one is queried for its bounds,
 * primary flag and device name, which go into a list of records.
 */
using System.Runtime.InteropServices;

namespace BraroLix;
public static class WinCapture
{
    /// <summary>
    /// Sequential layout with the Auto charset matches the Unicode MONITORINFOEX that
    /// GetMonitorInfo fills, with the 32-character device name stored inline.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    private struct RECT { public int left, top, right, bottom; }

    private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor,
        ref RECT lprcMonitor, IntPtr dwData);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip,
        MonitorEnumProc lpfnEnum, IntPtr dwData);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);

    public static List<MonitorInfo> GetMonitors()
    {
        var _result = new List<MonitorInfo>();

        // The callback runs once per monitor before EnumDisplayMonitors returns, so the list is
        // complete afterward; returning true keeps the enumeration going.
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr hMonitor, IntPtr _, ref RECT _, IntPtr __) =>
        {
            // cbSize set to the extended struct's size tells GetMonitorInfo to fill the form that
            // includes szDevice.
            var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            // A monitor whose info query fails is left out of the list.
            if (GetMonitorInfo(hMonitor, ref mi))
            {
                int x = mi.rcMonitor.left;
                int y = mi.rcMonitor.top;
                // Bounds are in virtual-screen coordinates: a monitor left of the primary with
                // left -1920 and right 0 gives X -1920 and W 1920.
                int w = mi.rcMonitor.right - mi.rcMonitor.left;
                int h = mi.rcMonitor.bottom - mi.rcMonitor.top;
                bool primary = (mi.dwFlags & 1) != 0; // MONITORINFOF_PRIMARY = 0x1

                _result.Add(new MonitorInfo(mi.szDevice, x, y, w, h, primary));
            }
            return true; // continue
        }, IntPtr.Zero);

        return _result;
    }

    public readonly record struct MonitorInfo(string DeviceName, int X, int Y, int W, int H, bool IsPrimary);
}
