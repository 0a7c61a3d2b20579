/*
 * Builds three parts of the main window in code: a modal bug-report dialog, a notice banner filled
 * from a remote JSON document, and a single-instance diagnostics window. The dialog checks the
 * message and the optional email, posts them as JSON through BugReportHttp, and keeps the typed
 * text on any failure so it can be retried or copied. The notice refresh runs when the window
 * opens and every five minutes after that. A flag stops refreshes from overlapping, and they stop
 * once the window closes and the shared cancellation source is cancelled. The diagnostics window
 * creates a cancellation source when it opens and cancels it when it closes; the trace button and
 * the background metrics loop both use that source.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Net.Http.Json;
using System.Text.Json;
using System.Net;
using System.ComponentModel.DataAnnotations;

namespace BraroLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the dialog entirely in code and awaits it as a modal child of owner. The task
    /// completes only after the dialog is closed.
    /// </summary>
    private async Task ShowReportBugDialogAsync(Window owner)
    {
        var dialog = new Window
        {
            Title = "Report a bug — Belrevan",
            Width = 590,
            Height = 535,
            MinWidth = 470,
            MinHeight = 480,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush(_activeTheme.AppBackground),
        };

        // MaxLength caps typing at 4000 characters. The 15-character minimum is checked only when
        // Send is clicked.
        var description = new TextBox
        {
            Watermark = "What happened? What were you doing, and how can I reproduce it?",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 190,
            MaxLength = 4000,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = Brush(_activeTheme.ControlBackground),
            Foreground = Brushes.White,
        };
        var replyEmail = new TextBox
        {
            Watermark = "you@example.com (optional)",
            MaxLength = 254,
            Background = Brush(_activeTheme.ControlBackground),
            Foreground = Brushes.White,
        };
        // Shared status line for every outcome: validation errors, copy confirmation, progress,
        // success and failure text are all written here.
        var feedback = new TextBlock
        {
            Text = "Only your message, optional reply email and app version are sent. No logs are attached.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("#B1A7C1"),
            FontSize = 11,
        };

        var cancel = new Button { Content = "Cancel", Padding = new Thickness(15, 8) };
        var copy = new Button { Content = "Copy report", Padding = new Thickness(15, 8) };
        var send = new Button
        {
            Content = "Send report",
            Padding = new Thickness(17, 8),
            Background = Brush(_activeTheme.Accent),
            Foreground = Brush(_activeTheme.AccentText),
            FontWeight = FontWeight.SemiBold,
        };
        cancel.Click += (_, _) => dialog.Close();
        // Copies the raw, untrimmed text even when it is empty. Nothing is validated and nothing
        // is sent.
        copy.Click += async (_, _) =>
        {
            await CopyToClipboardAsync(description.Text ?? string.Empty);
            feedback.Text = "Report text copied to clipboard.";
        };

        send.Click += async (_, _) =>
        {
            // Both fields are trimmed before checks, so "   short   " counts as 5 characters and
            // is rejected.
            var message = description.Text?.Trim() ?? string.Empty;
            var email = replyEmail.Text?.Trim() ?? string.Empty;
            if (message.Length < 15)
            {
                feedback.Text = "Please describe the issue in at least 15 characters.";
                return;
            }
            // An empty email is allowed. Any non-empty value must pass EmailAddressAttribute, or
            // the click ends here with the button still enabled.
            if (email.Length > 0 && !new EmailAddressAttribute().IsValid(email))
            {
                feedback.Text = "Please enter a valid reply email, or leave it empty.";
                return;
            }

            // Disabling the button before the await stops a second click from posting a duplicate
            // report while the first is in flight.
            send.IsEnabled = false;
            send.Content = "Sending…";
            feedback.Text = "Submitting your report securely…";
            try
            {
                // Uses the assembly version when present, otherwise a fixed fallback string.
                var appVersion = typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "1.4.0";
                var payload = new
                {
                    Message = message,
                    Email = email,
                    AppVersion = appVersion,
                    Website = "",
                };
                // PostAsJsonAsync serializes the anonymous object with System.Text.Json web
                // defaults, so the property names go out in camelCase.
                var response = await BugReportHttp.PostAsJsonAsync(BugReportEndpoint, payload);
                // The inner try/finally disposes the response on every path, including the early
                // return on success.
                try
                {
                    if (response.IsSuccessStatusCode)
                    {
                        feedback.Foreground = Brush("#81DFB1");
                        feedback.Text = "Report sent successfully. Thank you! 💜";
                        send.Content = "Sent";
                        // After success the fields are locked and the return skips the re-enable
                        // lines below, so the button stays disabled and reads "Sent".
                        description.IsReadOnly = true;
                        replyEmail.IsReadOnly = true;
                        return;
                    }
                    // Only three status codes get a dedicated message. Any other status shows its
                    // number; for example, a 500 displays "Could not send (HTTP 500)".
                    feedback.Text = response.StatusCode switch
                    {
                        HttpStatusCode.NotFound => "The reporting service is not deployed yet. Please try after the server update.",
                        HttpStatusCode.TooManyRequests => "Too many reports from this connection. Please try again later.",
                        HttpStatusCode.ServiceUnavailable => "Email service is temporarily unavailable. Please try again later.",
                        _ => $"Could not send (HTTP {(int)response.StatusCode}). Your text has been kept.",
                    };
                }
                finally { response.Dispose(); }
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, never the message text or email.
                Log($"WARNING: Bug report submission failed: {ex.GetType().Name}");
                feedback.Text = "Connection failed. Your text is still here — try again or copy it.";
            }
            // Reached after a non-success status or an exception. Re-enabling here lets the user
            // retry with the same text.
            send.IsEnabled = true;
            send.Content = "Send report";
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 9,
            Children = { copy, cancel, send }
        };
        // Row 3 is the only star row, so the description box takes all extra height when the
        // dialog is resized. The other rows size to their content.
        var content = new Grid
        {
            Margin = new Thickness(18),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto,Auto"),
            RowSpacing = 10
        };
        var title = new TextBlock
        {
            Text = "Report a bug",
            Foreground = Brush(_activeTheme.Accent),
            FontWeight = FontWeight.Bold,
            FontSize = 21,
        };
        var subtitle = new TextBlock
        {
            Text = "Describe the issue and I'll receive it at support@vendor.example.",
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
        };
        var emailSection = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "Reply email (optional)", Foreground = Brushes.White },
                replyEmail,
                new TextBlock { Text = "What happened?", Foreground = Brushes.White },
            }
        };
        content.Children.Add(title);
        content.Children.Add(subtitle);
        Grid.SetRow(subtitle, 1);
        content.Children.Add(emailSection);
        Grid.SetRow(emailSection, 2);
        content.Children.Add(description);
        Grid.SetRow(description, 3);
        content.Children.Add(feedback);
        Grid.SetRow(feedback, 4);
        content.Children.Add(buttons);
        Grid.SetRow(buttons, 5);
        dialog.Content = content;

        await dialog.ShowDialog(owner);
    }

    private void InitializeDeveloperNotice()
    {
        // The timer starts immediately, but its first tick comes five minutes later. The Opened
        // handler supplies the first fetch.
        _developerNoticeTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _developerNoticeTimer.Tick += async (_, _) => await RefreshDeveloperNoticeAsync();

        Opened += async (_, _) => await RefreshDeveloperNoticeAsync();
        // Cancelling the token makes any in-flight request throw. It also makes every later call,
        // including queued timer ticks, exit at the guard in RefreshDeveloperNoticeAsync.
        Closed += (_, _) =>
        {
            _developerNoticeTimer?.Stop();
            _developerNoticeCancellation.Cancel();
        };
        _developerNoticeTimer.Start();
    }

    private async Task RefreshDeveloperNoticeAsync()
    {
        // Timer ticks and the Opened event can both trigger a refresh. This flag drops a call
        // while another is still awaiting the network.
        if (_developerNoticeRefreshing || _developerNoticeCancellation.IsCancellationRequested) return;
        _developerNoticeRefreshing = true;

        try
        {
            // Cache-busting the static notice matters because this is runtime
            // control from the developer, not a versioned application asset.
            var endpoint = $"{DeveloperNoticeUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            using var response = await DeveloperNoticeHttp.GetAsync(endpoint, _developerNoticeCancellation.Token);
            // Rejects a declared body larger than 8192 bytes before reading it. A response without
            // a Content-Length passes this check, which is why the string length is checked again
            // below.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 8192) return;

            var json = await response.Content.ReadAsStringAsync(_developerNoticeCancellation.Token);
            if (json.Length > 8192) return;

            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;
            // Only a literal JSON true shows the banner. A missing field, false, "true" as a
            // string or 1 all hide it.
            if (!root.TryGetProperty("enabled", out var enabled) || enabled.ValueKind != JsonValueKind.True)
            {
                DeveloperNoticeBanner.IsVisible = false;
                return;
            }
            // A missing or non-string message leaves the banner exactly as the previous refresh
            // left it, unlike the hide cases around it.
            if (!root.TryGetProperty("message", out var messageElement) ||
                messageElement.ValueKind != JsonValueKind.String) return;

            var message = (messageElement.GetString() ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(message))
            {
                DeveloperNoticeBanner.IsVisible = false;
                return;
            }
            // Long messages are cut to 260 characters plus an ellipsis. For example, a
            // 300-character notice is shown as its first 260 characters followed by "…".
            DeveloperNoticeText.Text = message.Length <= 260 ? message : message[..260] + "…";
            // Normalized to lowercase without spaces, so " Warning " matches "warning". A missing
            // or non-string type becomes "info", which the appearance switch treats as the default
            // style.
            _developerNoticeKind = root.TryGetProperty("type", out var typeElement) &&
                typeElement.ValueKind == JsonValueKind.String
                ? (typeElement.GetString() ?? "info").Trim().ToLowerInvariant()
                : "info";
            DeveloperNoticeBanner.IsVisible = true;
            // Called after setting IsVisible, because the appearance method returns early while
            // the banner is hidden.
            UpdateDeveloperNoticeAppearance();
        }
        catch (OperationCanceledException) when (_developerNoticeCancellation.IsCancellationRequested)
        {
            // Cancellation caused by the window closing ends quietly. The filter lets a
            // cancellation from any other source, such as a request timeout, fall through to the
            // general catch.
            return;
        }
        catch (Exception)
        {
            // Existing streaming controls remain available if the developer
            // notice endpoint is temporarily unavailable.
        }
        finally
        {
            // Runs after every early return inside try as well, so the guard flag can never stay
            // set.
            _developerNoticeRefreshing = false;
        }
    }

    private void UpdateDeveloperNoticeAppearance()
    {
        // When hidden, the banner is left untouched and its colors are applied on the next refresh
        // that shows it.
        if (!DeveloperNoticeBanner.IsVisible) return;
        // "maintenance" and "warning" share colors and differ only in label. Any unrecognized
        // kind, including "info", takes the active theme's accent colors.
        var (label, accent, background, border) = _developerNoticeKind switch
        {
            "maintenance" => ("MAINTENANCE", "#F4C782", "#171419", "#6C5233"),
            "warning" => ("IMPORTANT", "#F4C782", "#171419", "#6C5233"),
            "outage" => ("SERVICE STATUS", "#FFAAA8", "#20151B", "#854451"),
            _ => ("DEVELOPER NOTICE", _activeTheme.Accent, _activeTheme.AppBackground, _activeTheme.AccentBorder),
        };
        DeveloperNoticeLabel.Text = label;
        DeveloperNoticeLabel.Foreground = Brush(accent);
        DeveloperNoticeIcon.Foreground = Brush(accent);
        DeveloperNoticeBanner.Background = Brush(background);
        DeveloperNoticeBanner.BorderBrush = Brush(border);
    }

    /// <summary>
    /// Resolves next to the application binaries, not in a per-user folder.
    /// </summary>
    private static string DiagnosticsLogPath =>
        Path.Combine(AppContext.BaseDirectory, "belrevan-diagnostics.log");

    private void InitializeDiagnostics()
    {
        DiagnosticsBtn.Click += (_, _) => ShowDiagnosticsWindow();
    }

    private void ShowDiagnosticsWindow()
    {
        // Only one diagnostics window exists at a time. A second click brings the open one forward
        // instead of creating another.
        if (_diagnosticsWindow is not null)
        {
            try { _diagnosticsWindow.Activate(); } catch { }
            return;
        }

        var view = CreateDiagnosticsView();
        var window = new Window
        {
            Title = "Belrevan diagnostics",
            Width = 720,
            Height = 620,
            MinWidth = 650,
            MinHeight = 540,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush(_activeTheme.AppBackground),
            Content = BuildDiagnosticsContent(view)
        };

        // Assigned before Show so that a click arriving while the window opens activates it rather
        // than building a duplicate.
        _diagnosticsWindow = window;
        _diagnosticsCts = new CancellationTokenSource();
        // The token is captured once. Both the trace handler and the metrics loop stop when this
        // window's source is cancelled on close.
        var ct = _diagnosticsCts.Token;
        view.TraceButton.Click += async (_, _) => await RunTraceRouteAsync(view, ct);
        view.OpenLogButton.Click += (_, _) => OpenDiagnosticsLogFolder();
        // Cancels, disposes and clears both fields, so the next click builds a fresh window with a
        // new cancellation source.
        window.Closed += (_, _) =>
        {
            try { _diagnosticsCts?.Cancel(); } catch { }
            _diagnosticsCts?.Dispose();
            _diagnosticsCts = null;
            _diagnosticsWindow = null;
        };
        window.Show(this);
        // Not awaited, so this method returns as soon as the window is shown while the loop keeps
        // running on the captured token.
        RunDiagnosticsLoopAsync(view, ct);
    }

    private DiagnosticsView CreateDiagnosticsView()
    {
        // The local factories give every metric its own TextBlocks, because an Avalonia control
        // can have only one parent. Each metric starts as "--" and "Waiting" in the idle color.
        MetricView Metric() => new()
        {
            Value = new TextBlock { Text = "--", Foreground = Brush(DiagIdle), FontSize = 24, FontWeight = FontWeight.SemiBold },
            Detail = new TextBlock { Text = "Waiting", Foreground = Brush(DiagIdle), FontSize = 10, TextWrapping = TextWrapping.Wrap }
        };
        TextBlock StatusReadout(string initialText) => new()
        {
            Text = initialText,
            Foreground = Brush("#CEC4E0"),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Button ActionButton(string label) => new()
        {
            Content = label,
            Background = Brush(_activeTheme.AccentSoft),
            Foreground = Brush(DiagText),
            BorderBrush = Brush(_activeTheme.AccentBorder),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 8)
        };

        return new DiagnosticsView
        {
            Encoder = Metric(),
            EncoderSpeedReadout = StatusReadout("Encode: --"),
            HlsReadout = StatusReadout("HLS: --"),
            LiveStreamsReadout = StatusReadout("Mochis live: --"),
            Pipe = Metric(),
            Rtmps = Metric(),
            Retrans = Metric(),
            ServerIngest = Metric(),
            RtspOutput = Metric(),
            Summary = new TextBlock { Text = "Stream stopped", Foreground = Brush(DiagIdle), FontSize = 15, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
            Path = new TextBox
            {
                Text = "Trace path only when you need it. It targets the live RTMPS socket when available.",
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.NoWrap,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                Height = 115,
                Background = Brush(_activeTheme.ControlBackground),
                Foreground = Brush("#EDE8F5"),
                BorderBrush = Brush(_activeTheme.AccentBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10)
            },
            TraceButton = ActionButton("Trace path"),
            OpenLogButton = ActionButton("Open log folder")
        };
    }
}
