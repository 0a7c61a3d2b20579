/*
 * Stand-in for kernel32's Toolhelp process snapshot (CreateToolhelp32Snapshot, Process32FirstW,
 * Process32NextW, CloseHandle) that GetParentProcessIds calls. A snapshot is the list of running
 * processes read from /proc at the moment it is taken, with each one's parent from /proc/N/stat.
 */
using System.Runtime.InteropServices;

namespace BraroLix;

public partial class MainWindow
{
    private const uint TH32CS_SNAPPROCESS = 0x2;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint dwSize;
        public uint th32ProcessID;
        public uint th32ParentProcessID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    private static readonly Dictionary<IntPtr, (List<ProcessEntry32> Entries, int Next)> Snapshots = new();
    private static int _lastSnapshot;

    private static IntPtr CreateToolhelp32Snapshot(uint flags, uint processId)
    {
        var entries = LinuxProcesses.Read().Select(process => new ProcessEntry32
        {
            th32ProcessID = (uint)process.Pid,
            th32ParentProcessID = (uint)process.Parent,
            szExeFile = process.Name
        }).ToList();
        var handle = (IntPtr)Interlocked.Increment(ref _lastSnapshot);
        lock (Snapshots) Snapshots[handle] = (entries, 0);
        return handle;
    }

    private static bool Process32FirstW(IntPtr snapshot, ref ProcessEntry32 entry)
    {
        lock (Snapshots) Snapshots[snapshot] = (Snapshots[snapshot].Entries, 0);
        return Process32NextW(snapshot, ref entry);
    }

    private static bool Process32NextW(IntPtr snapshot, ref ProcessEntry32 entry)
    {
        lock (Snapshots)
        {
            var (entries, next) = Snapshots[snapshot];
            if (next >= entries.Count) return false;
            entry = entries[next] with { dwSize = entry.dwSize };
            Snapshots[snapshot] = (entries, next + 1);
            return true;
        }
    }

    private static bool CloseHandle(IntPtr handle)
    {
        lock (Snapshots) return Snapshots.Remove(handle);
    }
}

/// <summary>The running processes as /proc lists them: ID, parent ID and name.</summary>
internal static class LinuxProcesses
{
    internal static List<(int Pid, int Parent, string Name)> Read()
    {
        var processes = new List<(int, int, string)>();
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
            try
            {
                // "pid (comm) state ppid ...": the name may hold spaces, so fields are read after its ')'.
                var stat = File.ReadAllText(Path.Combine(dir, "stat"));
                var close = stat.LastIndexOf(')');
                processes.Add((pid, int.Parse(stat[(close + 2)..].Split(' ')[1]), stat[(stat.IndexOf('(') + 1)..close]));
            }
            catch (IOException) { }
        }
        return processes;
    }
}
