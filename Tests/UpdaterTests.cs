/*
 * Tests of the updater from the manifest check to the swap of the app's files. UpdateStandIn
 * writes a package to a temp folder and runs the Python stub server on a free port. Some tests
 * call Program and MainWindow in-process under Avalonia's headless runner. Others start the
 * updater binary and find its window on the X display through xdotool. CheckArguments builds the
 * command line that every test feeds to either path.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using RenraDor;
using Xunit;

/// <summary>RenraDor's update flow against the update stand-in in stubs/.</summary>
public class UpdaterTests
{
    /// <summary>stubs/update_server.py serving a package of the given files.</summary>
    private sealed class UpdateStandIn : IDisposable
    {
        private readonly Process _server;
        public readonly string ManifestUrl;

        public UpdateStandIn(Dictionary<string, byte[]> files, params string[] options)
        {
            // Each listed file is written into a fresh temp folder, which the stub then serves as
            // the package.
            var package = Directory.CreateTempSubdirectory("update-package").FullName;
            foreach (var (name, content) in files) File.WriteAllBytes(Path.Combine(package, name), content);
            var port = StandIn.FreePort();
            ManifestUrl = $"http://127.0.0.1:{port}/update/manifest.json";
            _server = StandIn.StartStub("update_server.py", new[] { "--port", $"{port}", "--package", package }.Concat(options));
            // Blocks until the stub reports its port; if its output ends first, ReadLine gives
            // null and the loop also stops.
            while (_server.StandardOutput.ReadLine()?.StartsWith("update stand-in on port") == false) { }
        }

        /// <summary>
        /// Kills the whole process tree, so the server never outlives the test.
        /// </summary>
        public void Dispose() => _server.Kill(true);
    }

    /// <summary>The updater's arguments as BraroLix passes them.</summary>
    private static string[] CheckArguments(string manifestUrl, string appExe, int parentPid, string appId) =>
        ["--check", "--app-id", appId, "--app-name", "Belrevan", "--manifest", manifestUrl, "--current", "1.1.9",
            "--app-exe", appExe, "--parent-pid", $"{parentPid}"];

    /// <summary>RenraDor itself, started under the test's X display as BraroLix starts it.</summary>
    private static Process StartUpdater(string updater, string[] args)
    {
        var start = new ProcessStartInfo(updater) { UseShellExecute = false };
        // ArgumentList passes each argument as is, with no shell and no quoting.
        foreach (var arg in args) start.ArgumentList.Add(arg);
        return Process.Start(start)!;
    }

    /// <summary>Finds the updater's window on the X display (and clicks in it); true when it was found.</summary>
    private static bool Xdotool(params string[] args)
    {
        // Running under timeout 30 bounds a search that waits for a window that never appears;
        // exit code 0 means xdotool succeeded.
        using var xdotool = Process.Start("timeout", ["30", "xdotool", .. args])!;
        xdotool.WaitForExit();
        return xdotool.ExitCode == 0;
    }

    [AvaloniaFact]
    public async Task TheCommandLinesOfferOpensTheWindowOnlyForANewerVersionAndLaterCloses()
    {
        // The stub offers 1.2.0 with notes "Fixes" against the current version 1.1.9 from
        // CheckArguments.
        using var standIn = new UpdateStandIn(new() { ["BraroLix"] = [1] }, "--version", "1.2.0", "--notes", "Fixes");
        var args = CheckArguments(standIn.ManifestUrl, "/opt/app/BraroLix", 42, "test-offer");
        var window = new RenraDor.MainWindow((await Program.CheckAsync(Program.ParseArguments(args)))!);
        window.Show();
        string? Text(string name) => window.FindControl<TextBlock>(name)!.Text;
        Assert.Equal(("Belrevan Update", "Belrevan update available", "1.1.9 → 1.2.0", "Fixes"), (window.Title, Text("HeadingText"), Text("VersionsText"), Text("NotesText")));
        // Choosing Later hides the window.
        MainWindowTests.Click(window, "Later");
        Assert.False(window.IsVisible);
        // Index 8 holds the current version, so the app now claims 1.2.0 and the check finds
        // nothing newer.
        args[8] = "1.2.0";
        Assert.Null(await Program.CheckAsync(Program.ParseArguments(args)));
    }

    [AvaloniaFact]
    public async Task AcceptingShowsTheDownloadsProgressAndABrokenPackageShowsTheFailure()
    {
        // A 4 MiB random package is big enough for several progress updates before the failure.
        using var standIn = new UpdateStandIn(new() { ["BraroLix"] = System.Security.Cryptography.RandomNumberGenerator.GetBytes(4 << 20) }, "--broken");
        var offer = await Program.CheckAsync(Program.ParseArguments(CheckArguments(standIn.ManifestUrl, "/opt/app/BraroLix", 42, "test-broken")));
        var window = new RenraDor.MainWindow(offer!);
        window.Show();
        var status = window.FindControl<SelectableTextBlock>("StatusText")!;
        var shown = new List<string?>();
        // Every status text is recorded, since the transient download messages are gone by the
        // time the test waits.
        status.PropertyChanged += (_, e) => { if (e.Property == SelectableTextBlock.TextProperty) shown.Add(status.Text); };
        MainWindowTests.Click(window, "Update now");
        // The window stays open while the install runs.
        window.Close();
        // Closing while the install runs must leave the window open.
        Assert.True(window.IsVisible);
        await MainWindowTests.Until(() => status.Text?.StartsWith("Update failed.") == true);
        Assert.Equal("Update failed. The package does not match the manifest's SHA-256.", status.Text);
        // At least one status showed a whole percentage from 1 to 99, so progress was reported
        // partway through.
        Assert.Contains(shown, text => Regex.IsMatch(text ?? "", @"^Downloading update… [1-9][0-9]?%$"));
        // After the failure the update can be started again and the progress bar is hidden.
        Assert.True(window.FindControl<Button>("UpdateButton")!.IsEnabled);
        Assert.False(window.FindControl<ProgressBar>("DownloadProgress")!.IsVisible);
    }

    [Fact]
    public async Task PreparingRefusesAPackageOfAnotherSizeOrHashOrThatIsMissing()
    {
        using var standIn = new UpdateStandIn(new() { ["BraroLix"] = [1, 2, 3] });
        var manifest = (await Program.CheckAsync(Program.ParseArguments(CheckArguments(standIn.ManifestUrl, "/a", 1, "test-bad"))))!.Manifest;
        Task Prepare(UpdateManifest changed) => Program.PrepareUpdateAsync(changed, "/a", 1, "test-bad", "B", new Progress<int>());
        // A manifest size one byte larger than the package is refused as invalid data.
        await Assert.ThrowsAsync<InvalidDataException>(() => Prepare(manifest with { Size = manifest.Size + 1 }));
        // A replaced SHA-256 value is refused the same way.
        await Assert.ThrowsAsync<InvalidDataException>(() => Prepare(manifest with { Sha256 = new string('0', 64) }));
        // A URL that points at no file fails the download itself, with HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => Prepare(manifest with { Url = manifest.Url + ".missing" }));
    }

    [Fact]
    public void UpdatingReplacesTheAppsFilesOnceItHasExitedAndStartsItAgain()
    {
        var app = Directory.CreateTempSubdirectory("update-app").FullName;
        var marker = Path.Combine(app, "restarted");
        var appExe = Path.Combine(app, "BraroLix");
        File.WriteAllText(appExe, "#!/bin/sh\n");
        File.SetUnixFileMode(appExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The app's folder holds the updater that runs, as BraroLix's does.
        var updater = Path.Combine(app, "RenraDor.exe");
        // The updater runs through a symlink in the app folder, so replacing RenraDor.exe must
        // swap the link without writing through it into the build output.
        File.CreateSymbolicLink(updater, Path.Combine(AppContext.BaseDirectory, "RenraDor"));
        using var standIn = new UpdateStandIn(new()
        {
            ["BraroLix"] = System.Text.Encoding.UTF8.GetBytes($"#!/bin/sh\ntouch '{marker}'\n"),
            ["RenraDor.exe"] = "new updater"u8.ToArray(),
        });
        // A sleeping process stands in as the parent the updater must wait for.
        using var parent = Process.Start("sleep", "60");
        using var dialog = StartUpdater(updater, CheckArguments(standIn.ManifestUrl, appExe, parent.Id, "test-apply"));
        // Waits for the offer window, then clicks at a fixed point in the first window found.
        Assert.True(Xdotool("search", "--sync", "--name", "Belrevan Update", "sleep", "1", "mousemove", "--window", "%1", "477", "318", "click", "1"));
        Assert.True(dialog.WaitForExit(30_000));
        // The updater must wait for the parent to exit, so a second later the new app has not run
        // yet.
        Thread.Sleep(1000);
        Assert.False(File.Exists(marker));
        parent.Kill();
        // After the parent exits, the test polls for the marker for up to 10 seconds (100 polls of
        // 100 ms).
        for (var i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(100);
        Assert.True(File.Exists(marker));
        // The app folder now holds the packaged updater file in place of the symlink.
        Assert.Equal("new updater", File.ReadAllText(updater));
        // The build output's updater is still an ELF binary, so the swap did not write through the
        // symlink.
        Assert.StartsWith("\u007fELF", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "RenraDor")));
    }

    [Fact]
    public void AFailedCheckOpensTheFailureWindowAndLogsTheError()
    {
        var log = Path.Combine(Path.GetTempPath(), "test-check-updater.log");
        // The old log is deleted, so any HttpRequestException found later came from this run.
        File.Delete(log);
        // Nothing listens on a fresh free port, so the manifest check fails.
        using var dialog = StartUpdater(Path.Combine(AppContext.BaseDirectory, "RenraDor"),
            CheckArguments($"http://127.0.0.1:{StandIn.FreePort()}/update/manifest.json", "/a", 1, "test-check"));
        Assert.True(Xdotool("search", "--sync", "--name", "Belrevan update failed"));
        dialog.Kill();
        // The exception type of the failed check is written to the log.
        Assert.Contains("HttpRequestException", File.ReadAllText(log));
    }
}
