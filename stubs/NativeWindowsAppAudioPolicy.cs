/*
 * Stand-in for the Windows per-app audio policy (IAudioPolicyConfig's persisted default endpoint)
 * that app routing calls. On a PulseAudio server an app's output is its sink inputs, so routing
 * moves every sink input of the process to the chosen sink, and the "DefaultRenderDevice" restore
 * moves them back to the default sink.
 */
using NAudio.CoreAudioApi;

namespace BraroLix;

internal static class NativeWindowsAppAudioPolicy
{
    internal static void Apply(string target, string device, int pid)
    {
        if (device == "DefaultRenderDevice")
            device = Pulse.Run("get-default-sink")?.Trim() ?? throw new InvalidOperationException("No sound server.");
        var inputs = Pulse.List("sink-inputs")
            .Where(input => Pulse.Property(input, "application.process.id") == pid.ToString())
            .Select(input => input.GetProperty("index").GetInt32().ToString()).ToArray();
        if (inputs.Length == 0)
            throw new AppAudioSessionMissingException($"{Path.GetFileName(target)} is not playing audio.");
        foreach (var input in inputs)
            if (Pulse.Run("move-sink-input", input, device) == null)
                throw new InvalidOperationException($"The sound server refused to move {Path.GetFileName(target)}.");
    }
}
