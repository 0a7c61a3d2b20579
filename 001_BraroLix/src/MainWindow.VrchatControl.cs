/*
 * Declares the VRChat control token, which starts as an empty string.
 */
using Avalonia.Threading;


namespace BraroLix;

public partial class MainWindow
{
    /// <summary>
    /// A mutable field, not readonly, so code in any part of MainWindow can replace it.
    /// </summary>
    private string _vrchatControlToken = "";
}

/*
 * VRChat control, a Standard feature: while the box is ticked a pairing code is issued and
 * VRChat's log folder (BELREVAN_VRCHAT_LOG_DIR, else VRChat's own) is followed for command lines
 * carrying that code; each command read is written to the log.
 */
public partial class MainWindow
{
    private CancellationTokenSource? _vrchatControlCts;

    private static string VrchatLogDirectory => Environment.GetEnvironmentVariable("BELREVAN_VRCHAT_LOG_DIR") is { Length: > 0 } dir
        ? dir
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "VRChat", "VRChat");

    private void InitializeVrchatControl()
    {
        VrchatControlCheck.IsCheckedChanged += (_, _) =>
        {
            StopVrchatControl();
            if (VrchatControlCheck.IsChecked != true || !HasStandardLicense) return;
            _vrchatControlToken = VrchatControlProtocol.NewToken();
            Log($"VRChat control pairing code: {_vrchatControlToken}");
            _vrchatControlCts = new CancellationTokenSource();
            _ = FollowVrchatLogAsync(_vrchatControlToken, _vrchatControlCts.Token);
        };
    }

    private void StopVrchatControl()
    {
        _vrchatControlCts?.Cancel();
        _vrchatControlCts = null;
        _vrchatControlToken = "";
    }

    private async Task FollowVrchatLogAsync(string token, CancellationToken ct)
    {
        string? path = null;
        long offset = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var newest = Directory.Exists(VrchatLogDirectory)
                    ? new DirectoryInfo(VrchatLogDirectory).GetFiles("output_log*.txt").MaxBy(file => file.LastWriteTimeUtc)
                    : null;
                if (newest != null && newest.FullName != path) (path, offset) = (newest.FullName, newest.Length);
                if (path != null && new FileInfo(path).Length > offset)
                {
                    using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                    reader.BaseStream.Seek(offset, SeekOrigin.Begin);
                    var text = await reader.ReadToEndAsync(ct);
                    offset = reader.BaseStream.Position;
                    foreach (var line in text.Split('\n'))
                        if (VrchatControlProtocol.Parse(line, token) is { } command)
                            Dispatcher.UIThread.Post(() => Log($"[VRChat] {command.Kind} {command.X:0.###} {command.Y:0.###} {command.ScrollDirection} {command.Key}{(command.Character == '\0' ? "" : command.Character)}".TrimEnd()));
                }
                await Task.Delay(250, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException ex) { Log("VRChat log could not be read: " + ex.Message); }
    }
}
