/*
 * Builds and drives a diagnostics panel for a running screen stream. BuildDiagnosticsContent lays
 * out three readouts, six metric cards, a verdict line and route controls around text blocks and
 * buttons owned by the DiagnosticsView, and RunDiagnosticsLoopAsync then rewrites those same
 * blocks about once per second. Each pass samples the FFmpeg process, its progress counters, the
 * capture pipe, the system's TCP connections and retransmission counter, and the server pipeline
 * telemetry away from the UI thread. It turns these into flags using fixed thresholds, picks one
 * verdict, and posts all texts and colors to the UI thread in a single callback. A TCP connect
 * probe runs at most every five seconds, and a sample is logged on a timer or whenever something
 * stalls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BraroLix;

public partial class MainWindow
{
    /// <summary>
    /// Places the view's existing controls into a new tree rather than creating copies, so the
    /// loop's later writes to those controls appear here. Returns a vertically scrolling stack with
    /// the readouts, route caption, metric grid, verdict card, route header and path control, in
    /// that order.
    /// </summary>
    private Control BuildDiagnosticsContent(DiagnosticsView view)
    {
        // Wraps one metric in a themed rounded card: a title, then the metric's own Value and
        // Detail text blocks, then a small wrapping subtitle describing what is measured.
        Border Card(string title, string subtitle, MetricView metric)
        {
            var card = new Border
            {
                Background = Brush(_activeTheme.PanelBackground),
                BorderBrush = Brush(_activeTheme.AccentBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14),
            };
            var stack = new StackPanel { Spacing = 4 };
            stack.Children.Add(new TextBlock
            {
                Text = title,
                Foreground = Brush("#B9AFCB"),
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
            });
            // These two blocks come from the view, so SetMetric calls in the loop update this card
            // directly.
            stack.Children.Add(metric.Value);
            stack.Children.Add(metric.Detail);
            stack.Children.Add(new TextBlock
            {
                Text = subtitle,
                Foreground = Brush("#6F6682"),
                FontSize = 9,
                TextWrapping = TextWrapping.Wrap,
            });
            card.Child = stack;
            return card;
        }

        var metricsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 10,
            RowSpacing = 10,
        };
        // The order of this array decides grid placement in the loop below, so reordering entries
        // moves cards around the grid.
        var cards = new[]
        {
            Card("Encoder", "FFmpeg output rate", view.Encoder),
            Card("Video pipe", "WGC → FFmpeg named pipe", view.Pipe),
            Card("RTMPS", "TCP connect time to the actual ingest endpoint", view.Rtmps),
            Card("TCP retransmissions", "Windows retransmissions observed during this stream", view.Retrans),
            Card("MediaMTX ingest", "Server-side input freshness from MediaMTX counters", view.ServerIngest),
            Card("RTSP output", "Server-side RTP output freshness", view.RtspOutput),
        };
        for (var index = 0; index < cards.Length; index++)
        {
            metricsGrid.Children.Add(cards[index]);
            // Fills two columns row by row: index 3 gives row 3/2 = 1 and column 3%2 = 1, so the
            // six cards fill exactly the three Auto rows.
            Grid.SetRow(cards[index], index / 2);
            Grid.SetColumn(cards[index], index % 2);
        }

        var verdictGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12,
        };
        verdictGrid.Children.Add(new TextBlock
        {
            Text = "Verdict",
            Foreground = Brush("#B9AFCB"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        verdictGrid.Children.Add(view.Summary);
        var verdictCard = new Border
        {
            Background = Brush(_activeTheme.PanelBackground),
            BorderBrush = Brush(_activeTheme.AccentBorder),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14),
            Child = verdictGrid,
        };
        // Column is an attached property, so setting it after the block was added to the grid
        // still moves the summary into the star column beside the caption.
        Grid.SetColumn(view.Summary, 1);

        var routeHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        routeHeader.Children.Add(new TextBlock
        {
            Text = "Route details",
            Foreground = Brush("#B9AFCB"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var routeButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        routeButtons.Children.Add(view.OpenLogButton);
        routeButtons.Children.Add(view.TraceButton);
        routeHeader.Children.Add(routeButtons);
        // The buttons go in the Auto column, keeping them at the right edge while the caption
        // takes the remaining width.
        Grid.SetColumn(routeButtons, 1);

        var readouts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 23 };
        readouts.Children.Add(view.EncoderSpeedReadout);
        readouts.Children.Add(view.HlsReadout);
        readouts.Children.Add(view.LiveStreamsReadout);
        var readoutCard = new Border
        {
            Background = Brush(_activeTheme.PanelBackground),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 12),
            Child = readouts,
        };

        var content = new StackPanel { Margin = new Thickness(16), Spacing = 12 };
        content.Children.Add(readoutCard);
        content.Children.Add(new TextBlock
        {
            Text = "PC → FFmpeg → RTMPS → MediaMTX → RTSP",
            Foreground = Brush(DiagIdle),
            FontSize = 11,
        });
        content.Children.Add(metricsGrid);
        content.Children.Add(verdictCard);
        content.Children.Add(routeHeader);
        content.Children.Add(view.Path);

        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = content,
        };
    }

    /// <summary>
    /// Runs until the token is cancelled, using ConfigureAwait(false) so sampling stays off the UI
    /// thread; only the Dispatcher.Post callback touches controls. The state kept across passes
    /// (probe results, retransmission baselines, previous live flag, log timing) lives in these
    /// locals, so it resets each time the loop is started.
    /// </summary>
    private async Task RunDiagnosticsLoopAsync(DiagnosticsView view, CancellationToken ct)
    {
        // Resolved once per loop run; the result is only used for probing while no established
        // stream socket supplies a remote address.
        var dnsProbeTarget = await ResolveProbeTargetAsync().ConfigureAwait(false);
        long? lastTcpMs = null;
        bool? lastTcpOk = null;
        long lastTcpProbeTick = 0;
        long lastLogTick = 0;

        // Two baselines come from the same first reading: previousRetrans moves forward every pass
        // to produce per-second deltas, while diagnosticsRetransBase stays fixed to count
        // everything since this loop began.
        var initialTcpStats = TryGetSystemTcpStats();
        var previousRetrans = initialTcpStats?.retrans;
        var diagnosticsRetransBase = initialTcpStats?.retrans;
        // Set only on the transition into a live stream and cleared when it stops, so
        // stream-lifetime counts start again with each stream.
        long? streamRetransBase = null;
        long streamStartTick = 0;
        var previousStreamLive = false;
        var retransSinceLog = 0L;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var now = Environment.TickCount64;
                var ffmpeg = _ffmpeg;
                // Exceptions from the process object count as not running, and the socket scan is
                // skipped entirely while stopped.
                var streamLive = ffmpeg != null && SafeIsProcessRunning(ffmpeg);
                var socket = streamLive ? FindRtmpsSocket() : RtmpsSocketSnapshot.Missing;
                // When the stream socket is established, the probe hits the same remote address
                // the stream uses; otherwise it falls back to the address resolved at startup.
                var connectedTarget = socket.Found && socket.State == TcpState.Established
                    ? socket.RemoteAddress
                    : dnsProbeTarget;

                // The zero check forces a probe on the first pass. Because the tick is stored
                // after the await, the five seconds are measured from the end of the last probe,
                // which can itself take up to its 1500 ms timeout.
                if (now - lastTcpProbeTick >= 5000 || lastTcpProbeTick == 0)
                {
                    var probe = await ProbeTcpAsync(connectedTarget, DefaultRtmpsPort, ct).ConfigureAwait(false);
                    lastTcpOk = probe.ok;
                    // A failed probe clears the time, so later checks see either a failure or a
                    // real duration, never a stale figure.
                    lastTcpMs = probe.ok ? probe.ms : null;
                    lastTcpProbeTick = Environment.TickCount64;
                }

                // These fields are read with Volatile and Interlocked so each pass sees the latest
                // values stored elsewhere, and 64-bit counters are read as a whole.
                var ffmpegSpeed = Volatile.Read(ref _lastFfmpegSpeed);
                var ffmpegFps = Volatile.Read(ref _lastFfmpegFps);
                var ffmpegProgressSeen = Interlocked.Read(ref _lastFfmpegProgressSeenMs);
                // long.MaxValue stands for "no progress seen yet"; the encoder detail text checks
                // for it and prints "--" instead of an age.
                var ffmpegProgressAge = ffmpegProgressSeen > 0
                    ? Math.Max(0, Environment.TickCount64 - ffmpegProgressSeen)
                    : long.MaxValue;
                var capturePipe = _wgcCapture?.GetDiagnosticsSnapshot();
                var serverPipeline = _telemetryClient?.GetPipelineSnapshot();
                var retransNow = TryGetSystemTcpStats();
                long retransDelta = 0;
                if (retransNow.HasValue)
                {
                    if (previousRetrans.HasValue)
                        retransDelta = Math.Max(0, retransNow.Value.retrans - previousRetrans.Value);
                    previousRetrans = retransNow.Value.retrans;
                    // Accumulates across passes until a log sample is written, so each logged
                    // figure covers exactly the time since the previous sample.
                    retransSinceLog += retransDelta;
                }

                if (streamLive && !previousStreamLive)
                {
                    // A start tick or baseline already recorded elsewhere wins; without one, this
                    // pass's clock and counter stand in, making stream lifetime counts begin at
                    // zero here.
                    var startedAt = Interlocked.Read(ref _streamDiagnosticStartTickMs);
                    streamStartTick = startedAt > 0 ? startedAt : now;

                    var captured = Interlocked.Read(ref _streamTcpRetransBaseline);
                    // A negative stored baseline means none was recorded, so the current counter
                    // is used, or null when the counter could not be read.
                    streamRetransBase = captured >= 0
                        ? captured
                        : (retransNow.HasValue ? retransNow.Value.retrans : null);
                }
                else if (!streamLive && previousStreamLive)
                {
                    streamStartTick = 0;
                    streamRetransBase = null;
                }

                var streamUptimeMs = streamLive && streamStartTick > 0
                    ? Math.Max(0L, now - streamStartTick)
                    : 0L;
                // The first 15 seconds of a stream are treated as warm-up. Example: at 12000 ms
                // uptime a speed of 0.95 produces "Starting / recovering" as a warning, while at
                // 16000 ms the same speed becomes "Encoder is not keeping up".
                var startupWindow = streamLive && streamUptimeMs < 15000;

                var retransFromStart = retransNow.HasValue && streamRetransBase.HasValue
                    ? Math.Max(0L, retransNow.Value.retrans - streamRetransBase.Value)
                    : 0L;
                var retransFromDiagnostics = retransNow.HasValue && diagnosticsRetransBase.HasValue
                    ? Math.Max(0L, retransNow.Value.retrans - diagnosticsRetransBase.Value)
                    : 0L;

                // Any one of these trips the flag: a write stuck for 250 ms or more, a last write
                // that took 250 ms or more, or a slow write or skipped frame within the last three
                // seconds.
                var pipeStalled = streamLive
                    && capturePipe.HasValue
                    && (capturePipe.Value.WriteInProgressAgeMs >= 250
                        || capturePipe.Value.LastWriteMs >= 250
                        || capturePipe.Value.LastSlowWriteAgeMs <= 3000
                        || capturePipe.Value.LastSkipAgeMs <= 3000);
                // Requires progress to have been seen at least once, so a stream with no progress
                // yet is reported as "Waiting for FFmpeg" instead of stalled.
                var ffmpegProgressStalled = streamLive && ffmpegProgressSeen > 0
                    && ffmpegProgressAge >= 2500;
                // NaN speed means unknown and never counts as slow; 0.97 leaves a small margin
                // below real-time 1.0x.
                var encoderNotKeepingUp = streamLive && !startupWindow
                    && !double.IsNaN(ffmpegSpeed) && ffmpegSpeed < 0.97;
                var socketOpen = socket.Found && socket.State == TcpState.Established;
                // Gives the connection five seconds after start to become established before it is
                // reported as missing.
                var socketMissingAfterStartup = streamLive && streamUptimeMs >= 5000 && !socketOpen;
                var rtmpsConnectFailed = lastTcpOk is false;
                // A failed probe also counts as slow. Example: 200 ms is only elevated (warning
                // color), 600 ms is slow (bad color), and a failure is slow with no time shown.
                var rtmpsConnectSlow = rtmpsConnectFailed || (lastTcpMs is { } msv && msv >= 500);
                var rtmpsConnectElevated = lastTcpMs is { } elevatedMs && elevatedMs >= 150;
                var recentRetransmissions = streamLive && retransDelta > 0;

                // -1 marks an age that does not apply, which keeps it below every staleness
                // threshold and shows as "--" on the cards.
                var ingestAge = streamLive && serverPipeline is not null
                    ? serverPipeline.CurrentIngestFreshnessMs : -1;
                var rtspAge = streamLive && serverPipeline is not null
                    ? serverPipeline.CurrentRtspFreshnessMs : -1;
                var streamerDeliveryStale = streamLive && serverPipeline is not null
                    && serverPipeline.DeliveryAgeMs >= 3000;
                var serverIngestStale = streamLive && serverPipeline is not null
                    && ingestAge >= 3000;
                var serverIngestRecentStall = streamLive && serverPipeline is not null
                    && ingestAge >= 1500;
                // Output freshness is only judged while at least one reader is connected, since
                // without viewers the output has nothing to send.
                var serverReaderSeen = streamLive && serverPipeline is { Readers: > 0 };
                var serverOutputStale = serverReaderSeen && rtspAge >= 3000;
                var serverOutputRecentStall = serverReaderSeen && rtspAge >= 1500;

                string verdict;
                string verdictColor;
                // Branches are checked in priority order and the first match wins, so the combined
                // findings near the top hide the single-cause ones below. Example: a stalled pipe
                // together with new retransmissions reports TCP recovery with backpressure (bad),
                // and never reaches the network or FFmpeg warnings further down.
                if (!streamLive)
                {
                    verdict = "Stream stopped";
                    verdictColor = DiagIdle;
                }
                else if (socketMissingAfterStartup)
                {
                    verdict = "RTMPS socket is not established";
                    verdictColor = DiagBad;
                }
                else if ((pipeStalled || ffmpegProgressStalled) && recentRetransmissions)
                {
                    verdict = "TCP recovery coincides with stream backpressure";
                    verdictColor = DiagBad;
                }
                else if (serverPipeline is not null && serverIngestStale && !ffmpegProgressStalled && !encoderNotKeepingUp)
                {
                    verdict = "RTMPS → MediaMTX ingest is stalling";
                    verdictColor = DiagBad;
                }
                else if (serverPipeline is { Readers: > 0 } && serverOutputStale && !serverIngestStale)
                {
                    verdict = "MediaMTX → RTSP output is stalling";
                    verdictColor = DiagBad;
                }
                else if (pipeStalled &&
                         (rtmpsConnectSlow || rtmpsConnectElevated || recentRetransmissions))
                {
                    verdict = "Network / RTMPS backpressure suspected";
                    verdictColor = DiagWarn;
                }
                else if (pipeStalled)
                {
                    verdict = "FFmpeg is blocking the capture pipe";
                    verdictColor = DiagWarn;
                }
                else if (ffmpegProgressStalled)
                {
                    verdict = "FFmpeg progress stalled";
                    verdictColor = DiagBad;
                }
                else if (ffmpegProgressSeen == 0)
                {
                    verdict = "Waiting for FFmpeg";
                    verdictColor = DiagWarn;
                }
                else if (startupWindow && !double.IsNaN(ffmpegSpeed) && ffmpegSpeed < 0.97)
                {
                    verdict = "Starting / recovering";
                    verdictColor = DiagWarn;
                }
                else if (encoderNotKeepingUp)
                {
                    verdict = "Encoder is not keeping up";
                    verdictColor = DiagBad;
                }
                else if (rtmpsConnectSlow || serverOutputRecentStall || serverIngestRecentStall || streamerDeliveryStale)
                {
                    verdict = "Network / server delay observed";
                    verdictColor = DiagWarn;
                }
                else if (recentRetransmissions || rtmpsConnectElevated)
                {
                    verdict = "Healthy · TCP recovery observed";
                    verdictColor = DiagWarn;
                }
                else
                {
                    verdict = "Everything healthy";
                    verdictColor = DiagHealthy;
                }

                var encoderValue = streamLive && !double.IsNaN(ffmpegFps)
                    ? $"{ffmpegFps:0.0} FPS"
                    : (streamLive ? "Starting" : "--");

                var encoderDetail = !streamLive
                    ? "Stream stopped"
                    : $"{_currentTelemetryInfo?.Encoder ?? "FFmpeg"} · {(!double.IsNaN(ffmpegSpeed) ? ffmpegSpeed.ToString("0.000", CultureInfo.InvariantCulture) + "x" : "--")} · progress {(ffmpegProgressAge == long.MaxValue ? "--" : FormatAge(ffmpegProgressAge))}";

                // Red for a stall or steady slowness, amber during warm-up when the speed is
                // unknown or below 0.97, otherwise green.
                var encoderColor = !streamLive
                    ? DiagIdle
                    : ffmpegProgressStalled || encoderNotKeepingUp
                        ? DiagBad
                        : startupWindow && (double.IsNaN(ffmpegSpeed) || ffmpegSpeed < 0.97)
                            ? DiagWarn
                            : DiagHealthy;

                // Shows whichever is larger, the last write's duration or how long the current
                // write has been pending, so a write that has not finished still raises the
                // figure.
                var pipeValue = streamLive && capturePipe.HasValue
                    ? $"{Math.Max(capturePipe.Value.LastWriteMs, capturePipe.Value.WriteInProgressAgeMs)} ms"
                    : "--";

                var pipeDetail = !streamLive || !capturePipe.HasValue
                    ? "Stream stopped"
                    : $"worst {capturePipe.Value.WorstWriteMs} ms · skipped {capturePipe.Value.SkippedTicks}";

                var pipeColor = !streamLive
                    ? DiagIdle
                    : pipeStalled
                        ? DiagWarn
                        : DiagHealthy;

                // Shows the probe outcome only while live; while stopped the probe still runs but
                // its result is hidden.
                var rtmpsValue = streamLive ? (lastTcpOk is false ? "Failed" : lastTcpMs.HasValue ? $"{lastTcpMs.Value} ms" : "--") : "--";

                var rtmpsDetail = !streamLive
                    ? "Stream stopped"
                    : (socketOpen
                        ? $"connected · {socket.RemoteAddress}:{DefaultRtmpsPort}"
                        : "stream socket not established");

                var rtmpsColor = !streamLive
                    ? DiagIdle
                    : socketMissingAfterStartup || rtmpsConnectSlow
                        ? DiagBad
                        : rtmpsConnectElevated
                            ? DiagWarn
                            : DiagHealthy;

                // The value is the change since the previous pass, roughly one second. The detail
                // counts from stream start while live and from the first reading of this loop
                // while stopped.
                var retransValue = streamLive
                    ? retransDelta.ToString(CultureInfo.InvariantCulture)
                    : "--";

                var retransDetail = streamLive
                    ? $"{retransFromStart} stream lifetime"
                    : $"{retransFromDiagnostics} diagnostics lifetime";

                var retransColor = !streamLive
                    ? DiagIdle
                    : recentRetransmissions ? DiagWarn : DiagHealthy;

                string ingestValue, ingestDetail, ingestColor;
                if (!streamLive)
                {
                    ingestValue = "--";
                    ingestDetail = "Stream stopped";
                    ingestColor = DiagIdle;
                }
                else if (serverPipeline is null)
                {
                    ingestValue = "Waiting";
                    ingestDetail = "Deploy telemetry v9 pipeline watcher";
                    ingestColor = DiagIdle;
                }
                else
                {
                    ingestValue = ingestAge >= 0 ? $"{ingestAge} ms" : "--";
                    // A positive byte rate adds a throughput figure and the clock round-trip time,
                    // where a negative RTT shows as "syncing"; with no rate only a caption is
                    // shown.
                    ingestDetail = serverPipeline.IngestBytesPerSecond > 0
                        ? FormatRate(serverPipeline.IngestBytesPerSecond) + " · clock RTT "
                          + (serverPipeline.ClockRttMs >= 0 ? serverPipeline.ClockRttMs + " ms" : "syncing")
                        : "MediaMTX input freshness";
                    // 3000 ms or more of ingest age is red, and 1500 ms or more, or a delivery age
                    // of 3000 ms or more, is amber.
                    ingestColor = serverIngestStale ? DiagBad
                        : serverIngestRecentStall || streamerDeliveryStale ? DiagWarn : DiagHealthy;
                }

                string rtspValue, rtspDetail, rtspColor;
                if (!streamLive)
                {
                    rtspValue = "--";
                    rtspDetail = "Stream stopped";
                    rtspColor = DiagIdle;
                }
                else if (serverPipeline is null)
                {
                    rtspValue = "Waiting";
                    rtspDetail = "Server telemetry not available yet";
                    rtspColor = DiagIdle;
                }
                else if (serverPipeline.Readers <= 0)
                {
                    rtspValue = "No viewer";
                    rtspDetail = "No RTSP reader connected";
                    rtspColor = DiagIdle;
                }
                else
                {
                    rtspValue = rtspAge >= 0 ? $"{rtspAge} ms" : "--";
                    rtspDetail = $"{serverPipeline.RtspPacketsPerSecond} pkt/s · {serverPipeline.Readers} reader{(serverPipeline.Readers == 1 ? "" : "s")}";
                    rtspColor = serverOutputStale ? DiagBad
                        : serverOutputRecentStall || streamerDeliveryStale ? DiagWarn : DiagHealthy;
                }

                // All values are computed above and captured by the closure, so the callback only
                // copies strings into controls. Post queues the work and the loop does not wait
                // for it to run.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // Copies text and color from header blocks found by name in this window, so
                    // the readouts show what the header currently shows.
                    CopyHeaderTelemetry("EncodingDelayText", view.EncoderSpeedReadout);
                    CopyHeaderTelemetry("HlsTelemetryText", view.HlsReadout);
                    CopyHeaderTelemetry("ServerStatsText", view.LiveStreamsReadout);

                    SetMetric(view.Encoder, encoderValue, encoderDetail, encoderColor);
                    SetMetric(view.Pipe, pipeValue, pipeDetail, pipeColor);
                    SetMetric(view.Rtmps, rtmpsValue, rtmpsDetail, rtmpsColor);
                    SetMetric(view.Retrans, retransValue, retransDetail, retransColor);
                    SetMetric(view.ServerIngest, ingestValue, ingestDetail, ingestColor);
                    SetMetric(view.RtspOutput, rtspValue, rtspDetail, rtspColor);
                    SetDiagValue(view.Summary, verdict, verdictColor);
                });

                var stateChanged = streamLive != previousStreamLive;
                // Example: while live a sample is written about every second, and while stopped
                // about every five; any stall or a change between live and stopped writes one on
                // that pass regardless.
                var logInterval = streamLive ? 1000 : 5000;
                if (now - lastLogTick >= logInterval || pipeStalled || ffmpegProgressStalled || stateChanged)
                {
                    WriteDiagnosticsSample(
                        streamLive,
                        ffmpegSpeed,
                        ffmpegFps,
                        ffmpegProgressAge,
                        capturePipe,
                        lastTcpOk,
                        lastTcpMs,
                        socket,
                        retransSinceLog,
                        retransFromStart,
                        retransFromDiagnostics,
                        serverPipeline,
                        verdict);
                    // Resetting after the write starts the next sample's retransmission count from
                    // zero.
                    retransSinceLog = 0;
                    lastLogTick = now;
                }

                // Updated after the transition checks and the log decision so both compare against
                // the previous pass.
                previousStreamLive = streamLive;

                try
                {
                    // Sleeping after the work makes each pass last about one second plus its
                    // sampling time, and up to 1.5 s more on passes that probe.
                    await Task.Delay(1000, ct).ConfigureAwait(false);
                }
                catch
                {
                    // Any failure of the delay, including cancellation, ends the loop directly.
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Leaves the target untouched when no block with that name exists; it must run on the UI
    /// thread because it reads and writes controls.
    /// </summary>
    private void CopyHeaderTelemetry(string sourceName, TextBlock target)
    {
        var source = this.FindControl<TextBlock>(sourceName);
        if (source is null) return;
        target.Text = source.Text;
        target.Foreground = source.Foreground;
    }

    /// <summary>
    /// Any exception from HasExited is treated as not running.
    /// </summary>
    private static bool SafeIsProcessRunning(Process process)
    {
        try { return !process.HasExited; }
        catch { return false; }
    }

    /// <summary>
    /// Under one second prints whole milliseconds, otherwise seconds with one decimal: 999 gives
    /// "999 ms" and 2500 gives "2.5 s".
    /// </summary>
    private static string FormatAge(long milliseconds)
    {
        if (milliseconds < 1000) return $"{milliseconds} ms";
        return $"{milliseconds / 1000.0:0.0} s";
    }

    /// <summary>
    /// Takes bytes per second but prints bits: 1,500,000 B/s gives "12.0 Mbps", 2,000 B/s gives "16
    /// Kbps", and 500 B/s gives "4000 bps".
    /// </summary>
    private static string FormatRate(long bytesPerSecond)
    {
        if (bytesPerSecond >= 1_000_000) return $"{bytesPerSecond * 8 / 1_000_000.0:0.0} Mbps";
        if (bytesPerSecond >= 1_000) return $"{bytesPerSecond * 8 / 1_000.0:0} Kbps";
        return $"{bytesPerSecond * 8} bps";
    }

    /// <summary>
    /// The value always uses the given color. The detail uses it too, except for the healthy color,
    /// where a separate fixed color is used. A new brush is built on each call.
    /// </summary>
    private static void SetMetric(MetricView metric, string value, string detail, string color)
    {
        metric.Value.Text = value;
        metric.Value.Foreground = new SolidColorBrush(Color.Parse(color));
        metric.Detail.Text = detail;
        metric.Detail.Foreground = new SolidColorBrush(Color.Parse(color == DiagHealthy ? "#82CDB1" : color));
    }

    private static void SetDiagValue(TextBlock text, string value, string color)
    {
        text.Text = value;
        text.Foreground = new SolidColorBrush(Color.Parse(color));
    }

    /// <summary>
    /// Prefers the host's first IPv4 address, then any address, then the host name itself; a failed
    /// lookup also returns the name, so the probe can still try to connect.
    /// </summary>
    private async Task<string> ResolveProbeTargetAsync()
    {
        var host = ActiveIngestHost;

        try
        {
            var addresses = await System.Net.Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
            var preferred = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                            ?? addresses.FirstOrDefault();
            return preferred?.ToString()
                   ?? host;
        }
        catch
        {
            return host;
        }
    }

    /// <summary>
    /// Any failure, including the 1500 ms timeout or cancellation from the parent token, returns
    /// (false, 0) instead of throwing. When a name is passed, the measured time also covers
    /// resolving it.
    /// </summary>
    private static async Task<(bool ok, long ms)> ProbeTcpAsync(string host, int port, CancellationToken parentCt)
    {
        try
        {
            // The linked source ends the connect attempt when either the parent token is cancelled
            // or the timeout fires.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(parentCt);
            timeout.CancelAfter(1500);

            using var client = new TcpClient();
            var sw = Stopwatch.StartNew();
            await client.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);
            sw.Stop();
            return (true, sw.ElapsedMilliseconds);
        }
        catch
        {
            return (false, 0);
        }
    }

    /// <summary>
    /// Scans every active TCP connection on the machine, not just this process's, and picks one
    /// whose remote port matches: an established one first, then one still connecting, otherwise
    /// any other. An empty result or an exception from the scan yields Missing.
    /// </summary>
    private static RtmpsSocketSnapshot FindRtmpsSocket()
    {
        try
        {
            var connection = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Where(c => c.RemoteEndPoint.Port == DefaultRtmpsPort)
                .OrderByDescending(c => c.State == TcpState.Established)
                .ThenByDescending(c => c.State == TcpState.SynSent)
                .FirstOrDefault();

            if (connection is null) return RtmpsSocketSnapshot.Missing;

            return new RtmpsSocketSnapshot(
                true,
                connection.State,
                connection.LocalEndPoint.Port,
                connection.RemoteEndPoint.Address.ToString());
        }
        catch
        {
            return RtmpsSocketSnapshot.Missing;
        }
    }
}
