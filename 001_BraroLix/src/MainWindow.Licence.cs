/*
 * Starts the Mochi Account at window start-up and turns the account's tier into what the window
 * allows: Lite streams at 1280:720 only and has no VRChat control. The two sign-in steps are
 * wrapped for the sign-in dialog, which wants (ok, message) and "MFA_REQUIRED" for the code step.
 * The relay asks whether a stream needs an account, and the account hands out publish tokens.
 */
using System.Net.Http.Json;
using Avalonia.Controls;

namespace BraroLix;

internal enum MochiAccountNoticeAction { CreateAccount, SignIn, Skip }

public partial class MainWindow
{
    private const string LiteResolution = "1280:720";

    private bool HasStandardLicense => _licensedTier >= ClientMochiTier.Standard;

    /// <summary>A suspended account keeps Lite whatever its plan says.</summary>
    private static ClientMochiTier EffectiveTier(MochiAccountProfile profile) =>
        profile.Suspended ? ClientMochiTier.Lite : ParseTier(profile.Tier);

    private bool IsLicensedResolution(string resolution) => HasStandardLicense || resolution == LiteResolution;

    private string EnforceLicensedResolution(string resolution) =>
        IsLicensedResolution(resolution) ? resolution : LiteResolution;

    /// <summary>
    /// Greys out what the tier does not include, moves an unlicensed choice back to what is
    /// allowed, and then restores the saved choices the tier allows.
    /// </summary>
    private void ApplyLicenseStateToUi()
    {
        _preferenceUpdatesSuppressed++;
        try
        {
        foreach (var item in ResCombo.Items.OfType<ComboBoxItem>())
            item.IsEnabled = IsLicensedResolution(item.Content?.ToString() ?? "");
        if (ResCombo.SelectedItem is ComboBoxItem { IsEnabled: false })
            ResCombo.SelectedItem = ResCombo.Items.OfType<ComboBoxItem>().First(item => item.IsEnabled);
        VrchatControlCheck.IsEnabled = VrchatKeyboardCheck.IsEnabled = HasStandardLicense;
        if (!HasStandardLicense) VrchatControlCheck.IsChecked = VrchatKeyboardCheck.IsChecked = false;
        ApplySavedLicensedPreferences();
        }
        finally { _preferenceUpdatesSuppressed--; }
    }

    private (string AccountId, string Tier) GetTelemetryAccountIdentity() =>
        (_mochiAccountNeedsSignIn ? "" : _mochiAccountSession?.Profile.ServerAccountId ?? "", _licensedTier.ToString());

    private async Task<(bool Ok, string Message)> SignInToMochiAccountAsync(string? email, string? password)
    {
        try
        {
            return await LoginMochiPasswordAsync(email ?? "", password ?? "")
                ? (false, "MFA_REQUIRED")
                : (true, _mochiAccountStatus);
        }
        catch (InvalidOperationException ex) { return (false, ex.Message); }
    }

    /// <summary>A recovery code is sent like an authenticator code; the server tells them apart.</summary>
    private async Task<(bool Ok, string Message)> CompleteMochiMfaSignInAsync(string? code, bool trustDevice, bool recovery)
    {
        try
        {
            await CompleteMochiTwoFactorAsync(code ?? "", trustDevice);
            return (true, _mochiAccountStatus);
        }
        catch (InvalidOperationException ex) { return (false, ex.Message); }
    }

    private static HttpClient CreateMochiAccountHttpClient() =>
        new(new HttpClientHandler { CookieContainer = MochiAccountCookies, UseCookies = true })
        {
            BaseAddress = new Uri(MochiAccountBaseUrl + "/"),
            Timeout = TimeSpan.FromSeconds(15)
        };

    /// <summary>
    /// Loads the saved session, or asks for an account once the window is open when there is none.
    /// </summary>
    private void InitializeMochiAccount()
    {
        var session = LoadProtectedAccountSession();
        if (session != null)
        {
            RestoreMochiAccountCookies(session);
            _mochiAccountSession = session;
            _mochiAccountNeedsSignIn = string.IsNullOrWhiteSpace(session.Token);
            _licensedTier = _mochiAccountNeedsSignIn ? ClientMochiTier.Lite : EffectiveTier(session.Profile);
            _mochiAccountStatus = _mochiAccountNeedsSignIn ? "Session expired • sign in again" : LicenceStatusText(session.Profile);
        }
        ApplyLicenseStateToUi();
        Opened += async (_, _) =>
        {
            if (_mochiAccountSession != null) await RefreshMochiAccountAsync(quiet: true);
            else await ShowMochiAccountRequirementNoticeAsync();
        };
    }

    /// <summary>Null when the relay cannot be asked, so an unknown answer does not block streaming.</summary>
    private async Task<bool?> BelrevanStreamRequiresAccountAsync(CancellationToken ct)
    {
        try
        {
            var policy = await RelayHttp.GetFromJsonAsync<BelrevanStreamPolicyResponse>(
                $"https://{_activeRelay.WatchHost}/belrevan/v1/stream-policy", MochiAccountJson, ct).ConfigureAwait(false);
            return policy?.RequireAccount;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Log("Stream policy unavailable: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A cached token is reused until it is close to expiry; otherwise the account issues one for
    /// this key. Null when none is issued, and the relay then decides.
    /// </summary>
    private async Task<string?> GetPublishTokenAsync(string key, CancellationToken ct)
    {
        if (_publishTokens.Get(key, DateTimeOffset.UtcNow) is { } cached) return cached;
        try
        {
            using var response = await MochiAccountHttp.PostAsJsonAsync("api/belrevan/publish-token",
                new { streamKey = key, region = _activeRelay.Id }, MochiAccountJson, ct).ConfigureAwait(false);
            var reply = await response.Content.ReadFromJsonAsync<BelrevanPublishTokenResponse>(MochiAccountJson, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode && reply is { Ok: true, Token: { } token } && PublishTokenCache.IsTokenFor(token, key))
            {
                _publishTokens.Set(key, token, reply.ExpiresUtc);
                return token;
            }
            Log("No publish token: " + (reply?.Error ?? $"HTTP {(int)response.StatusCode}"));
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException
                                   || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            Log("No publish token: " + ex.Message);
        }
        return null;
    }

    /// <summary>Tells the relay about the key so a watch link works while the ingest connects.</summary>
    private async Task RegisterStreamForFallbackAsync(string ingestHost, string key, string? publishToken, CancellationToken ct)
    {
        try
        {
            using var response = await RelayHttp.PostAsync(StreamLinks.RegisterUrl(ingestHost, key, publishToken), null, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) Log($"Stream registration refused: HTTP {(int)response.StatusCode}");
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            Log("Stream registration failed: " + ex.Message);
        }
    }
}
