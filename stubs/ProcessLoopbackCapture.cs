/*
 * Stand-in, off Windows, for ProcessLoopbackCapture (Windows process loopback through
 * ActivateAudioInterfaceAsync and IAudioClient, which only Windows has). It records PulseAudio
 * streams with parec --monitor-stream, as 48 kHz stereo s16le like the Windows capture.
 * With includeProcessTree it records the target process's own stream (or one of its child
 * processes'). Without it, as the Windows exclusion mode, it records the stream of every other
 * process, on any output, and mixes them every 10 ms; it looks for new streams every 250 ms, so
 * an app that starts playing later is heard too. It raises DataAvailable for each read or mix, and
 * Error once if recording (or, when excluding, the sound server) ends while it was wanted.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using NAudio.CoreAudioApi;

namespace BraroLix;

public sealed class ProcessLoopbackCapture : IDisposable
{
    private const int ChunkBytes = 1920; // 10 ms of 48 kHz stereo s16le
    private const int MostPendingBytes = ChunkBytes * 10;
    private readonly Dictionary<string, (Process Parec, List<byte> Pending)> _streams = [];
    private readonly Action<string>? _log;
    private volatile bool _running = true;

    public event Action<byte[]>? DataAvailable;
    public event Action<string>? Error;
    public string FfmpegSampleFormat => "s16le";
    public int SampleRate => 48000;
    public int Channels => 2;

    private ProcessLoopbackCapture(string sinkInput, Action<string>? log)
    {
        _log = log;
        Follow(sinkInput, data => DataAvailable?.Invoke(data), () => { if (_running) Error?.Invoke("The app's audio stream ended."); });
    }

    private ProcessLoopbackCapture(int excludedPid, Action<string>? log)
    {
        _log = log;
        // Looking for streams starts pactl, so it runs beside the mix rather than in its 10 ms beat.
        var scanning = new Thread(() =>
        {
            while (_running && FollowStreams(excludedPid)) Thread.Sleep(250);
            if (_running) Error?.Invoke("The sound server ended.");
        }) { IsBackground = true };
        scanning.Start();
        new Thread(() => Mix(scanning)) { IsBackground = true }.Start();
    }

    public static async Task<ProcessLoopbackCapture> StartAsync(
        int targetPid, bool includeProcessTree, CancellationToken ct, Action<string>? log = null)
    {
        ct.ThrowIfCancellationRequested();
        if (!includeProcessTree) return await Task.FromResult(new ProcessLoopbackCapture(targetPid, log));
        var pids = ProcessTree(targetPid);
        var input = Pulse.List("sink-inputs").FirstOrDefault(i =>
            int.TryParse(Pulse.Property(i, "application.process.id"), out var pid) && pids.Contains(pid));
        if (input.ValueKind == JsonValueKind.Undefined)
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

    /// <summary>Records one stream on its own thread until it ends or Stop kills it; with no deliver, keeps what it reads for the mix.</summary>
    private void Follow(string sinkInput, Action<byte[]>? deliver, Action? ended = null)
    {
        var start = new ProcessStartInfo("parec") { RedirectStandardOutput = true };
        foreach (var arg in new[] { "--monitor-stream=" + sinkInput, "--raw", "--format=s16le", "--rate=48000", "--channels=2", "--latency-msec=10" })
            start.ArgumentList.Add(arg);
        var parec = Process.Start(start)!;
        _log?.Invoke($"[AppLoopback] Recording PulseAudio stream {sinkInput}.");
        var pending = new List<byte>();
        _streams[sinkInput] = (parec, pending);
        new Thread(() =>
        {
            var buffer = new byte[ChunkBytes];
            int read;
            try
            {
                while ((read = parec.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0)
                    if (deliver is not null) deliver(buffer[..read]);
                    // At most 100 ms waits for the mix; older sound is dropped, a whole frame at a time.
                    else lock (_streams) { pending.AddRange(buffer[..read]); if (pending.Count > MostPendingBytes) pending.RemoveRange(0, (pending.Count - MostPendingBytes + 3) & ~3); }
            }
            // Stop may kill parec before the first read or during one that is waiting.
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
            lock (_streams) _streams.Remove(sinkInput);
            parec.Dispose();
            ended?.Invoke();
        }) { IsBackground = true }.Start();
    }

    /// <summary>Sends the mix of the streams being recorded in real time, while streams are still looked for.</summary>
    private void Mix(Thread scanning)
    {
        var clock = Stopwatch.StartNew();
        for (long chunks = 0; _running && scanning.IsAlive;)
        {
            if (chunks * 10 > clock.ElapsedMilliseconds) { Thread.Sleep(2); continue; }
            var mix = new int[ChunkBytes / 2];
            lock (_streams)
                // A stream with less than a chunk waiting sits this one out, so it keeps a chunk in hand after.
                foreach (var (_, pending) in _streams.Values.Where(s => s.Pending.Count >= ChunkBytes))
                {
                    var samples = MemoryMarshal.Cast<byte, short>(CollectionsMarshal.AsSpan(pending)[..ChunkBytes]);
                    for (var i = 0; i < mix.Length; i++) mix[i] += samples[i];
                    pending.RemoveRange(0, ChunkBytes);
                }
            var chunk = new byte[ChunkBytes];
            for (var i = 0; i < mix.Length; i++) BitConverter.TryWriteBytes(chunk.AsSpan(i * 2), (short)Math.Clamp(mix[i], short.MinValue, short.MaxValue));
            chunks++;
            DataAvailable?.Invoke(chunk);
        }
    }

    /// <summary>Starts recording streams that are new and played outside the excluded tree; false when the sound server is gone.</summary>
    private bool FollowStreams(int excludedPid)
    {
        if (Pulse.Run("-f", "json", "list", "sink-inputs") is not { } json) return false;
        var excluded = ProcessTree(excludedPid);
        foreach (var input in JsonDocument.Parse(json).RootElement.EnumerateArray())
        {
            var index = input.GetProperty("index").GetInt32().ToString();
            if (!int.TryParse(Pulse.Property(input, "application.process.id"), out var pid) || excluded.Contains(pid)) continue;
            lock (_streams)
            {
                if (!_running || _streams.ContainsKey(index)) continue;
                Follow(index, null);
            }
        }
        return true;
    }

    public void Stop()
    {
        _running = false;
        lock (_streams)
            foreach (var (parec, _) in _streams.Values)
                try { parec.Kill(); } catch (InvalidOperationException) { }
    }

    public void Dispose() => Stop();
}
