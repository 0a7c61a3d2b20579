/*
 * Gathers network and encoder diagnostics for the main window and shows the licence dialog. The
 * route trace picks the live streaming socket's peer or a resolved endpoint, sends TTL-limited
 * ICMP echoes hop by hop, and posts progress to the UI. It then flattens the result into the
 * diagnostics log, under the same DiagnosticsLogGate lock the per-sample writer uses. Encoder
 * selection enumerates hardware adapters and turns them into encoder choices. It runs a cached
 * two-frame FFmpeg trial encode for each choice and returns the first that works, or null for CPU.
 * Work after ConfigureAwait(false) may run off the UI thread, so every control update is posted to
 * Dispatcher.UIThread.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SharpGen.Runtime;
using Vortice.DXGI;

namespace BraroLix;

public partial class MainWindow
{
    /// <summary>
    /// Reads a snapshot of system-wide TCP retransmission counters. The values are host
    /// metrics: they identify whether congestion is happening on this endpoint, but they do not
    /// identify the remote router or ISP hop itself.
    /// </summary>
    private static (long retrans, long Sent)? TryGetSystemTcpStats()
    {
        try
        {
            // The counters cover IPv4 TCP only and are totals for the whole host since the
            // counters started, not for this process.
            var tcp = IPGlobalProperties.GetIPGlobalProperties().GetTcpIPv4Statistics();
            return (tcp.SegmentsResent, tcp.SegmentsSent);
        }
        catch
        {
            // Any platform failure becomes null, so callers must treat the counters as optional.
            return null;
        }
    }

    private static void OpenDiagnosticsLogFolder()
    {
        try
        {
            // Explorer's /select needs an existing file to highlight, so an empty log is created
            // first.
            if (!File.Exists(DiagnosticsLogPath))
                File.WriteAllText(DiagnosticsLogPath, "");

            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{DiagnosticsLogPath}\"",
                UseShellExecute = true
            });
        }
        catch
        {
            // Reached if creating the file or starting Explorer throws; the shell opens the app's
            // base directory instead, and a second failure is ignored.
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = AppContext.BaseDirectory,
                    UseShellExecute = true
                });
            }
            catch { }
        }
    }

    /// <summary>
    /// Runs off the UI thread and touches controls only through posted callbacks. The finally block
    /// always re-enables the trace button once the loop has started, whether it ends by reaching
    /// the target, the hop limit, cancellation or an error.
    /// </summary>
    private async Task RunTraceRouteAsync(
        DiagnosticsView view,
        CancellationToken ct)
    {
        // Returning here leaves the button and path text untouched, because no UI state has been
        // changed yet.
        if (ct.IsCancellationRequested)
            return;

        // Trace the real streaming path, not the website or an arbitrary benchmark host. If RTMPS
        // is up use its current remote IP; before the TCP socket exists resolve the same endpoint
        // without opening a parallel RTMPS connection.
        var remotePath = FindRtmpsSocket();
        // A socket that exists but is not yet Established may have no usable peer, so only an
        // Established socket's remote address is used directly.
        var probeTarget = remotePath.Found && remotePath.State == TcpState.Established
            ? remotePath.RemoteAddress
            : await ResolveProbeTargetAsync().ConfigureAwait(false);
        Dispatcher.UIThread.Post(() =>
        {
            view.TraceButton.IsEnabled = false;
            view.TraceButton.Content = "Tracing…";
            view.Path.Text = $"Tracing RTMPS path to {probeTarget}…";
        });

        // Use ICMP echo TTL probes rather than invoking the Windows tracert command.
        var sb = new StringBuilder();
        sb.AppendLine($"Route to RTMPS endpoint {probeTarget}:{DefaultRtmpsPort}");

        // A small 24-byte payload is enough for an echo probe and keeps each hop cheap.
        var buffer = new byte[24];
        try
        {
            // The worst case is 24 hops × 700 ms, about 17 seconds of waiting before the loop
            // gives up.
            const int maxHops = 24;
            const int timeout = 700;
            for (var ttl = 1; ttl <= maxHops && !ct.IsCancellationRequested; ttl++)
            {
                using var ping = new Ping();
                // The TTL rises by one per iteration, so hop n expires at the nth router and that
                // router reports back. The second argument sets don't-fragment on the probe.
                var options = new PingOptions(ttl, true);
                PingReply reply = null;
                try
                {
                    // A fresh Ping per hop is disposed at the end of each iteration. A send that
                    // throws leaves reply null, and that hop is shown as a silent hop.
                    reply = await ping.SendPingAsync(probeTarget, timeout, buffer, options)
                        .ConfigureAwait(false);
                }
                catch { }

                if (reply is null)
                {
                    // Hop numbers are right-aligned to two columns, e.g. TTL 3 prints as " 3  *".
                    sb.AppendLine($"{ttl,2}  *");
                }
                else if (reply.Status == IPStatus.Success || reply.Status == IPStatus.TtlExpired)
                {
                    var addr = reply.Address?.ToString() ?? "?";
                    // A round-trip time of 0 is shown as "<1 ms" rather than "0 ms".
                    var rtt = reply.RoundtripTime > 0 ? $"{reply.RoundtripTime} ms" : "<1 ms";
                    // The address column is padded to 39 characters, the width of the longest
                    // plain IPv6 address, so RTTs line up.
                    sb.AppendLine($"{ttl,2}  {addr,-39} {rtt}");
                    if (reply.Status == IPStatus.Success)
                        break;
                }
                else
                {
                    // Other statuses, such as timeouts or unreachable replies, print the status
                    // name in place of an RTT.
                    var addr = reply.Address?.ToString() ?? "*";
                    sb.AppendLine($"{ttl,2}  {addr,-39} {reply.Status}");
                }

                // The trace is copied here, on the loop's thread, because the next hop is appended
                // while the callback waits for the UI thread.
                var trace = sb.ToString();
                Dispatcher.UIThread.Post(() => view.Path.Text = trace);
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine("Trace error: " + ex.Message);
        }
        finally
        {
            // The snapshot is logged even on cancellation or error, so partial traces are kept.
            WriteTraceSnapshot(sb.ToString());
            Dispatcher.UIThread.Post(() =>
            {
                view.Path.Text = sb.ToString();
                view.TraceButton.IsEnabled = true;
                view.TraceButton.Content = "Trace path";
            });
        }
    }

    private static void WriteTraceSnapshot(string trace)
    {
        try
        {
            // Newlines become " | " so the whole trace is one log line; e.g. "Route…\r\n 1  *\r\n"
            // becomes "Route… |  1  * |" after Trim removes the trailing space.
            var clean = trace.Replace("\r", "").Replace("\n", " | ").Trim();
            // The shared gate serialises this append with WriteDiagnosticsSample so lines from the
            // two writers do not interleave.
            lock (DiagnosticsLogGate)
            {
                File.AppendAllText(
                    DiagnosticsLogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] " +
                    $"TRACE {clean}{Environment.NewLine}");
            }
        }
        catch { }
    }

    /// <summary>
    /// Appends one self-contained diagnostics sample line to the diagnostics log, combining
    /// client pipeline, network and server pipeline values with the current verdict.
    /// </summary>
    private static void WriteDiagnosticsSample(
        bool streamLive,
        double speed,
        double ffmpegFps,
        long progressAge,
        FreshWgcPipeStreamer.DiagnosticsSnapshot? capture,
        bool? tcpOk,
        long? tcpMs,
        RtmpsSocketSnapshot socket,
        long retransDelta,
        long streamRetransLifetime,
        long diagnosticsRetransLifetime,
        ServerPipelineSnapshot server,
        string verdict)
    {
        // Every failure is swallowed, so a log write problem never reaches the sampling caller.
        try
        {
            // A null capture snapshot collapses to placeholders so the line keeps the same key
            // layout.
            var capturePipeline = capture is null
                ? "frame=-- pump=--"
                : $"frame={capture.Value.FrameId} pump={capture.Value.PumpFps:0.0} " +
                  $"pipeLast={capture.Value.LastWriteMs}ms " +
                  $"pipeBlockedNow={capture.Value.WriteInProgressAgeMs}ms " +
                  $"pipeWorst={capture.Value.WorstWriteMs}ms " +
                  $"slowLifetime={capture.Value.SlowPipeWrites} " +
                  $"skippedLifetime={capture.Value.SkippedTicks} " +
                  $"captureToPipeUs={capture.Value.CaptureToPipeUs} captureToPipeWorstUs={capture.Value.WorstCaptureToPipeUs}";
            var serverPipeline = server is null
                ? "serverIngestAge=-- serverRtspAge=--"
                : $"serverIngestAge={server.CurrentIngestFreshnessMs}ms serverRtspAge={server.CurrentRtspFreshnessMs}ms " +
                  $"serverIngestBps={server.IngestBytesPerSecond} serverRtspPps={server.RtspPacketsPerSecond} " +
                  $"readers={server.Readers} clockRtt={server.ClockRttMs}ms";
            var socketSummary = socket.Found
                ? $"{socket.State}:{socket.LocalPort}->{socket.RemoteAddress}:{DefaultRtmpsPort}"
                : "--";

            // Sentinels map to "--": NaN for speed and fps, long.MaxValue for progress age.
            // Invariant culture keeps '.' as the decimal mark, e.g. speed 0.98765 prints "0.988".
            // For tcp, true with a time prints "42ms", false prints "failed", and anything else
            // prints "--".
            var line =
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] " +
                $"live={streamLive} " +
                $"speed={(double.IsNaN(speed) ? "--" : speed.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture))} " +
                $"ffmpegFps={(double.IsNaN(ffmpegFps) ? "--" : ffmpegFps.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture))} " +
                $"progressAge={(progressAge == long.MaxValue ? "--" : progressAge + "ms")} " +
                $"{capturePipeline} " +
                $"tcp={(tcpOk == true && tcpMs is not null ? tcpMs + "ms" : tcpOk == false ? "failed" : "--")} " +
                $"socket=\"{socketSummary}\" tcpRetransDelta={retransDelta} " +
                $"tcpRetransStream={streamRetransLifetime} " +
                $"tcpRetransDiag={diagnosticsRetransLifetime} " +
                $"{serverPipeline} " +
                $"verdict=\"{verdict}\"";

            lock (DiagnosticsLogGate)
            {
                File.AppendAllText(DiagnosticsLogPath, line + Environment.NewLine);
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns non-basic-render GPU vendors in Windows' high-performance preference order.
    /// A driverless/WARP adapter is not a useful NVENC or AMF encoder target.
    /// </summary>
    private uint[] GetPreferredGpuVendors()
    {
        // Returns an empty array when DXGI cannot create the factory, which the caller treats as
        // no GPU.
        var hr = DXGI.CreateDXGIFactory1<IDXGIFactory6>(out var factory);
        if (hr.Failure || factory is null)
        {
            Log("GPU encoding: Windows could not enumerate graphics adapters.");
            return [];
        }

        using var _ = factory;
        var vendors = new List<uint>();
        // Enumeration stops at the first failing HRESULT, which DXGI returns once the index passes
        // the last adapter. Results come in high-performance preference order.
        for (uint index = 0;
             factory.EnumAdapterByGpuPreference(index, GpuPreference.HighPerformance,
                     out IDXGIAdapter1 adapter) is { Success: true } && adapter is not null;
             index++)
        {
            // Each adapter is disposed at the end of its iteration; only its vendor ID outlives
            // it.
            using var __ = adapter;
            var description = adapter.Description1;
            // Software adapters such as the basic render driver are skipped. Two adapters from one
            // vendor add that vendor ID twice.
            if ((description.Flags & AdapterFlags.Software) != 0)
                continue;
            vendors.Add(description.VendorId);
        }
        return [.. vendors];
    }

    /// <summary>
    /// Performs a real 2-frame FFmpeg encode on the actual FreshWgc dimensions. This catches
    /// driver/codec failures before the stream is launched, and falls back to the CPU when no
    /// GPU encoder works.
    /// </summary>
    private async Task<GpuEncoderProbe> SelectGpuEncoderAsync(
        string ffmpegPath,
        BgraFrameLayout frame,
        int fps,
        int bitrate,
        bool restarting,
        CancellationToken stop)
    {
        VideoEncoder[] choices;
        try
        {
            // DXGI errors surface as SharpGenException; they are logged and treated as no hardware
            // choices, which leads to the CPU notice.
            choices = [.. FfmpegCommand.HardwareEncoders(GetPreferredGpuVendors())];
        }
        catch (SharpGenException ex)
        {
            Log("GPU detector failed: " + ex.Message);
            choices = [];
        }

        // ffmpegPath must name an existing file, because Length is read for the cache key on the
        // first loop pass.
        var ffmpeg = new FileInfo(ffmpegPath);
        foreach (var encoder in choices)
        {
            stop.ThrowIfCancellationRequested();
            // The executable's path, write time and size are in the key, so replacing the FFmpeg
            // binary forces a fresh probe. So does any change of encoder, frame layout, fps or
            // bitrate.
            var key = new GpuEncoderProbeKey(
                ffmpegPath,
                ffmpeg.LastWriteTimeUtc,
                ffmpeg.Length,
                encoder,
                frame,
                fps,
                bitrate);
            // A cached failure is retested unless the stream is restarting.
            if (!_gpuEncoderProbes.TryGetValue(key, out var probe)
                || (!probe.Supported && !restarting))
            {
                // Each probe can take up to 3 seconds, so a restart reuses cached failures to
                // avoid repeating those waits. A fresh start retests them in case the driver state
                // changed.
                var supported = await ProbeGpuEncoderAsync(
                    ffmpegPath,
                    encoder,
                    frame,
                    fps,
                    bitrate,
                    stop).ConfigureAwait(false);
                // Throwing here keeps a probe that overlapped cancellation from being cached.
                stop.ThrowIfCancellationRequested();
                probe = new GpuEncoderProbe(encoder, supported);
                _gpuEncoderProbes[key] = probe;
            }
            // Choices are tried in order and the first supported one wins, so the order from
            // HardwareEncoders decides priority.
            if (probe.Supported)
            {
                // VideoEncoder.Amf gets its own label and any other hardware choice gets the other
                // label.
                SetEncoderNotice(encoder == VideoEncoder.Amf
                    ? "Using AMD AMF"
                    : "Using NVIDIA NVENC", stop);
                return probe;
            }
        }

        // No hardware choices gives the "no GPU" text; choices that all failed give the
        // "unavailable" text.
        var notice = choices.Length == 0
            ? "No supported GPU found. Using CPU."
            : "GPU encoder unavailable. Using CPU.";
        Log(notice);
        SetEncoderNotice(notice, stop);
        // Null tells the caller to encode on the CPU.
        return null;
    }

    private void SetEncoderNotice(string text, CancellationToken stop)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Checked when the callback runs, so a notice from a run cancelled in the meantime
            // does not overwrite the current one.
            if (stop.IsCancellationRequested)
                return;
            EncoderNotice.Text = text;
            EncoderNotice.IsVisible = true;
        });
    }

    private async Task<bool> ProbeGpuEncoderAsync(
        string ffmpegPath,
        VideoEncoder encoder,
        BgraFrameLayout frame,
        int fps,
        int bitrate,
        CancellationToken stop)
    {
        // Linked to stop and cancelled after 3 seconds, so either a user stop or the deadline ends
        // the wait.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop);
        deadline.CancelAfter(TimeSpan.FromSeconds(3));
        var psi = new ProcessStartInfo(ffmpegPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        // A lavfi colour source at the capture's size and fps feeds exactly two frames. -xerror
        // makes FFmpeg exit non-zero on the first error, and -loglevel error limits stderr to
        // error lines.
        List<string> arguments =
        [
            "-nostdin", "-hide_banner", "-loglevel", "error", "-xerror",
            "-f", "lavfi", "-i", $"color=size={frame.Width}x{frame.Height}:rate={fps}",
            "-frames:v", "2"
        ];
        arguments.AddRange(FfmpegCommand.VideoEncoderArguments(encoder, fps, bitrate));
        // The null muxer writing to "-" discards the output, so only the encode itself is tested.
        arguments.AddRange(["-f", "null", "-"]);
        foreach (var argument in arguments.ToArray())
            psi.ArgumentList.Add(argument);

        using var process = new Process { StartInfo = psi };
        var started = false;
        var name = FfmpegCommand.EncoderName(encoder);
        try
        {
            stop.ThrowIfCancellationRequested();
            started = process.Start();
            // Stderr is read concurrently before waiting for exit, so a full pipe buffer cannot
            // stall the child process.
            var stderr = process.StandardError.ReadToEndAsync(deadline.Token);
            await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            var failure = await stderr.ConfigureAwait(false);
            // Exit code 0 is the only success signal; stderr is used only in the failure log.
            if (process.ExitCode == 0)
                return true;
            Log($"{name} test encode failed: " + failure.Trim());
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            Log($"{name} test encode timed out.");
        }
        catch (Win32Exception ex)
        {
            Log($"{name} test encode could not start: " + ex.Message);
        }
        finally
        {
            try
            {
                // After a timeout FFmpeg may still be running, so its whole process tree is
                // killed. The started check avoids querying HasExited on a process that never
                // started.
                if (started && !process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException) { }
            catch (Win32Exception ex) { Log($"{name} test process could not be stopped: " + ex.Message); }
        }

        return false;
    }

    /// <summary>
    /// Shows Belrevan-licensed terms followed by third-party/FFmpeg GPL licensing. FFmpeg
    /// is obtained/inspected in the Windows setup, and its full GPLv3 text is bundled.
    /// Setup prepares FFmpeg before streaming; this is a modal dialog and not a separate tab.
    /// </summary>
    private async Task ShowLicenceAgreementDialogAsync(Window owner)
    {
        // Equal minimum and maximum sizes plus CanResize=false fix the dialog at 580×650.
        var dialog = new Window
        {
            Title = "Belrevan licences & cloud terms",
            Width = 580,
            Height = 650,
            MinWidth = 580,
            MinHeight = 650,
            MaxWidth = 580,
            MaxHeight = 650,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush(_activeTheme.AppBackground)
        };

        var content = new StackPanel { Spacing = 16 };
        content.Children.Add(new TextBlock { Text = "Belrevan licence terms ✦", Foreground = Brush(DiagText), FontSize = 24, FontWeight = FontWeight.Bold });
        content.Children.Add(new TextBlock { Text = "Belrevan usage and cloud terms, followed by third-party notices and the FFmpeg GPL licence.", Foreground = Brush("#C7BDD6"), FontSize = 13, TextWrapping = TextWrapping.Wrap });

        content.Children.Add(LicenceSection("Belrevan Lite",
            "Lite is licensed for personal, non-commercial use. This includes personal VRChat use, sharing your own desktop or media, and other non-paid personal activities."));
        content.Children.Add(LicenceSection("Paid licences",
            "Legacy Standard, Monthly and Lifetime licences all unlock the same current paid feature set and permit commercial use, including paid work, business use, paid events, paid teaching, commercial DJ work, monetised services and client work. Monthly rights apply only while the subscription is active; legacy Standard and Lifetime remain paid licences according to the entitlement on the Mochi Account."));
        content.Children.Add(LicenceSection("Mochi cloud fair use",
            "Access to Mochi-hosted streaming infrastructure is provided subject to fair use. Do not intentionally overload the service, bypass service limits, attack or probe infrastructure, interfere with other users, distribute unlawful content, or create unreasonable resource or network load."));
        content.Children.Add(LicenceSection("Suspension for abuse",
            "If an account or stream abuses Mochi-hosted services, hosted access may be limited or suspended to protect the service and other users. Serious or repeated abuse may result in loss of access to Mochi-hosted services."));
        content.Children.Add(LicenceSection("Your content",
            "You are responsible for what you stream and for having permission to share it. Belrevan does not grant rights to third-party movies, music, software, games, personal data, or other content."));

        content.Children.Add(LicenceSection("Third-party notice: FFmpeg",
            "Belrevan uses FFmpeg for streaming. Setup can download a Windows GPL build from FFmpeg-Builds after you agree; FFmpeg is not included in the installer. FFmpeg is copyright the FFmpeg developers. The downloaded GPL build is provided under the GNU General Public License version 3, without warranty. Source and build information: https://github.com/FFmpeg-Builds/FFmpeg-Builds and https://ffmpeg.org/. The full GPLv3 text follows. If you provide your own FFmpeg build, check that build's licence and source information instead. Setup saves the downloaded build's licence as FFMPEG-LICENSE.txt beside the app."));
        // The GPL body comes from an embedded resource, with a fallback message if the resource is
        // absent.
        content.Children.Add(LicenceSection("GNU General Public License, version 3", ReadFfmpegLicence()));

        content.Children.Add(new TextBlock
        {
            Text = "These terms are available at any time from Settings. Belrevan does not force a licence popup on startup. Last updated for Belrevan 1.1.9.",
            Foreground = Brush("#9F93B5"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        });

        var close = new Button
        {
            Content = "Got it",
            HorizontalAlignment = HorizontalAlignment.Right,
            MinWidth = 110,
            Padding = new Thickness(16, 9),
            CornerRadius = new CornerRadius(10),
            Background = Brush(_activeTheme.Accent),
            Foreground = Brush(_activeTheme.AccentText),
            FontWeight = FontWeight.Bold,
            BorderThickness = new Thickness(0)
        };
        close.Click += (_, _) => dialog.Close();

        // Row "*" gives the scrolling terms all remaining height and row "Auto" sizes to the close
        // button, so the button stays visible however long the text is.
        dialog.Content = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children =
            {
                new ScrollViewer
                {
                    // Horizontal scrolling is disabled so wrapped TextBlocks get a finite width
                    // and actually wrap.
                    VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                    Margin = new Thickness(20, 20, 20, 10),
                    Content = content
                },
                new Border { Padding = new Thickness(20, 10, 20, 18), Child = close }
            }
        };
        // The collection initializer cannot set the attached Grid.Row, so the button border is
        // moved to row 1 here. Without this, both children would share row 0 and overlap.
        Grid.SetRow(((Grid)dialog.Content).Children[1], 1);

        // Completes only when the modal dialog closes, e.g. through the close button's Click
        // handler.
        await dialog.ShowDialog(owner);
    }

    private static string ReadFfmpegLicence()
    {
        // The resource name must match the embedded resource's manifest name exactly, or the
        // stream is null.
        using var stream = typeof(MainWindow).Assembly
            .GetManifestResourceStream("BraroLix.FfmpegGPLv3");
        if (stream is null)
            return "The GPL licence text could not be loaded. See https://www.gnu.org/licenses/gpl-3.0.txt.";
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private Border LicenceSection(string title, string text)
    {
        // Each section is a themed rounded card holding a title over wrapped body text.
        var panel = new Border
        {
            Background = Brush(_activeTheme.PanelBackground),
            BorderBrush = Brush(_activeTheme.AccentBorder),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14)
        };
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new TextBlock { Text = title, Foreground = Brush(DiagText), FontWeight = FontWeight.SemiBold });
        stack.Children.Add(new TextBlock { Text = text, Foreground = Brush("#BDB2CC"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
        panel.Child = stack;
        return panel;
    }
}
