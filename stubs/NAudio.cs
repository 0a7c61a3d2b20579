/*
 * Stand-in for the parts of NAudio's WASAPI layer that Belrevan calls (MMDeviceEnumerator,
 * MMDevice and its audio sessions, WasapiLoopbackCapture, WaveFormat). WASAPI is Windows-only, so
 * this one works over a PulseAudio sound server: playback devices are its sinks, a device's audio
 * sessions are the sink inputs playing to it, and loopback capture reads the sink's monitor with
 * parec as 48 kHz stereo float. Without a sound server the device list is empty.
 */
using System.Diagnostics;
using System.Text.Json;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace NAudio.CoreAudioApi.Interfaces { internal interface IPulseAudio; }
namespace NAudio.Wasapi { internal interface IPulseAudio; }
namespace NAudio.Wasapi.CoreAudioApi { internal interface IPulseAudio; }
namespace NAudio.Wave.SampleProviders { internal interface IPulseAudio; }

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }
    public enum Role { Console, Multimedia, Communications }
    [Flags] public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }
    public enum AudioSessionState { AudioSessionStateInactive, AudioSessionStateActive, AudioSessionStateExpired }
    public enum CaptureState { Stopped, Starting, Capturing, Stopping }

    internal static class Pulse
    {
        /// <summary>Runs pactl and returns its output, or null when there is no pactl or no server.</summary>
        internal static string? Run(params string[] args)
        {
            try
            {
                var start = new ProcessStartInfo("pactl") { RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var arg in args) start.ArgumentList.Add(arg);
                using var process = Process.Start(start)!;
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0 ? output : null;
            }
            catch (System.ComponentModel.Win32Exception) { return null; }
        }

        internal static JsonElement[] List(string what) =>
            Run("-f", "json", "list", what) is { } json ? JsonDocument.Parse(json).RootElement.EnumerateArray().ToArray() : [];

        internal static string Property(JsonElement item, string name) =>
            item.GetProperty("properties").TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
    }

    public sealed class MMDeviceEnumerator : IDisposable
    {
        /// <summary>
        /// Ignores the state argument and gives no devices for Capture, unlike NAudio, which lists
        /// capture endpoints too and keeps only those in the asked state.
        /// </summary>
        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow flow, DeviceState state) =>
            flow == DataFlow.Capture ? [] : Pulse.List("sinks").Select(sink =>
                new MMDevice(sink.GetProperty("name").GetString()!, sink.GetProperty("description").GetString()!)).ToArray();

        public MMDevice GetDevice(string id) =>
            EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).FirstOrDefault(device => device.ID == id)
            ?? throw new InvalidOperationException($"Audio device {id} not found.");

        /// <summary>
        /// Ignores flow and role and always returns the default sink, whereas NAudio returns the
        /// default endpoint for the given flow and role.
        /// </summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow flow, Role role) =>
            GetDevice(Pulse.Run("get-default-sink")?.Trim() ?? throw new InvalidOperationException("No sound server."));

        public void Dispose() { }
    }

    public sealed class MMDevice(string id, string friendlyName) : IDisposable
    {
        public string ID { get; } = id;
        public string FriendlyName { get; } = friendlyName;
        public AudioSessionManager AudioSessionManager => new(ID);
        public void Dispose() { }
    }

    public sealed class AudioSessionManager(string sink)
    {
        /// <summary>The sink inputs playing to this sink, each with the process that owns it.</summary>
        public SessionCollection Sessions
        {
            get
            {
                var sinks = Pulse.List("sinks").ToDictionary(s => s.GetProperty("index").GetInt32(), s => s.GetProperty("name").GetString());
                return new(Pulse.List("sink-inputs")
                    .Where(input => sinks.GetValueOrDefault(input.GetProperty("sink").GetInt32()) == sink)
                    .Select(input => new AudioSessionControl(
                        uint.TryParse(Pulse.Property(input, "application.process.id"), out var pid) ? pid : 0,
                        input.GetProperty("corked").GetBoolean() ? AudioSessionState.AudioSessionStateInactive : AudioSessionState.AudioSessionStateActive))
                    .ToArray());
            }
        }
    }

    public sealed class SessionCollection(AudioSessionControl[] sessions)
    {
        public int Count => sessions.Length;
        public AudioSessionControl this[int index] => sessions[index];
    }

    public sealed class AudioSessionControl(uint processId, AudioSessionState state)
    {
        public uint GetProcessID => processId;
        public AudioSessionState State => state;
    }

}

namespace NAudio.Wave
{
    using NAudio.CoreAudioApi;

    /// <summary>Reads the device's monitor through parec, 10 ms at a time.</summary>
    public sealed class WasapiLoopbackCapture(MMDevice device) : IDisposable
    {
        private Process? _parec;
        /// <summary>
        /// Fixed at 48 kHz stereo 32-bit float to match the parec arguments below, whereas NAudio's
        /// loopback capture takes the device's own mix format.
        /// </summary>
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        public CaptureState CaptureState { get; private set; }
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void StartRecording()
        {
            CaptureState = CaptureState.Starting;
            var start = new ProcessStartInfo("parec") { RedirectStandardOutput = true };
            foreach (var arg in new[] { "-d", device.ID + ".monitor", "--raw", "--format=float32le", "--rate=48000", "--channels=2", "--latency-msec=10" })
                start.ArgumentList.Add(arg);
            _parec = Process.Start(start)!;
            var output = _parec.StandardOutput.BaseStream;
            CaptureState = CaptureState.Capturing;
            new Thread(() =>
            {
                var buffer = new byte[3840];
                Exception? error = null;
                try
                {
                    int read;
                    while ((read = output.Read(buffer, 0, buffer.Length)) > 0) DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, read));
                }
                catch (Exception ex) { error = ex; }
                if (CaptureState == CaptureState.Capturing && error == null) error = new IOException("The sound server ended the capture.");
                CaptureState = CaptureState.Stopped;
                RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
            }) { IsBackground = true }.Start();
        }

        public void StopRecording()
        {
            CaptureState = CaptureState.Stopping;
            try { _parec?.Kill(); } catch (InvalidOperationException) { }
        }

        public void Dispose()
        {
            StopRecording();
            _parec?.Dispose();
        }
    }
    public enum WaveFormatEncoding { Pcm = 1, IeeeFloat = 3 }

    public class WaveFormat(int rate, int bits, int channels, WaveFormatEncoding encoding = WaveFormatEncoding.Pcm)
    {
        public WaveFormatEncoding Encoding { get; } = encoding;
        public int SampleRate { get; } = rate;
        public int BitsPerSample { get; } = bits;
        public int Channels { get; } = channels;
        public static WaveFormat CreateIeeeFloatWaveFormat(int rate, int channels) => new(rate, 32, channels, WaveFormatEncoding.IeeeFloat);
    }

    public sealed class WaveInEventArgs(byte[] buffer, int bytes) : EventArgs
    {
        public byte[] Buffer { get; } = buffer;
        public int BytesRecorded { get; } = bytes;
    }

    public sealed class StoppedEventArgs(Exception? exception = null) : EventArgs
    {
        public Exception? Exception { get; } = exception;
    }
}
