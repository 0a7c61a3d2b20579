using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using BraroLix;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(HeadlessApp))]
// One application for every test: with one each, a job that a window left open by an earlier test
// posts as a test ends runs after that test's font manager is disposed, and every later test fails.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The account and relay stand-in from stubs/, over plain HTTP or as the TLS relay, with its log kept.</summary>
public sealed class StandIn : IDisposable
{
    private readonly Process _server;
    private readonly X509Certificate2? _trusted;
    public readonly List<string> Log = new();
    public readonly string State = Directory.CreateTempSubdirectory("belrevan-standin").FullName;
    public readonly string Url;

    public StandIn() : this(FreePort(), "--plain", "--two-factor")
    {
        File.WriteAllText(Path.Combine(State, "notice.json"), """{"enabled":true,"type":"warning","message":"Relay maintenance tonight"}""");
        Environment.SetEnvironmentVariable("BELREVAN_ACCOUNT_URL", Url);
        Environment.SetEnvironmentVariable("BELREVAN_NOTICE_URL", Url + "/belrevan/notice.json");
    }

    private StandIn(int port, params string[] options)
    {
        var plain = options.Contains("--plain");
        Url = plain ? $"http://localhost:{port}" : "https://localhost";
        _server = StartStub("belrevan_server.py", new[] { "--port", $"{port}", "--state", State }.Concat(options));
        _server.OutputDataReceived += (_, e) => { lock (Log) if (e.Data != null) Log.Add(e.Data); };
        _server.BeginOutputReadLine();
        while (!HasLogged("stand-in on port")) Thread.Sleep(50);
        if (plain) return;
        // The stand-in's own certificate is trusted for this user while it runs.
        _trusted = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(State, "cert.pem")));
        using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        roots.Open(OpenFlags.ReadWrite);
        roots.Add(_trusted);
    }

    /// <summary>
    /// The relay and ingest on TLS port 443 of localhost, where the bundled regions point. Only the
    /// tests that start one reach a relay; in the others none is reachable.
    /// </summary>
    public static StandIn Relay() => new(443);

    /// <summary>Starts a Python stand-in from the repository's stubs/ folder, found above the test's own folder, reading its output.</summary>
    internal static Process StartStub(string script, IEnumerable<string> args)
    {
        var repo = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(repo, "stubs"))) repo = Path.GetDirectoryName(repo)!;
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        foreach (var arg in new[] { "-u", Path.Combine(repo, "stubs", script) }.Concat(args))
            start.ArgumentList.Add(arg);
        return Process.Start(start)!;
    }

    /// <summary>Whether the stand-in has printed a line holding this text; the lock keeps its reader from adding meanwhile.</summary>
    public bool HasLogged(string text)
    {
        lock (Log) return Log.Any(line => line.Contains(text));
    }

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _server.Kill(true);
        if (_trusted == null) return;
        using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        roots.Open(OpenFlags.ReadWrite);
        roots.Remove(_trusted);
    }
}

/// <summary>The main window as the program builds it, with its settings in a fresh folder.</summary>
public class MainWindowTests(StandIn standIn) : IClassFixture<StandIn>
{
    private string _folder = "";

    private MainWindow Open(string? savedSettings = null)
    {
        _folder = Directory.CreateTempSubdirectory("belrevan-test").FullName;
        Environment.SetEnvironmentVariable("BELREVAN_SETTINGS_DIR", _folder);
        if (savedSettings != null) File.WriteAllText(Path.Combine(_folder, "ui-settings.json"), savedSettings);
        return new MainWindow();
    }

    internal static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 400 && !done(); i++)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(done());
    }

    private static async Task<Window> Dialog(Window owner, string title)
    {
        await Until(() => owner.OwnedWindows.Any(w => w.Title == title));
        return owner.OwnedWindows.First(w => w.Title == title);
    }

    internal static void Click(Window window, string label)
    {
        Button? Find() => window.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => b.IsEffectivelyVisible && Equals(b.Content, label));
        for (var i = 0; i < 100 && Find() == null; i++)
        {
            Thread.Sleep(50);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.NotNull(Find());
        Find()!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    private static void Fill(Window window, params string[] values)
    {
        var boxes = window.GetLogicalDescendants().OfType<TextBox>().Where(b => b.IsEffectivelyVisible).ToArray();
        for (var i = 0; i < values.Length; i++) boxes[i].Text = values[i];
    }

    [AvaloniaFact]
    public async Task SignUpThenSignInWithTwoFactorKeepsTheSessionUntilSignOut()
    {
        var window = Open();
        window.Show();
        Click(await Dialog(window, "Mochi Account for streaming"), "Create account");
        var register = await Dialog(window, "Create a Mochi Account");
        // Typing starts in the first field, the display name.
        await Until(() => register.FocusManager?.GetFocusedElement() == register.GetLogicalDescendants().OfType<TextBox>().First());
        Fill(register, "Tester", "tester@example.com", "hunter2hunter2", "hunter2hunter2");
        Click(register, "Create account");
        var signIn = await Dialog(window, "Sign in to Mochi Account");
        Fill(signIn, "tester@example.com", " ");
        Click(signIn, "Sign in");
        await Until(() => signIn.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Enter your email and password."));
        Fill(signIn, "tester@example.com", "hunter2hunter2");
        Click(signIn, "Sign in");
        await Until(() => signIn.GetLogicalDescendants().OfType<Button>().Any(b => b.IsEffectivelyVisible && Equals(b.Content, "Verify")));
        await Until(() => standIn.HasLogged("two-factor code for tester@example.com"));
        string code;
        lock (standIn.Log) code = standIn.Log.Last(line => line.Contains("two-factor code"))[^6..];
        Fill(signIn, code);
        Click(signIn, "Verify");
        var session = Path.Combine(_folder, "account-session.bin");
        await Until(() => File.Exists(session) && !window.OwnedWindows.Contains(signIn));

        Click(window, "Settings");
        var settings = await Dialog(window, "Belrevan settings");
        Assert.Contains(settings.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "tester@example.com");
        // A paired install shows the licence alone, with no pairing warning after it.
        Assert.Contains(settings.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("Lite account") == true && !t.Text.Contains("pairing"));
        Click(settings, "Sign out");
        await Until(() => !File.Exists(session));
    }

    [AvaloniaFact]
    public void WithoutAPaidLicenceOnlyTheLiteResolutionAndNoVrchatControlAreOffered()
    {
        var window = Open("""{"Resolution":"1920:1080","VrchatControlEnabled":true}""");
        var resolutions = window.FindControl<ComboBox>("ResCombo")!;
        Assert.Equal(["1280:720"], resolutions.Items.OfType<ComboBoxItem>().Where(i => i.IsEnabled).Select(i => i.Content));
        Assert.Equal("1280:720", (resolutions.SelectedItem as ComboBoxItem)?.Content);
        Assert.False(window.FindControl<CheckBox>("VrchatControlCheck")!.IsEnabled);
        Assert.NotEqual(true, window.FindControl<CheckBox>("VrchatControlCheck")!.IsChecked);
    }

    [AvaloniaFact]
    public void TheSavedThemeAndCustomColoursPaintTheWindow()
    {
        var window = Open("""{"Theme":"Sakura","CustomColours":{"Background":"#102030","Card":"#1A1024","Text":"#FFF2FA","BackgroundFade":"#2D1229"}}""");
        var background = Assert.IsType<LinearGradientBrush>(window.Background);
        Assert.Equal([Color.Parse("#102030"), Color.Parse("#2D1229")], background.GradientStops.Select(stop => stop.Color));
        Assert.Equal(Color.Parse("#FFF2FA"), Assert.IsType<SolidColorBrush>(window.Foreground).Color);
    }

    [AvaloniaFact]
    public async Task TheColourEditorRepaintsAndSavesTheWindowAndAPresetDropsTheCustomColours()
    {
        var window = Open();
        window.Show();
        Click(window, "Settings");
        var settings = await Dialog(window, "Belrevan settings");
        var row = settings.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == "Background colour").Parent!;
        row.GetLogicalDescendants().OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var before = Assert.IsType<SolidColorBrush>(window.Background).Color;
        var hue = settings.GetLogicalDescendants().OfType<Slider>().First(s => Avalonia.Automation.AutomationProperties.GetName(s) == "Hue");
        hue.Value = (hue.Value + 180) % 360;
        var painted = Assert.IsType<SolidColorBrush>(window.Background).Color;
        Assert.NotEqual(before, painted);
        var saved = Path.Combine(_folder, "ui-settings.json");
        await Until(() => File.Exists(saved) && File.ReadAllText(saved).Contains($"\"Background\":\"#{painted.R:X2}{painted.G:X2}{painted.B:X2}\""));

        settings.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Tag, "Plum Fade")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.IsType<LinearGradientBrush>(window.Background);
        Assert.Contains("\"Theme\":\"Plum Fade\"", File.ReadAllText(saved));
        Assert.DoesNotContain("\"Background\"", File.ReadAllText(saved));
    }

    [AvaloniaFact]
    public void ASettingsButtonSitsBesideDiagnostics()
    {
        var window = Open();
        var diagnostics = window.FindControl<Button>("DiagnosticsBtn")!;
        var row = Assert.IsAssignableFrom<Panel>(diagnostics.Parent);
        Assert.Contains(row.Children.OfType<Button>(), button => Equals(button.Content, "Settings"));
    }

    [AvaloniaFact]
    public async Task TheDeveloperNoticeShowsAndABugReportReachesTheServer()
    {
        var window = Open();
        window.Show();
        await Until(() => window.FindControl<TextBlock>("DeveloperNoticeText")!.Text == "Relay maintenance tonight");
        Assert.True(window.FindControl<Border>("DeveloperNoticeBanner")!.IsVisible);

        Click(window, "Settings");
        Click(await Dialog(window, "Belrevan settings"), "Report a bug");
        var report = window.OwnedWindows.SelectMany(w => w.OwnedWindows).Concat(window.OwnedWindows).First(w => w.Title == "Report a bug — Belrevan");
        Fill(report, "", "too short");
        Click(report, "Send report");
        Assert.Contains(report.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Please describe the issue in at least 15 characters.");
        Fill(report, "", "The stream froze after five minutes live");
        Click(report, "Send report");
        var reports = Path.Combine(standIn.State, "bug-reports");
        await Until(() => Directory.EnumerateFiles(reports).Any());
        Assert.Contains("froze after five minutes", File.ReadAllText(Directory.EnumerateFiles(reports).Single()));
    }

    [AvaloniaFact]
    public async Task ARegionIsSavedTheLicenceTermsShowAndDiagnosticsTraceTheRelayPathOnAStoppedStream()
    {
        var window = Open();
        window.Show();
        Click(window, "Settings");
        var settings = await Dialog(window, "Belrevan settings");
        var regions = settings.GetLogicalDescendants().OfType<ComboBox>().First();
        Assert.Equal(["Automatic · lowest latency", "Europe", "North America"], regions.Items.Select(item => item!.ToString()));
        regions.SelectedIndex = 2;
        Assert.Contains("\"Region\":\"US\"", File.ReadAllText(Path.Combine(_folder, "ui-settings.json")));
        Click(settings, "Read licence terms");
        var terms = await Dialog(window, "Belrevan licences & cloud terms");
        Assert.Contains(terms.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.Contains("GNU GENERAL PUBLIC LICENSE") == true);
        terms.Close();
        settings.Close();

        Click(window, "Diagnostics");
        var diagnostics = await Dialog(window, "Belrevan diagnostics");
        Assert.Contains(diagnostics.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Stream stopped");
        Click(diagnostics, "Trace path");
        await Until(() => diagnostics.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Text?.StartsWith("Route to RTMPS endpoint 127.0.0.1:443") == true && t.Text.Contains(" 1  127.0.0.1")));
    }

    [AvaloniaFact]
    public async Task OpeningTheWindowStartsTheUpdateCheckBesideTheApp()
    {
        var updater = Path.Combine(AppContext.BaseDirectory, "RenraDor.exe");
        File.WriteAllText(updater, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.args\"\n");
        File.SetUnixFileMode(updater, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.Delete(updater + ".args");
        Environment.SetEnvironmentVariable("BELREVAN_UPDATE_MANIFEST_URL", standIn.Url + "/update/manifest.json");
        var window = Open();
        window.Show();
        await Until(() => File.Exists(updater + ".args") && File.ReadAllLines(updater + ".args").Length >= 13);
        var args = File.ReadAllLines(updater + ".args");
        Assert.Equal(["--check", "--app-id", "belrevan", "--app-name", "Belrevan", "--manifest", standIn.Url + "/update/manifest.json"], args[..7]);
        Assert.Equal(Environment.ProcessId.ToString(), args[^1]);
        File.Delete(updater);
    }

    [AvaloniaFact]
    public async Task GoingLiveWithNoReachableRelayIsRefusedAndTheButtonsReturnToReady()
    {
        var window = Open();
        window.Show();
        Click(window, "Start");
        var status = window.FindControl<TextBlock>("StatusText")!;
        await Until(() => status.Text == "Connection failed");
        Assert.StartsWith("No streaming relay is reachable.", window.FindControl<TextBlock>("StreamConnectionNotice")!.Text);
        Assert.True(window.FindControl<Button>("StartBtn")!.IsEnabled);
        Assert.False(window.FindControl<Button>("StopBtn")!.IsEnabled);
    }

    /// <summary>Debian's ffmpeg beside the app, told to check the ingest against the relay stand-in's certificate.</summary>
    private static void UseFfmpegTrusting(StandIn relay)
    {
        var ffmpeg = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        File.WriteAllText(ffmpeg, $"#!/bin/bash\nexec ffmpeg \"${{@:1:$#-1}}\" -ca_file {relay.State}/cert.pem \"${{@: -1}}\"\n");
        File.SetUnixFileMode(ffmpeg, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>The sound server behind the WASAPI stand-in, with the outputs First and Swap added; returns their modules.</summary>
    private static string[] StartSoundWithTwoOutputs()
    {
        Process.Start("pulseaudio", "--start --exit-idle-time=-1")!.WaitForExit();
        string Output(string name) => Process.Start(new ProcessStartInfo("pactl", $"load-module module-null-sink sink_name={name} sink_properties=device.description={name}") { RedirectStandardOutput = true })!.StandardOutput.ReadToEnd().Trim();
        return [Output("First"), Output("Swap")];
    }

    /// <summary>Plays a sine tone on an output until killed, from player: ffmpeg, or a link to it.</summary>
    private static Process Tone(string sink, int hz = 440, string player = "ffmpeg") =>
        Process.Start(player, $"-loglevel quiet -re -f lavfi -i sine=frequency={hz} -f pulse -device {sink} tone")!;

    /// <summary>A link to ffmpeg by the name the app list always offers.</summary>
    private static string LinkNamedVrchat()
    {
        var game = Path.Combine(Directory.CreateTempSubdirectory("game").FullName, "VRChat");
        File.CreateSymbolicLink(game, "/usr/bin/ffmpeg");
        return game;
    }

    [AvaloniaFact]
    public async Task GoingLivePublishesTheScreenToTheRelayAsHlsAndStopReturnsToReady()
    {
        using var relay = StandIn.Relay();
        UseFfmpegTrusting(relay);
        var window = Open();
        window.Show();
        Click(window, "Start");
        var status = window.FindControl<TextBlock>("StatusText")!;
        await Until(() => status.Text == "Live");
        var live = Path.Combine(relay.State, "live");
        await Until(() => Directory.EnumerateFiles(live, "*.m4s", SearchOption.AllDirectories).Any());
        // The relay's signed telemetry reports each HLS segment as it is ready.
        var hls = window.FindControl<TextBlock>("HlsTelemetryText")!;
        await Until(() => hls.Text == "HLS: live" || hls.Text?.EndsWith("s ready") == true);
        // The relay's signed pipeline status fills the diagnostics' ingest card; no RTSP reader is connected.
        Click(window, "Diagnostics");
        var diagnostics = await Dialog(window, "Belrevan diagnostics");
        string?[] Card(string title) => ((Panel)diagnostics.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == title).Parent!).Children.OfType<TextBlock>().Select(t => t.Text).ToArray();
        await Until(() => Card("MediaMTX ingest") is [_, var age, var rate, _] && Regex.IsMatch(age!, @"^\d+ ms$") && Regex.IsMatch(rate!, @"^\d.*bps · clock RTT"));
        Assert.Equal("No viewer", Card("RTSP output")[1]);
        diagnostics.Close();
        // An encoder that dies is started again on its own.
        foreach (var encoder in Process.GetProcessesByName("ffmpeg").Where(p => File.ReadAllText($"/proc/{p.Id}/cmdline").Contains("-ca_file"))) encoder.Kill();
        await Until(() => status.Text?.StartsWith("Reconnecting") == true);
        await Until(() => status.Text == "Live");
        Click(window, "Stop");
        await Until(() => status.Text == "Ready to stream");
        Assert.True(window.FindControl<Button>("StartBtn")!.IsEnabled);
    }

    [AvaloniaFact]
    public async Task SoundOnTheDesktopOutputMovesTheMeterAndFollowsAnotherOutputChosenWhileLive()
    {
        // A tone on the first of two outputs.
        var modules = StartSoundWithTwoOutputs();
        var tone = Tone("First");
        using var relay = StandIn.Relay();
        UseFfmpegTrusting(relay);
        try
        {
            var window = Open();
            window.Show();
            var devices = window.FindControl<ComboBox>("AudioDeviceCombo")!;
            await Until(() => devices.Items.Contains("Swap"));
            devices.SelectedItem = "First";
            Click(window, "Start");
            await Until(() => window.FindControl<TextBlock>("StatusText")!.Text == "Live");
            var meter = window.FindControl<TextBlock>("AudioLevelText")!;
            await Until(() => meter.Text is { Length: > 0 } level && level != "0%");

            tone.Kill();
            await Until(() => meter.Text == "0%");
            devices.SelectedItem = "Swap";
            tone = Tone("Swap");
            await Until(() => meter.Text != "0%");
            Click(window, "Stop");
        }
        finally
        {
            tone.Kill();
            foreach (var module in modules) Process.Start("pactl", $"unload-module {module}")!.WaitForExit();
        }
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task OneAppsOwnSoundIsCapturedForTheStreamDirectlyOrRoutedToAnotherOutput(bool routed)
    {
        // A game by the name the app list always offers, playing a tone through the sound server
        // on the first of two outputs.
        var modules = StartSoundWithTwoOutputs();
        using var playing = Tone("First", player: LinkNamedVrchat());
        using var relay = StandIn.Relay();
        UseFfmpegTrusting(relay);
        try
        {
            var window = Open();
            window.Show();
            window.FindControl<ComboBox>("AudioModeCombo")!.SelectedIndex = (int)AudioMode.AppOnly;
            var apps = window.FindControl<ComboBox>("AppCombo")!;
            await Until(() => apps.Items.Any(app => app?.ToString() == "VRChat"));
            apps.SelectedItem = apps.Items.First(app => app?.ToString() == "VRChat");
            window.FindControl<CheckBox>("RouteSecondaryCheck")!.IsChecked = routed;
            window.FindControl<ComboBox>("SecondaryAudioDeviceCombo")!.SelectedItem = "Swap";
            Click(window, "Start");
            await Until(() => window.FindControl<TextBlock>("StatusText")!.Text == "Live");
            var meter = window.FindControl<TextBlock>("AudioLevelText")!;
            await Until(() => meter.Text is { Length: > 0 } level && level != "0%");
            Click(window, "Stop");
            await Until(() => window.FindControl<TextBlock>("StatusText")!.Text == "Ready to stream");
        }
        finally
        {
            playing.Kill();
            foreach (var module in modules) Process.Start("pactl", $"unload-module {module}")!.WaitForExit();
        }
    }

    [AvaloniaFact]
    public async Task DesktopWithoutVrchatStreamsTheOtherAppsSoundAndNotVrchats()
    {
        var modules = StartSoundWithTwoOutputs();
        using var vrchat = Tone("First", 880, LinkNamedVrchat());
        Process? other = null;
        using var relay = StandIn.Relay();
        UseFfmpegTrusting(relay);
        try
        {
            var window = Open();
            window.Show();
            window.FindControl<ComboBox>("AudioModeCombo")!.SelectedIndex = (int)AudioMode.DesktopExcludeVrchat;
            Click(window, "Start");
            await Until(() => window.FindControl<TextBlock>("StatusText")!.Text == "Live");
            var live = Path.Combine(relay.State, "live");
            await Until(() => Directory.EnumerateFiles(live, "index.m3u8", SearchOption.AllDirectories).Any());
            var playlist = Directory.EnumerateFiles(live, "index.m3u8", SearchOption.AllDirectories).First();
            // The number of segments the relay's playlist has listed so far.
            int Segments() => Regex.Matches(File.ReadAllText(playlist), @"index(\d+)\.m4s").Select(m => int.Parse(m.Groups[1].Value) + 1).LastOrDefault();
            var before = Segments();
            // Another app that starts playing once the stream is live is heard too.
            other = Tone("First", 660);
            await Until(() => Segments() >= before + 3);
            // The segments so far, read as a finished playlist.
            File.WriteAllText(playlist + ".ended.m3u8", File.ReadAllText(playlist) + "#EXT-X-ENDLIST\n");
            // The stream's mean level within a narrow band around each tone.
            double Level(int hz)
            {
                var probe = Process.Start(new ProcessStartInfo("ffmpeg", $"-i {playlist}.ended.m3u8 -af {string.Concat(Enumerable.Repeat($"bandpass=f={hz}:width_type=h:w=40,", 3))}volumedetect -f null -") { RedirectStandardError = true })!;
                return double.Parse(Regex.Match(probe.StandardError.ReadToEnd(), @"mean_volume: (-?[\d.]+) dB").Groups[1].Value, CultureInfo.InvariantCulture);
            }
            var (heard, vrchats) = (Level(660), Level(880));
            Assert.True(heard > -40 && vrchats < heard - 30, $"660 Hz at {heard} dB, 880 Hz at {vrchats} dB");
            Click(window, "Stop");
        }
        finally
        {
            vrchat.Kill();
            other?.Kill();
            foreach (var module in modules) Process.Start("pactl", $"unload-module {module}")!.WaitForExit();
        }
    }
}
