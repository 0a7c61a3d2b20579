/*
 * Handles the window's account side: a sign-up dialog, password and two-factor sign-in, saving and
 * restoring session cookies, pairing this install with the account, refreshing the licence, and
 * signing out. Every state-changing POST first fetches a request verification token from
 * api/auth/csrf and sends it as a header. A completed sign-in loads api/me and builds a
 * MochiAccountSession from the profile and the auth cookie. It then tries to pair the install,
 * captures cookies, saves the session and updates the tier, status and UI. Refresh re-validates
 * the current session and can keep a cached tier offline; rejection or sign-out drops the tier to
 * Lite. The fields _mochiAccountSession, _mochiAccountNeedsSignIn, _licensedTier and
 * _mochiAccountStatus carry this state between the paths.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Data;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace BraroLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows a modal sign-up form over owner. Only a dialog result of true, set after the register
    /// call succeeds, chains straight into the sign-in dialog. Cancel, Escape or closing the window
    /// just returns.
    /// </summary>
    private async Task ShowMochiRegistrationDialogAsync(Window owner)
    {
        // SizeToContent.Height lets the dialog grow with its content up to MaxHeight. Past that,
        // the ScrollViewer added by BuildMochiAccountDialogContent scrolls the form.
        var dialog = new Window
        {
            Title = "Create a Mochi Account",
            Width = 455,
            MaxHeight = 610,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = ThemeBackground
        };
        // The display name is capped at 80 characters. The email and password fields get no length
        // cap here.
        var displayName = MakeMochiRegistrationField("Display name (optional)");
        displayName.MaxLength = 80;
        var email = MakeMochiRegistrationField("Email");
        email.Watermark = "you@example.com";
        var password = MakeMochiRegistrationField("Password", true);
        password.Watermark = "At least 8 characters";
        var confirmation = MakeMochiRegistrationField("Confirm password", true);
        var fields = new StackPanel { Spacing = 7 };
        fields.Children.Add(MochiRegistrationLabel("Display name (optional)"));
        fields.Children.Add(displayName);
        fields.Children.Add(MochiRegistrationLabel("Email"));
        fields.Children.Add(email);
        fields.Children.Add(MochiRegistrationLabel("Password"));
        fields.Children.Add(password);
        fields.Children.Add(MochiRegistrationLabel("Confirm password"));
        fields.Children.Add(confirmation);
        // Stays hidden until a validation or server error needs to be shown, and is hidden again
        // at the start of each submit.
        var message = new TextBlock { IsVisible = false, TextWrapping = TextWrapping.Wrap };
        var submit = MakeMochiAccountDialogButton("Create account", true);
        // IsDefault lets Enter trigger submit, and IsCancel lets Escape trigger the Cancel
        // button's handler.
        submit.IsDefault = true;
        var close = MakeMochiAccountDialogButton("Cancel");
        close.IsCancel = true;
        close.Click += (_, _) => dialog.Close(false);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        actions.Children.Add(close);
        actions.Children.Add(submit);
        // Shared by the submit handler and the Closing handler, so the window cannot close while
        // the register request is running.
        var submitting = false;
        // Cancelling Closing blocks every close path during the request, including the title bar.
        // The success path therefore clears the flag before calling Close(true).
        dialog.Closing += (_, eventArgs) =>
        {
            if (submitting)
                eventArgs.Cancel = true;
        };
        // Focus is posted at Background priority so it runs after the opened window has settled.
        // It lands on the first field, the display name.
        dialog.Opened += (_, _) => _ = Dispatcher.UIThread.InvokeAsync(
            () => displayName.Focus(),
            DispatcherPriority.Background);
        submit.Click += async (_, _) =>
        {
            // A null Text becomes empty, so an untouched email field fails the first check below.
            var normalizedEmail = email.Text?.Trim() ?? string.Empty;
            message.Text = string.Empty;
            message.IsVisible = false;

            // The checks run in order: email present, password length, then match. Each stops at
            // the first failure, shows one message and focuses the field at fault.
            if (normalizedEmail.Length == 0)
            {
                message.Text = "Enter your email address.";
                message.IsVisible = true;
                email.Focus();
                return;
            }

            // The pattern also fails on null Text. The password is not trimmed, so spaces count
            // toward the 8 characters.
            if (password.Text is not { Length: >= 8 })
            {
                message.Text = "Password must be at least 8 characters.";
                message.IsVisible = true;
                password.Focus();
                return;
            }

            // Ordinal comparison, so the two entries must match exactly, including case.
            if (!string.Equals(password.Text, confirmation.Text, StringComparison.Ordinal))
            {
                message.Text = "The two password fields do not match.";
                message.IsVisible = true;
                confirmation.Focus();
                return;
            }

            // Every input and both buttons are locked while the request runs, which prevents a
            // second submit or edits to values already sent.
            submit.IsEnabled = false;
            close.IsEnabled = false;
            displayName.IsEnabled = false;
            email.IsEnabled = false;
            password.IsEnabled = false;
            confirmation.IsEnabled = false;
            submitting = true;
            submit.Content = "Creating…";

            try
            {
                // The trimmed display name may be empty or null, and the password is sent exactly
                // as typed. On failure the helper throws with the server's error or the given
                // fallback message.
                await MochiAccountAuthPostAsync(
                    "api/auth/register",
                    new
                    {
                        displayName = displayName.Text?.Trim(),
                        email = normalizedEmail,
                        password = password.Text
                    },
                    "Could not create your Mochi Account.");
                // The flag must be cleared first, or the Closing handler would cancel this Close.
                submitting = false;
                dialog.Close(true);
            }
            catch (Exception ex)
            {
                // Any exception restores the form to its editable state and shows ex.Message
                // directly to the user.
                Log("Mochi Account registration failed: " + ex.Message);
                message.Text = ex.Message;
                message.IsVisible = true;
                submitting = false;
                submit.IsEnabled = true;
                close.IsEnabled = true;
                displayName.IsEnabled = true;
                email.IsEnabled = true;
                password.IsEnabled = true;
                confirmation.IsEnabled = true;
                submit.Content = "Create account";
                password.Focus();
            }
        };

        dialog.Content = BuildMochiAccountDialogContent(new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    Text = "Create your Mochi Account",
                    Foreground = Brush(_activeTheme.Text),
                    FontSize = 21,
                    FontWeight = FontWeight.Bold
                },
                fields,
                message,
                actions
            }
        });
        // ShowDialog returns null when the window is closed without a result, so only an explicit
        // true continues to sign-in.
        if (await dialog.ShowDialog<bool?>(owner) == true)
            await ShowMochiSignInDialogAsync(owner);
    }

    /// <summary>
    /// Wraps dialog content in a themed rounded card. The inner ScrollViewer lets tall content
    /// scroll once the window reaches its MaxHeight.
    /// </summary>
    private Border BuildMochiAccountDialogContent(Control content)
    {
        return new Border
        {
            Margin = new Thickness(18),
            Background = ThemeCardBackground,
            BorderBrush = Brush(_activeTheme.AccentBorder),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16),
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = content
            }
        };
    }

    /// <summary>
    /// Primary buttons take the accent fill and accent text colour, while secondary ones use the
    /// soft accent with normal text.
    /// </summary>
    private Button MakeMochiAccountDialogButton(string label, bool primary = false)
    {
        return new Button
        {
            Content = label,
            Background = Brush(primary ? _activeTheme.Accent : _activeTheme.AccentSoft),
            Foreground = Brush(primary ? _activeTheme.AccentText : _activeTheme.Text),
            BorderBrush = Brush(primary ? _activeTheme.Accent : _activeTheme.AccentBorder),
            FontWeight = FontWeight.SemiBold,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8)
        };
    }

    /// <summary>
    /// PasswordChar '\0' means no masking. The automation name carries the label because the
    /// visible label is a separate TextBlock.
    /// </summary>
    private TextBox MakeMochiRegistrationField(string label, bool isPassword = false)
    {
        var field = new TextBox
        {
            PasswordChar = isPassword ? '●' : '\0',
            Background = Brush(_activeTheme.ControlBackground),
            BorderBrush = Brush(_activeTheme.AccentBorder),
            Foreground = Brush(_activeTheme.Text)
        };
        AutomationProperties.SetName(field, label);
        return field;
    }

    /// <summary>
    /// Uses a fixed colour rather than a theme colour, so it does not follow _activeTheme.
    /// </summary>
    private static TextBlock MochiRegistrationLabel(string label)
    {
        return new TextBlock
        {
            Text = label,
            Foreground = Brush("#D7CDE5"),
            FontSize = 11
        };
    }

    /// <summary>
    /// Returns true when the server asks for a second factor, in which case no session is built yet
    /// and CompleteMochiTwoFactorAsync must follow. Returns false once sign-in has fully completed.
    /// </summary>
    private async Task<bool> LoginMochiPasswordAsync(string email, string password)
    {
        email = email.Trim();
        // Only the email is trimmed. A password made entirely of whitespace is rejected, but other
        // passwords are sent unchanged.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            throw new InvalidOperationException("Enter your email and password.");

        try
        {
            var login = await MochiAccountAuthPostAsync(
                "api/auth/login",
                new { email, password, rememberMe = true });
            if (login.RequiresTwoFactor)
                return true;

            await CompleteMochiAccountSignInAsync();
            return false;
        }
        catch (HttpRequestException ex)
        {
            Log("Mochi Account sign-in network error: " + ex.Message);
            throw new InvalidOperationException("Mochi Account could not be reached.");
        }
        catch (TaskCanceledException)
        {
            throw new InvalidOperationException("Mochi Account timed out.");
        }
    }

    /// <summary>
    /// Second step after LoginMochiPasswordAsync returned true. The code is trimmed, and
    /// rememberMachine is passed through to the server unchanged.
    /// </summary>
    private async Task CompleteMochiTwoFactorAsync(string code, bool rememberMachine)
    {
        code = code.Trim();
        if (string.IsNullOrWhiteSpace(code))
            throw new InvalidOperationException("Enter your authenticator or recovery code.");

        try
        {
            var login = await MochiAccountAuthPostAsync(
                "api/auth/login/2fa",
                new { code, rememberMe = true, rememberMachine });
            // MochiAccountAuthPostAsync returns a successful two-factor challenge instead of
            // throwing. That response, and any reply without Ok, is treated here as not completed.
            if (!login.Ok || login.RequiresTwoFactor)
                throw new InvalidOperationException("Two-factor verification was not completed.");
            await CompleteMochiAccountSignInAsync();
        }
        catch (HttpRequestException)
        {
            throw new InvalidOperationException("Mochi Account could not be reached.");
        }
        catch (TaskCanceledException)
        {
            throw new InvalidOperationException("Mochi Account timed out.");
        }
    }

    /// <summary>
    /// Shared POST helper. It fetches a fresh verification token on every call, posts the payload
    /// as JSON with that token, and returns the parsed login reply or throws
    /// InvalidOperationException.
    /// </summary>
    private static async Task<MochiWebLoginResponse> MochiAccountAuthPostAsync(
        string path,
        object payload,
        string failureMessage = "Could not sign in to Mochi Account.")
    {
        // GetFromJsonAsync throws on a non-success status, so a failed token fetch surfaces as
        // HttpRequestException rather than the message below.
        var csrf = await MochiAccountHttp.GetFromJsonAsync<MochiCsrfResponse>("api/auth/csrf", MochiAccountJson);
        if (csrf == null || string.IsNullOrWhiteSpace(csrf.Token))
            throw new InvalidOperationException("Mochi Account did not return a request verification token.");

        using var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(payload, options: MochiAccountJson)
        };
        request.Headers.TryAddWithoutValidation("RequestVerificationToken", csrf.Token);
        using var response = await MochiAccountHttp.SendAsync(request);

        MochiWebLoginResponse? result = null;
        // A body that is not JSON is ignored here, so error pages fall through to
        // ReadApiErrorAsync below.
        try
        {
            result = await response.Content.ReadFromJsonAsync<MochiWebLoginResponse>(MochiAccountJson);
        }
        catch (JsonException)
        {
        }

        // A challenge is returned even when Ok is false. For example, 200 with requiresTwoFactor
        // true returns here, while 401 with the same flag falls through and throws.
        if (result?.RequiresTwoFactor == true && response.IsSuccessStatusCode)
            return result;
        // The server's Error text takes precedence. Otherwise ReadApiErrorAsync builds the message
        // from the response, with failureMessage as its fallback.
        if (!response.IsSuccessStatusCode || result?.Ok != true)
            throw new InvalidOperationException(result?.Error ?? await ReadApiErrorAsync(response, failureMessage));
        return result;
    }

    /// <summary>
    /// Turns a successful login into a stored session. It needs api/me to report an authenticated
    /// account and the login to have left the auth cookie in MochiAccountCookies.
    /// </summary>
    private async Task CompleteMochiAccountSignInAsync()
    {
        var me = await GetCurrentMochiAccountAsync();
        if (me == null || !me.Authenticated)
            throw new InvalidOperationException("Signed in, but the Mochi Account session could not be loaded.");
        var authCookie = GetMochiAccountAuthCookie();
        if (authCookie == null || string.IsNullOrWhiteSpace(authCookie.Value))
            throw new InvalidOperationException("Signed in, but Belrevan could not save the account session.");

        // Setting LastValidatedUtc to now starts the offline grace window used by
        // RefreshMochiAccountAsync.
        var session = new MochiAccountSession
        {
            Token = authCookie.Value,
            ExpiresUtc = GetMochiAccountCookieExpiryUtc(authCookie),
            LastValidatedUtc = DateTime.UtcNow,
            Profile = ProfileFromWeb(me)
        };
        CaptureMochiAccountCookies(session);
        // The session is assigned before pairing because TryPairBelrevanInstallAsync returns
        // false for any session that is not the current one.
        _mochiAccountSession = session;
        _mochiAccountNeedsSignIn = false;
        _licensedTier = EffectiveTier(session.Profile);
        _mochiAccountStatus = LicenceStatusText(session.Profile);
        // A pairing failure does not fail sign-in. The reason is appended to the status text
        // instead.
        if (!await TryPairBelrevanInstallAsync(session))
            _mochiAccountStatus = _mochiAccountStatus + " • " + _belrevanPairingWarning;
        // Pairing may refresh the session cookies, so capture them again
        // before saving the session.
        CaptureMochiAccountCookies(session);
        SaveProtectedAccountSession(session);
        ApplyLicenseStateToUi();
        RefreshAccountSettingsUi();
        // The telemetry update is started but not awaited, so sign-in completes without waiting
        // for it.
        _ = UpdateActiveTelemetryAccountAsync();
    }

    /// <summary>
    /// Returns true when the install is linked to the session's account. The early false for a
    /// stale or suspended session leaves _belrevanPairingWarning unchanged, while every later
    /// false sets it.
    /// </summary>
    private async Task<bool> TryPairBelrevanInstallAsync(MochiAccountSession session)
    {
        if (!ReferenceEquals(session, _mochiAccountSession) || session.Profile.Suspended)
            return false;
        // A link made less than 24 hours ago is trusted without a request. For example, a link
        // from 23 hours ago returns true offline, while one from 25 hours ago relinks.
        if (!string.IsNullOrWhiteSpace(session.Profile.LinkedAccountId)
            && session.LastLinkedUtc != default
            && DateTime.UtcNow - session.LastLinkedUtc < TimeSpan.FromHours(24))
        {
            return true;
        }

        try
        {
            var csrf = await MochiAccountHttp.GetFromJsonAsync<MochiCsrfResponse>("api/auth/csrf", MochiAccountJson);
            if (csrf == null || string.IsNullOrWhiteSpace(csrf.Token))
                throw new InvalidOperationException("Mochi Account did not return a pairing token.");

            var installId = BelrevanInstallIdentity.GetOrCreate();
            using var request = new HttpRequestMessage(HttpMethod.Post, "api/belrevan/install/link")
            {
                Content = JsonContent.Create(
                    new { installId, appVersion = BelrevanInstallIdentity.AppVersion },
                    options: MochiAccountJson)
            };
            request.Headers.TryAddWithoutValidation("RequestVerificationToken", csrf.Token);
            using var response = await MochiAccountHttp.SendAsync(request);
            // An error body that is not JSON throws JsonException here, which the catch below
            // turns into a delayed pairing.
            var link = await response.Content.ReadFromJsonAsync<BelrevanInstallLinkResponse>(MochiAccountJson);

            // Sign-out or a new sign-in may have replaced the session during the awaits. A stale
            // reply then returns without touching any state.
            if (!ReferenceEquals(session, _mochiAccountSession))
                return false;
            // The link is accepted only with a success status, Ok, the same install id echoed back
            // (case-insensitive), and a non-empty account id.
            if (!response.IsSuccessStatusCode
                || link?.Ok != true
                || !string.Equals(installId, link.InstallId, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(link.AccountId))
            {
                session.Profile.LinkedAccountId = string.Empty;
                session.LastLinkedUtc = default;
                // Only a 409 Conflict with the error install_already_linked gets its own message.
                // Every other rejection reads as pending.
                _belrevanPairingWarning = response.StatusCode == HttpStatusCode.Conflict
                    && link?.Error == "install_already_linked"
                    ? "this install belongs to another account"
                    : "install pairing pending";
                Log("Belrevan install pairing rejected: " + (link?.Error ?? $"HTTP {(int)response.StatusCode}"));
                return false;
            }
            // When the profile has a server account id, the linked account must match it exactly.
            // An empty server id skips this check.
            if (!string.IsNullOrWhiteSpace(session.Profile.ServerAccountId)
                && !string.Equals(link.AccountId, session.Profile.ServerAccountId, StringComparison.Ordinal))
            {
                session.Profile.LinkedAccountId = string.Empty;
                session.LastLinkedUtc = default;
                _belrevanPairingWarning = "install pairing pending";
                Log("Belrevan install pairing rejected: account mismatch");
                return false;
            }
            session.Profile.LinkedAccountId = link.AccountId!;
            session.LastLinkedUtc = DateTime.UtcNow;
            // The warning is reset to the generic text even on success. It is only appended to the
            // status when pairing returns false.
            _belrevanPairingWarning = "install pairing pending";
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            _belrevanPairingWarning = "install pairing pending";
            Log("Belrevan install pairing delayed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns null for 401 or 403 so callers can treat the session as signed out. Other
    /// non-success codes throw HttpRequestException through EnsureSuccessStatusCode.
    /// </summary>
    private async Task<MochiWebMeResponse?> GetCurrentMochiAccountAsync()
    {
        using var response = await MochiAccountHttp.GetAsync("api/me");
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<MochiWebMeResponse>(MochiAccountJson);
    }

    /// <summary>
    /// Re-validates the stored session against api/me and re-pairs the install. quiet only controls
    /// whether a network failure is logged.
    /// </summary>
    private async Task RefreshMochiAccountAsync(bool quiet)
    {
        var session = _mochiAccountSession;
        // With no usable session there is nothing to validate, but the settings UI is still
        // refreshed.
        if (session == null || _mochiAccountNeedsSignIn || string.IsNullOrWhiteSpace(session.Token))
        {
            RefreshAccountSettingsUi();
            return;
        }
        // A call made while another refresh is running returns at once. The finally block always
        // clears the flag, even when an exception propagates.
        if (_accountRefreshInFlight)
            return;
        _accountRefreshInFlight = true;
        try
        {
            var me = await GetCurrentMochiAccountAsync();
            if (!ReferenceEquals(session, _mochiAccountSession))
                return;
            if (me == null || !me.Authenticated)
            {
                UseMochiAccountSessionRejected(session);
                return;
            }

            // Accounts are compared by server id when the new profile has one, otherwise by email
            // ignoring case. ProfileFromWeb never sets LinkedAccountId, so a different account
            // also resets LastLinkedUtc, which forces a relink.
            var previous = session.Profile;
            session.Profile = ProfileFromWeb(me);
            var sameAccount = !string.IsNullOrWhiteSpace(session.Profile.ServerAccountId)
                ? string.Equals(previous.ServerAccountId, session.Profile.ServerAccountId, StringComparison.Ordinal)
                : string.Equals(previous.Email, session.Profile.Email, StringComparison.OrdinalIgnoreCase);
            if (sameAccount)
                session.Profile.LinkedAccountId = previous.LinkedAccountId;
            else
                session.LastLinkedUtc = default;

            // Set before pairing, so a successful api/me call restarts the offline grace window
            // even if pairing fails.
            session.LastValidatedUtc = DateTime.UtcNow;
            var paired = await TryPairBelrevanInstallAsync(session);
            if (!ReferenceEquals(session, _mochiAccountSession))
                return;
            CaptureMochiAccountCookies(session);
            _mochiAccountNeedsSignIn = false;
            _licensedTier = EffectiveTier(session.Profile);
            // Suspension replaces the licence text entirely. Otherwise the pairing warning is
            // appended only when pairing failed.
            _mochiAccountStatus = session.Profile.Suspended
                ? "Account suspended • Lite features only"
                : LicenceStatusText(session.Profile) + (paired ? "" : " • " + _belrevanPairingWarning);
            SaveProtectedAccountSession(session);
            ApplyLicenseStateToUi();
            RefreshAccountSettingsUi();
            _ = UpdateActiveTelemetryAccountAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            if (!ReferenceEquals(session, _mochiAccountSession))
                return;
            // Within the grace period after the last successful validation (inclusive), the cached
            // profile's tier stays in effect. Past it, the client drops to Lite while keeping the
            // session for a later retry.
            if (DateTime.UtcNow - session.LastValidatedUtc <= MochiOfflineLicenceGrace)
            {
                _licensedTier = EffectiveTier(session.Profile);
                _mochiAccountStatus = "Offline • using cached licence";
            }
            else
            {
                _licensedTier = ClientMochiTier.Lite;
                _mochiAccountStatus = "Could not verify licence • Lite features available";
            }
            ApplyLicenseStateToUi();
            RefreshAccountSettingsUi();
            if (!quiet)
                Log("Mochi Account refresh failed: " + ex.Message);
        }
        finally
        {
            _accountRefreshInFlight = false;
        }
    }

    /// <summary>
    /// Keeps the session object but clears its token and cookies, marks it as needing sign-in, and
    /// saves it, so a restart also asks for sign-in. The session file is not deleted here.
    /// </summary>
    private void UseMochiAccountSessionRejected(MochiAccountSession session)
    {
        _mochiAccountNeedsSignIn = true;
        _licensedTier = ClientMochiTier.Lite;
        _mochiAccountStatus = "Session expired • sign in again";
        session.Token = string.Empty;
        session.Cookies.Clear();
        ExpireMochiAccountCookies();
        SaveProtectedAccountSession(session);
        ApplyLicenseStateToUi();
        RefreshAccountSettingsUi();
        _ = UpdateActiveTelemetryAccountAsync();
    }

    /// <summary>
    /// The server logout is best effort, and any failure there is swallowed. Local cookies and
    /// session state are always cleared afterwards.
    /// </summary>
    private async Task LogoutMochiAccountAsync()
    {
        // There is no server call when no session exists or the session already needs sign-in.
        if (_mochiAccountSession != null && !_mochiAccountNeedsSignIn)
        {
            try
            {
                var csrf = await MochiAccountHttp.GetFromJsonAsync<MochiCsrfResponse>("api/auth/csrf", MochiAccountJson);
                if (csrf != null && !string.IsNullOrWhiteSpace(csrf.Token))
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post, "api/auth/logout")
                    {
                        Content = JsonContent.Create(new { }, options: MochiAccountJson)
                    };
                    request.Headers.TryAddWithoutValidation("RequestVerificationToken", csrf.Token);
                    using var _ = await MochiAccountHttp.SendAsync(request);
                }
            }
            catch
            {
            }
        }
        ExpireMochiAccountCookies();
        ClearMochiAccountSession("Signed out • Lite mode");
        await UpdateActiveTelemetryAccountAsync();
    }

    /// <summary>
    /// The server id falls back through AccountId, UserId and Id, then to empty. A blank display
    /// name becomes "Mochi" and a blank tier becomes "Lite".
    /// </summary>
    private static MochiAccountProfile ProfileFromWeb(MochiWebMeResponse data)
    {
        return new MochiAccountProfile
        {
            ServerAccountId = data.AccountId ?? data.UserId ?? data.Id ?? string.Empty,
            DisplayName = string.IsNullOrWhiteSpace(data.DisplayName) ? "Mochi" : data.DisplayName!,
            Email = data.Email ?? string.Empty,
            Verified = data.Verified,
            Tier = string.IsNullOrWhiteSpace(data.Tier) ? "Lite" : data.Tier!,
            IsAdmin = data.IsAdmin,
            Suspended = data.Suspended
        };
    }

    /// <summary>
    /// Copies the live auth cookie into Token and ExpiresUtc and snapshots the other cookies for
    /// saving. If the auth cookie is missing it returns early and leaves the session's existing
    /// values untouched.
    /// </summary>
    private static void CaptureMochiAccountCookies(MochiAccountSession session)
    {
        var authCookie = GetMochiAccountAuthCookie();
        if (authCookie == null || string.IsNullOrWhiteSpace(authCookie.Value))
            return;
        session.Token = authCookie.Value;
        session.ExpiresUtc = GetMochiAccountCookieExpiryUtc(authCookie);
        var now = DateTime.UtcNow;
        // Cookies are gathered from several paths because a cookie scoped to a path such as
        // /api/auth/login is only returned for URLs under that path.
        var urls = new[]
        {
            new Uri(MochiAccountBaseUrl + "/"),
            new Uri(MochiAccountBaseUrl + "/api/auth/login"),
            new Uri(MochiAccountBaseUrl + "/api/auth/login/2fa"),
            new Uri(MochiAccountBaseUrl + "/api/me")
        };
        // The auth cookie needs only a value and not to be expired. Other cookies need an explicit
        // expiry more than an hour away: one expiring in 30 minutes is dropped, one in 2 hours
        // kept. The first of each name and path pair is kept, up to 32.
        session.Cookies = urls.SelectMany(url =>
                MochiAccountCookies.GetCookies(url).Cast<Cookie>())
            .Where(cookie => !string.IsNullOrEmpty(cookie.Value)
                && !cookie.Expired
                && (cookie.Name == MochiAccountAuthCookieName
                    || (cookie.Expires != DateTime.MinValue
                        && cookie.Expires.ToUniversalTime() > now.AddHours(1))))
            .Select(cookie => new MochiSavedCookie
            {
                Name = cookie.Name,
                Value = cookie.Value,
                Path = string.IsNullOrWhiteSpace(cookie.Path) ? "/" : cookie.Path,
                ExpiresUtc = cookie.Expires == DateTime.MinValue
                    ? DateTime.MinValue
                    : cookie.Expires.ToUniversalTime()
            })
            .GroupBy(cookie => (cookie.Name, cookie.Path))
            .Select(group => group.First())
            .Take(32)
            .ToList();
    }

    /// <summary>
    /// The auth cookie is restored from Token, so any saved copy under that name is skipped in the
    /// loop.
    /// </summary>
    private static void RestoreMochiAccountCookies(MochiAccountSession session)
    {
        RestoreMochiAccountCookie(session.Token);
        foreach (var saved in session.Cookies ?? new List<MochiSavedCookie>())
        {
            // An ExpiresUtc of MinValue means no expiry was saved, so only cookies with a real
            // past expiry are dropped.
            if (saved.Name == MochiAccountAuthCookieName
                || string.IsNullOrWhiteSpace(saved.Name)
                || string.IsNullOrWhiteSpace(saved.Value)
                || (saved.ExpiresUtc != DateTime.MinValue && saved.ExpiresUtc <= DateTime.UtcNow))
            {
                continue;
            }
            // A cookie the container rejects is skipped silently, and the remaining cookies are
            // still restored.
            try
            {
                var path = string.IsNullOrWhiteSpace(saved.Path) ? "/" : saved.Path;
                var cookie = new Cookie(saved.Name, saved.Value, path)
                {
                    Secure = true,
                    HttpOnly = true,
                    Expires = saved.ExpiresUtc
                };
                // The cookie is added at the URL of its own path. A path that does not start with
                // "/" falls back to the site root.
                var url = new Uri(MochiAccountBaseUrl + (cookie.Path.StartsWith("/", StringComparison.Ordinal) ? cookie.Path : "/"));
                MochiAccountCookies.Add(url, cookie);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A cookie with no expiry reports DateTime.MaxValue, and a failed conversion does the same.
    /// </summary>
    private static DateTime GetMochiAccountCookieExpiryUtc(Cookie cookie)
    {
        if (cookie.Expires == DateTime.MinValue)
            return DateTime.MaxValue;
        try
        {
            return cookie.Expires.Kind == DateTimeKind.Utc ? cookie.Expires : cookie.Expires.ToUniversalTime();
        }
        catch
        {
            return DateTime.MaxValue;
        }
    }

    /// <summary>
    /// Returns null both when the cookie is absent and when the lookup throws.
    /// </summary>
    private static Cookie? GetMochiAccountAuthCookie()
    {
        try
        {
            return MochiAccountCookies.GetCookies(new Uri(MochiAccountBaseUrl + "/"))[MochiAccountAuthCookieName];
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The auth cookie is recreated without an expiry at the root path. Blank values are ignored
    /// and container errors are swallowed.
    /// </summary>
    private static void RestoreMochiAccountCookie(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;
        try
        {
            var cookie = new Cookie(MochiAccountAuthCookieName, value!, "/")
            {
                Secure = true,
                HttpOnly = true
            };
            MochiAccountCookies.Add(new Uri(MochiAccountBaseUrl + "/"), cookie);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Marks as expired only the cookies the container returns for the root URL.
    /// </summary>
    private static void ExpireMochiAccountCookies()
    {
        try
        {
            foreach (Cookie cookie in MochiAccountCookies.GetCookies(new Uri(MochiAccountBaseUrl + "/")))
                cookie.Expired = true;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Fully resets to Lite: drops the session, clears publish tokens and deletes the saved session
    /// file, ignoring delete errors. _mochiAccountNeedsSignIn is cleared because no session
    /// remains.
    /// </summary>
    private void ClearMochiAccountSession(string status)
    {
        _mochiAccountSession = null;
        _mochiAccountNeedsSignIn = false;
        _licensedTier = ClientMochiTier.Lite;
        _mochiAccountStatus = status;
        _publishTokens.Clear();
        try
        {
            if (File.Exists(MochiAccountSessionPath))
                File.Delete(MochiAccountSessionPath);
        }
        catch
        {
        }
        ApplyLicenseStateToUi();
        RefreshAccountSettingsUi();
    }
}
