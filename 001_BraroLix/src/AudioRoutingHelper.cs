/*
 * Looks up what app-output routing needs: the executable that a process ID runs, which is the
 * name routing records and later restores, and the ID of the default playback device.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace BraroLix;

internal static class AudioRoutingHelper
{
    /// <summary>The process's executable path, or its name when the path cannot be read.</summary>
    internal static string ResolveProcessTarget(int pid)
    {
        using var process = Process.GetProcessById(pid);
        try { return process.MainModule?.FileName ?? process.ProcessName; }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { return process.ProcessName; }
    }

    internal static bool TryGetDefaultRenderDeviceId(out string? id)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            id = device.ID;
            return true;
        }
        catch (Exception)
        {
            id = null;
            return false;
        }
    }
}
