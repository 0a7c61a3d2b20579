/*
 * user32 members that GetHMonitor calls.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace BraroLix;

public partial class MainWindow : Window
{
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(POINT pt, uint dwFlags);
}
