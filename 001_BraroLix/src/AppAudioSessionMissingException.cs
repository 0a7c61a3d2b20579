namespace BraroLix;

/// <summary>Thrown when the app to route has no audio session on any output yet.</summary>
internal sealed class AppAudioSessionMissingException(string message) : Exception(message);
