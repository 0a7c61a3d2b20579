/*
 * Stand-in for the Windows job object that ffmpeg is placed in (kernel32 CreateJobObject with
 * JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE). Linux has no job objects, so this keeps the processes it
 * is given and kills any that still run when it is disposed.
 */
using System.Diagnostics;

namespace BraroLix;

internal sealed class JobObject : IDisposable
{
    private readonly List<Process> _processes = new();

    public void AddProcess(Process process) => _processes.Add(process);

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        }
        _processes.Clear();
    }
}
