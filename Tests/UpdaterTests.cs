using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using RenraDor;
using Xunit;

/// <summary>RenraDor's update flow against a local HTTP listener serving a manifest and a package.</summary>
public class UpdaterTests
{
    private static (string Url, HttpListener Listener) Serve(Dictionary<string, byte[]> files)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                if (files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                    await context.Response.OutputStream.WriteAsync(body);
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        return ($"http://127.0.0.1:{port}", listener);
    }

    private static byte[] Package(string name, string content)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(content);
        return memory.ToArray();
    }

    [Fact]
    public async Task CheckOffersOnlyANewerVersionFromTheCommandLine()
    {
        var manifest = "{\"version\":\"1.2.0\",\"notes\":\"Fixes\",\"url\":\"x\",\"sha256\":\"00\",\"size\":1}"u8.ToArray();
        var (url, listener) = Serve(new() { ["/manifest.json"] = manifest });
        using var _ = listener;
        string[] args = ["--check", "--app-id", "belrevan", "--app-name", "Belrevan", "--manifest", url + "/manifest.json",
            "--current", "1.1.9", "--app-exe", "/opt/app/BraroLix", "--parent-pid", "42"];
        var offer = await Program.CheckAsync(Program.ParseArguments(args));
        Assert.NotNull(offer);
        Assert.Equal(("Belrevan", "1.1.9", "1.2.0", "Fixes", 42), (offer.DisplayName, offer.CurrentVersion, offer.Manifest.Version, offer.Manifest.Notes, offer.ParentPid));
        args[8] = "1.2.0";
        Assert.Null(await Program.CheckAsync(Program.ParseArguments(args)));
    }

    [Fact]
    public async Task PrepareDownloadsWithProgressAndStagesThePackage()
    {
        var package = Package("BraroLix.txt", "new build");
        var (url, listener) = Serve(new() { ["/package.zip"] = package });
        using var _ = listener;
        var manifest = new UpdateManifest("9.0.1", null, url + "/package.zip", Convert.ToHexString(SHA256.HashData(package)), package.Length);
        var reports = new List<int>();
        var prepared = await Program.PrepareUpdateAsync(manifest, "/opt/app/BraroLix", 42, "test-prepare", "Belrevan", new SyncProgress(reports.Add));
        Assert.Equal(100, reports[^1]);
        Assert.Equal("new build", File.ReadAllText(Path.Combine(prepared.StagingDirectory, "BraroLix.txt")));
    }

    [Fact]
    public async Task PackageThatDoesNotMatchTheManifestIsRefused()
    {
        var package = Package("a.txt", "x");
        var (url, listener) = Serve(new() { ["/package.zip"] = package });
        using var _ = listener;
        var wrongHash = new UpdateManifest("9.0.2", null, url + "/package.zip", new string('0', 64), package.Length);
        await Assert.ThrowsAsync<InvalidDataException>(() => Program.PrepareUpdateAsync(wrongHash, "/a", 1, "test-bad", "B", new SyncProgress(_ => { })));
        var wrongSize = wrongHash with { Sha256 = Convert.ToHexString(SHA256.HashData(package)), Size = package.Length + 1 };
        await Assert.ThrowsAsync<InvalidDataException>(() => Program.PrepareUpdateAsync(wrongSize, "/a", 1, "test-bad", "B", new SyncProgress(_ => { })));
        await Assert.ThrowsAsync<HttpRequestException>(() => Program.PrepareUpdateAsync(wrongHash with { Url = url + "/missing" }, "/a", 1, "test-bad", "B", new SyncProgress(_ => { })));
    }

    [Fact]
    public void ApplyWaitsForTheAppCopiesTheFilesAndStartsTheAppAgain()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var staging = Directory.CreateDirectory(Path.Combine(root, "staging")).FullName;
        var app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        var marker = Path.Combine(root, "restarted");
        var appExe = Path.Combine(app, "app.sh");
        File.WriteAllText(Path.Combine(staging, "app.sh"), $"#!/bin/sh\ntouch '{marker}'\n");
        File.WriteAllText(appExe, "#!/bin/sh\n");
        File.SetUnixFileMode(appExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var parent = System.Diagnostics.Process.Start("sleep", "1");
        Program.ApplyUpdate(staging, appExe, parent.Id);
        Assert.True(parent.HasExited);
        Assert.Contains("touch", File.ReadAllText(appExe));
        for (int i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(100);
        Assert.True(File.Exists(marker));
    }

    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
