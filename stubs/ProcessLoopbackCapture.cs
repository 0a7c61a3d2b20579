/*
 * Stand-in, off Windows, for ProcessLoopbackCapture (Windows process loopback through
 * ActivateAudioInterfaceAsync and IAudioClient, which only Windows has). It records the target
 * process's own PulseAudio stream (or, with includeProcessTree, one of its child processes') with
 * parec --monitor-stream, as 48 kHz stereo s16le like the Windows capture, and raises DataAvailable
 * for each read and Error once if recording ends while it was wanted.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace BraroLix;

public sealed class ProcessLoopbackCapture : IDisposable
{
    private readonly Process _parec;
    private volatile bool _running = true;

    public event Action<byte[]>? DataAvailable;
    public event Action<string>? Error;
    public string FfmpegSampleFormat => "s16le";
    public int SampleRate => 48000;
    public int Channels => 2;

    private ProcessLoopbackCapture(string sinkInput, Action<string>? log)
    {
        var start = new ProcessStartInfo("parec") { RedirectStandardOutput = true };
        foreach (var arg in new[] { "--monitor-stream=" + sinkInput, "--raw", "--format=s16le", "--rate=48000", "--channels=2", "--latency-msec=10" })
            start.ArgumentList.Add(arg);
        _parec = Process.Start(start)!;
        log?.Invoke($"[AppLoopback] Recording PulseAudio stream {sinkInput}.");
        new Thread(Read) { IsBackground = true }.Start();
    }

    public static async Task<ProcessLoopbackCapture> StartAsync(
        int targetPid, bool includeProcessTree, CancellationToken ct, Action<string>? log = null)
    {
        ct.ThrowIfCancellationRequested();
        var pids = includeProcessTree ? ProcessTree(targetPid) : [targetPid];
        var input = Pulse.List("sink-inputs").FirstOrDefault(i =>
            int.TryParse(Pulse.Property(i, "application.process.id"), out var pid) && pids.Contains(pid));
        if (input.ValueKind == System.Text.Json.JsonValueKind.Undefined)
            throw new AppAudioSessionMissingException($"Process {targetPid} is not playing audio.");
        return await Task.FromResult(new ProcessLoopbackCapture(input.GetProperty("index").GetInt32().ToString(), log));
    }

    /// <summary>The process and every process below it.</summary>
    private static HashSet<int> ProcessTree(int root)
    {
        var processes = LinuxProcesses.Read();
        var tree = new HashSet<int> { root };
        for (var grown = true; grown;)
        {
            grown = false;
            foreach (var (pid, parent, _) in processes)
                if (tree.Contains(parent) && tree.Add(pid)) grown = true;
        }
        return tree;
    }

    private void Read()
    {
        var buffer = new byte[1920];
        int read;
        try
        {
            while ((read = _parec.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0) DataAvailable?.Invoke(buffer[..read]);
        }
        // Dispose may come before the first read or end one that is waiting.
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        if (_running) Error?.Invoke("The app's audio stream ended.");
    }

    public void Stop()
    {
        _running = false;
        try { _parec.Kill(); } catch (InvalidOperationException) { }
    }

    public void Dispose()
    {
        Stop();
        _parec.Dispose();
    }
}
