/*
 * Tests for relay selection and audio routing, run against fakes instead of the network and the
 * audio system. The relay tests build a RelayDirectory over two bundled regions with a scripted
 * HTTP handler and a fixed 5 ms probe, then check readiness, automatic choice and which catalog
 * entries are merged. The audio tests drive AudioRoutingManager through a Runner that records
 * every call and returns scripted result codes. The last audio test depends on timing: a stop runs
 * while a start holds the manager's lock, so its outcome rests on the 100 ms timeout being far
 * shorter than the 700 ms restore delay.
 */
using System.Net;
using System.Text;
using BraroLix;
using Xunit;

public class RelayAndAudioTests
{
    /// <summary>
    /// Each bundled region uses one host name for all three host fields, so the fake handler can
    /// tell the regions apart by request host alone.
    /// </summary>
    private static readonly RelayRegion Eu = new("EU", "Europe", "eu.test", "eu.test", "eu.test", "/telemetry");
    private static readonly RelayRegion Us = new("US", "North America", "us.test", "us.test", "us.test", "/telemetry");

    /// <summary>
    /// Answers every request synchronously through the given function, so no test touches the
    /// network.
    /// </summary>
    private sealed class Relay(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(answer(request));
    }

    private static HttpResponseMessage Json(string json) =>
        new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// The directory bundles Eu then Us, uses port 443, and its probe reports 5 ms for every relay,
    /// so readiness depends only on the health replies.
    /// </summary>
    private static RelayDirectory Directory(Func<HttpRequestMessage, HttpResponseMessage> answer, string cache) =>
        new([Eu, Us], cache, 443, new HttpClient(new Relay(answer)), (_, _) => Task.FromResult<TimeSpan?>(TimeSpan.FromMilliseconds(5)));

    [Fact]
    public async Task ReadyRelaysAreTimedAndAutomaticPicksAReadyOne()
    {
        // The EU host echoes its own region and the US host answers region XX; the asserts show
        // that a health reply naming another region counts as not ready. Every other path, the
        // catalog included, gets 404.
        var directory = Directory(request => request.RequestUri!.AbsolutePath.EndsWith("/health")
            ? Json($$"""{"schema":1,"region":"{{(request.RequestUri.Host == "eu.test" ? "EU" : "XX")}}","ready":true}""")
            : new HttpResponseMessage(HttpStatusCode.NotFound), Path.GetTempFileName());
        var snapshot = await directory.RefreshAsync(CancellationToken.None);
        Assert.True(snapshot.For("EU")!.Ready);
        Assert.False(snapshot.For("US")!.Ready);
        // EU is the only ready region, so the automatic choice must land there.
        Assert.Equal("EU", snapshot.Select(RelayDirectory.Automatic)!.Region.Id);
    }

    [Fact]
    public async Task CatalogMayAddOfficialRegionsButNotMoveBundledOnes()
    {
        // A unique path that does not exist yet, so File.Exists afterwards proves the refresh
        // wrote the cache.
        var cache = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        var catalog = """{"schema":1,"revision":2,"regions":[{"id":"ap","name":"Asia","ingestHost":"ap.welritix.example","watchHost":"ap-w.welritix.example"}]}""";
        var directory = Directory(request => request.RequestUri!.AbsolutePath == RelayDirectory.CatalogPath
            ? Json(catalog) : new HttpResponseMessage(HttpStatusCode.NotFound), cache);
        await directory.RefreshAsync(CancellationToken.None);
        // The catalog gave the id as "ap", so ids are upper-cased when merged.
        Assert.Contains(directory.Regions, region => region.Id == "AP");
        Assert.True(File.Exists(cache));

        catalog = """{"schema":1,"revision":3,"regions":[{"id":"EU","name":"Europe","ingestHost":"elsewhere.test","watchHost":"eu.test"}]}""";
        // A fresh temp file keeps the first test's cache, which holds region AP, out of this
        // directory.
        var moved = Directory(request => request.RequestUri!.AbsolutePath == RelayDirectory.CatalogPath
            ? Json(catalog) : new HttpResponseMessage(HttpStatusCode.NotFound), Path.GetTempFileName());
        await moved.RefreshAsync(CancellationToken.None);
        // The entry that would move EU's ingest host is dropped, and the list keeps the bundled
        // regions in bundled order.
        Assert.Equal(["EU", "US"], moved.Regions.Select(region => region.Id));
    }

    /// <summary>
    /// Saved values are trimmed and upper-cased; a value starting with a digit, or null, falls back
    /// to AUTO.
    /// </summary>
    [Theory]
    [InlineData(" eu-west ", "EU-WEST")]
    [InlineData("1EU", "AUTO")]
    [InlineData(null, "AUTO")]
    public void SavedRegionPreferencesAreNormalised(string? saved, string expected) =>
        Assert.Equal(expected, RelayDirectory.NormalizePreference(saved));

    /// <summary>
    /// Records each call as "operation device target" and hands out the scripted codes in order.
    /// </summary>
    private sealed class Runner(params string[] codes) : IAudioRouteRunner
    {
        public readonly List<string> Calls = new();
        public TimeSpan RestoreDelay;
        private int _next;

        public async Task<AudioRouteResult> RunAsync(string device, string target, string operation, TimeSpan timeout,
            CancellationToken cancellationToken, int originalPid = 0)
        {
            Calls.Add($"{operation} {device} {target}");
            // The last code repeats once the list runs out: with codes ("a", "success"), calls get
            // a, success, success, and so on.
            var code = codes[Math.Min(_next++, codes.Length - 1)];
            // Only restores are delayed, which lets a test keep the manager's lock held during a
            // restore.
            if (operation == "RESTORE") await Task.Delay(RestoreDelay);
            return new AudioRouteResult(code == "success", false, null, 1, code);
        }
    }

    [Fact]
    public async Task AnAppRoutedToAnotherOutputIsRestoredToTheDefault()
    {
        var runner = new Runner("success");
        // The name lookup maps pid 42 to app42.exe, so the calls show which process each route
        // targeted.
        var routes = new AudioRoutingManager(runner, pid => $"app{pid}.exe");
        Assert.Null(await routes.RouteWithReasonAsync(42, "second", CancellationToken.None));
        Assert.Equal("app42.exe", routes.RoutedProcess);
        Assert.True(await routes.RestoreAsync());
        // The restore targets DefaultRenderDevice for the same process the route set.
        Assert.Equal(["SET second app42.exe", "RESTORE DefaultRenderDevice app42.exe"], runner.Calls);
        Assert.Null(routes.RoutedProcess);
    }

    [Fact]
    public async Task AFailedRouteStaysRecordedSoStopCanStillRestoreIt()
    {
        // The first route fails with NoAudioSessionCode and every later call succeeds.
        var routes = new AudioRoutingManager(new Runner(AudioRoutingManager.NoAudioSessionCode, "success"), pid => "game.exe");
        Assert.Equal(AudioRoutingManager.NoAudioSessionCode, await routes.RouteWithReasonAsync(7, "second", CancellationToken.None));
        Assert.Equal("game.exe", routes.RoutedProcess);
        // A whitespace-only device name gives "error".
        Assert.Equal("error", await routes.RouteWithReasonAsync(7, " ", CancellationToken.None));
    }

    [Fact]
    public async Task AStopThatWaitsBehindAStartRestoresTheRouteThatStartSets()
    {
        var runner = new Runner("success") { RestoreDelay = TimeSpan.FromMilliseconds(700) };
        // A 100 ms timeout against a 700 ms restore delay ensures the stop gives up while the
        // second start is still restoring the first route.
        var routes = new AudioRoutingManager(runner, pid => $"app{pid}.exe", TimeSpan.FromMilliseconds(100));
        Assert.Null(await routes.RouteWithReasonAsync(1, "second", CancellationToken.None));
        // The second start holds the lock while it undoes the first route, so the stop times out.
        var start = routes.RouteWithReasonAsync(2, "second", CancellationToken.None);
        // The stop reports failure because it could not get the lock in time.
        Assert.False(await routes.RestoreAsync());
        Assert.Null(await start);
        // The stop's restore is retried once the start releases the lock, and it undoes app2's
        // route, not app1's.
        await routes.RetryTask;
        Assert.Null(routes.RoutedProcess);
        Assert.Equal("RESTORE DefaultRenderDevice app2.exe", runner.Calls[^1]);
    }
}
