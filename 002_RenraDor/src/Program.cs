/*
 * The updater's entry point. "--check" reads the update manifest and, when it names a newer
 * version than "--current", opens MainWindow with the offer. PrepareUpdateAsync downloads the
 * package with progress, checks its size and SHA-256 against the manifest and unpacks it into a
 * staging folder. StartApply hands the staged files to a second updater process ("--apply"),
 * which waits for the app to exit, copies the files over the app's folder and starts the app
 * again. Any failure is written to the log and shown in MainWindow's failure mode.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace RenraDor;

internal sealed record UpdateManifest(string Version, string? Notes, string Url, string Sha256, long Size);

internal sealed record UpdateOffer(
    string AppId, string DisplayName, string CurrentVersion, UpdateManifest Manifest, string AppExe, int ParentPid);

internal sealed record PreparedUpdate(string StagingDirectory, string AppExe, int ParentPid, string AppId, string DisplayName);

internal static class Program
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    [STAThread]
    public static int Main(string[] args)
    {
        var options = ParseArguments(args);
        string appId = options.GetValueOrDefault("app-id", "app");
        string displayName = options.GetValueOrDefault("app-name", appId);
        try
        {
            if (options.ContainsKey("apply"))
            {
                ApplyUpdate(options["apply"], options["app-exe"], int.Parse(options["parent-pid"]));
                return 0;
            }
            var offer = CheckAsync(options).GetAwaiter().GetResult();
            if (offer is null) return 0;
            App.Run(() => new MainWindow(offer));
            return 0;
        }
        catch (Exception error)
        {
            var logPath = LogPath(appId);
            Log(appId, error.ToString());
            App.Run(() => new MainWindow(displayName, error.Message, logPath));
            return 1;
        }
    }

    internal static Dictionary<string, string> ParseArguments(IReadOnlyList<string> args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Count; i++)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal)) continue;
            bool hasValue = i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal);
            options[args[i][2..]] = hasValue ? args[++i] : string.Empty;
        }
        return options;
    }

    /// <summary>Returns an offer only when the manifest's version is newer than the current one.</summary>
    internal static async Task<UpdateOffer?> CheckAsync(IReadOnlyDictionary<string, string> options)
    {
        var manifest = await Http.GetFromJsonAsync<UpdateManifest>(options["manifest"])
            ?? throw new InvalidDataException("The update manifest is empty.");
        if (!Version.TryParse(manifest.Version, out var offered))
            throw new InvalidDataException($"The update manifest names no valid version ({manifest.Version}).");
        if (Version.TryParse(options.GetValueOrDefault("current"), out var current) && offered <= current)
            return null;
        string appId = options.GetValueOrDefault("app-id", "app");
        return new UpdateOffer(
            appId,
            options.GetValueOrDefault("app-name", appId),
            options.GetValueOrDefault("current", "unknown"),
            manifest,
            options["app-exe"],
            int.Parse(options["parent-pid"]));
    }

    internal static async Task<PreparedUpdate> PrepareUpdateAsync(
        UpdateManifest manifest, string appExe, int parentPid, string appId, string displayName, IProgress<int> progress)
    {
        var work = Path.Combine(Path.GetTempPath(), appId + "-update-" + manifest.Version);
        if (Directory.Exists(work)) Directory.Delete(work, true);
        Directory.CreateDirectory(work);
        var package = Path.Combine(work, "package.zip");

        using (var response = await Http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(package);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                hash.AppendData(buffer, 0, read);
                received += read;
                if (manifest.Size > 0) progress.Report((int)Math.Min(99, received * 100 / manifest.Size));
            }
            progress.Report(100);

            if (manifest.Size > 0 && received != manifest.Size)
                throw new InvalidDataException($"The package is {received} bytes; the manifest says {manifest.Size}.");
            if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The package does not match the manifest's SHA-256.");
        }

        var staging = Path.Combine(work, "staging");
        ZipFile.ExtractToDirectory(package, staging);
        Log(appId, $"Prepared {manifest.Version} in {staging}.");
        return new PreparedUpdate(staging, appExe, parentPid, appId, displayName);
    }

    /// <summary>Starts the updater again in apply mode; it waits for the app to exit.</summary>
    internal static void StartApply(PreparedUpdate prepared)
    {
        var start = new ProcessStartInfo { FileName = Environment.ProcessPath!, UseShellExecute = false };
        foreach (var arg in new[] { "--apply", prepared.StagingDirectory, "--app-exe", prepared.AppExe,
                     "--parent-pid", prepared.ParentPid.ToString(), "--app-id", prepared.AppId, "--app-name", prepared.DisplayName })
            start.ArgumentList.Add(arg);
        Process.Start(start);
    }

    internal static void ApplyUpdate(string staging, string appExe, int parentPid)
    {
        WaitForExit(parentPid);
        var appDir = Path.GetDirectoryName(Path.GetFullPath(appExe))!;
        foreach (var file in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(appDir, Path.GetRelativePath(staging, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // A replaced file keeps its mode off Windows, so the app stays executable.
            UnixFileMode? mode = !OperatingSystem.IsWindows() && File.Exists(target) ? File.GetUnixFileMode(target) : null;
            // The new file is written beside the old one and renamed over it, which replaces even a
            // running file (this updater's own) and a link rather than the file it points to.
            var incoming = target + ".update";
            File.Copy(file, incoming, overwrite: true);
            if (mode is { } keep && !OperatingSystem.IsWindows()) File.SetUnixFileMode(incoming, keep);
            File.Move(incoming, target, overwrite: true);
        }
        Process.Start(new ProcessStartInfo { FileName = appExe, WorkingDirectory = appDir, UseShellExecute = false });
    }

    private static void WaitForExit(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            if (!process.WaitForExit(TimeSpan.FromMinutes(2)))
                throw new TimeoutException("The app did not close for the update.");
        }
        catch (ArgumentException) { } // already gone
    }

    private static string LogPath(string appId) => Path.Combine(Path.GetTempPath(), appId + "-updater.log");

    private static void Log(string appId, string line)
    {
        try { File.AppendAllText(LogPath(appId), $"{DateTime.UtcNow:O} {line}{Environment.NewLine}"); } catch { }
    }
}
