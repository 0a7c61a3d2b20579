/*
 * Tests for the stream side's small helpers. They cover recognising ffmpeg's progress output as
 * proof of publishing, the publish-token cache, publish and register URLs, reconnect back-off,
 * heartbeat signing, parsing control commands from log lines, and removing stream keys from logs.
 * Every test calls static helpers or fresh instances directly, with no network and no encoder
 * process.
 */
using BraroLix;
using Xunit;

public class StreamTests
{
    [Fact]
    public async Task FfmpegProgressOutputConfirmsPublishing()
    {
        var progress = new StreamPublishProgress();
        // These are key=value lines as ffmpeg's progress output prints them, and the second block
        // reports 12 frames.
        foreach (var line in new[] { "frame=0", "out_time=00:00:00.000000", "progress=continue",
                     "frame=12", "fps=29.9", "out_time=00:00:00.400000", "speed=1.01x", "progress=continue" })
            progress.Observe(line);
        Assert.True(await progress.Started);
    }

    [Fact]
    public async Task EncoderExitBeforeProgressFailsTheStartAndLateProgressCannotOverturnIt()
    {
        var progress = new StreamPublishProgress();
        // The encoder exits before any progress line arrives, so the later frame line is refused
        // and the start stays failed.
        progress.EncoderExited();
        Assert.False(progress.Observe("frame=5 fps=30 time=00:00:01.00 speed=1x"));
        Assert.False(await progress.Started);
    }

    [Fact]
    public void PublishTokensAreKeptOnlyForTheirKeyAndUntilCloseToExpiry()
    {
        var key = StreamLinks.NewKey();
        var cache = new PublishTokenCache();
        var now = DateTimeOffset.UtcNow;
        // The token carries a key other than the one it is stored under, so Get finds nothing.
        cache.Set(key, $"v1.{StreamLinks.NewKey()}.1.sig", now.AddHours(1));
        Assert.Null(cache.Get(key, now));
        cache.Set(key, $"v1.{key}.1.sig-_", now.AddHours(1));
        Assert.NotNull(cache.Get(key, now));
        // At expiry minus RenewBefore the token already counts as too close to expiry, so it is
        // withheld for renewal.
        Assert.Null(cache.Get(key, now.AddHours(1) - PublishTokenCache.RenewBefore));
        Assert.Null(cache.Get(StreamLinks.NewKey(), now));
    }

    [Fact]
    public void PublishUrlCarriesTheTokenOnlyWhenThereIsOne()
    {
        Assert.Equal("rtmps://ingest:443/k", StreamLinks.PublishUrl("ingest", 443, "k", null));
        Assert.Equal("rtmps://ingest:443/k?publish_token=t", StreamLinks.PublishUrl("ingest", 443, "k", "t"));
        // An empty token leaves the register URL with only its id parameter.
        Assert.Equal("https://ingest/stream/register?id=k", StreamLinks.RegisterUrl("ingest", "k", ""));
    }

    [Fact]
    public void ReconnectsBackOffAndStopAfterThreeAttempts()
    {
        // Attempts 0, 1 and 2 wait 1, 2 and 4 seconds, doubling each time; attempt 3 gets null,
        // which means give up.
        Assert.Equal([1, 2, 4], Enumerable.Range(0, 3).Select(n => StreamRecovery.ReconnectDelay(n)!.Value.TotalSeconds));
        Assert.Null(StreamRecovery.ReconnectDelay(3));
    }

    [Fact]
    public void TelemetryHeartbeatSignaturesVerifyOnlyWithTheSameTokenAndFields()
    {
        var payload = TelemetryProtocol.HeartbeatPayload("key", 3, 1500, 99);
        var sig = TelemetryProtocol.Sign("token", payload);
        // An upper-cased signature still verifies, so the comparison ignores letter case.
        Assert.True(TelemetryProtocol.Verify("token", payload, sig.ToUpperInvariant()));
        Assert.False(TelemetryProtocol.Verify("other", payload, sig));
        Assert.False(TelemetryProtocol.Verify("token", TelemetryProtocol.HeartbeatPayload("key", 4, 1500, 99), sig));
        Assert.False(TelemetryProtocol.Verify("", payload, sig));
    }

    [Fact]
    public void VrchatCommandsNeedTheIssuedTokenAndWellFormedValues()
    {
        var token = VrchatControlProtocol.NewToken();
        Assert.Equal(new VrchatCommand(VrchatCommandKind.Move, 0.5, 0.25),
            VrchatControlProtocol.Parse($"log: {VrchatControlProtocol.Marker}M|{token.ToLowerInvariant()}|0.5|0.25", token));
        Assert.Null(VrchatControlProtocol.Parse($"{VrchatControlProtocol.Marker}M|WRONGTOK|0.5|0.25", token));
        Assert.Null(VrchatControlProtocol.Parse($"{VrchatControlProtocol.Marker}M|{token}|x|0.25", token));
        // An unrecognised command letter with a valid token parses as Unknown, not null.
        Assert.Equal(VrchatCommandKind.Unknown, VrchatControlProtocol.Parse($"{VrchatControlProtocol.Marker}Z|{token}", token)!.Kind);
    }

    [Fact]
    public void LogsAndTelemetryMessagesHideStreamKeys()
    {
        var key = StreamLinks.NewKey();
        var line = PrivacyScrub.ForLocalLog($"Watch: https://relay/{key}/index.m3u8");
        Assert.DoesNotContain(key, line);
        Assert.DoesNotContain(key, PrivacyScrub.ScrubMessage("publish " + key));
    }
}
