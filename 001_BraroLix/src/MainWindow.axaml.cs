/*
 * Builds the account section of the settings window and the modal dialogs it opens, all driven by
 * three shared fields: the current session, a flag saying that session needs a fresh sign-in, and
 * a status string. The section builder stores its controls in one holder field so later refreshes
 * and theme passes can reach them, and wires three buttons whose action depends on those two
 * session fields. The refresh method rewrites every text and label from the shared fields and then
 * reapplies theme colours, so it must run after anything that changes the session. The sign-in
 * dialog runs a two-step flow kept in local variables: password first, then an authenticator or
 * recovery code when the first step asks for one. The notice dialog only returns a choice, and the
 * registration or sign-in dialog opens after it closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BraroLix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each call overwrites _accountSettingsUi, so the section built last is the one that later
        /// refreshes and theme passes update; owner is the window the sign-in and registration
        /// dialogs are modal to.
        /// </summary>
        private StackPanel CreateMochiAccountSettingsSection(Window owner)
        {
            var heading = new TextBlock { Text = "Mochi Account", FontSize = 16, FontWeight = FontWeight.SemiBold };
            // These colours are only initial values: the refresh at the end runs the theme pass,
            // which replaces them, including the fixed colour on statusText, which becomes the
            // muted text colour.
            var nameText = new TextBlock { Foreground = Brush(_activeTheme.Text), FontWeight = FontWeight.SemiBold, FontSize = 14 };
            var emailText = new TextBlock { Foreground = Brush(_activeTheme.MutedText), FontSize = 11 };
            var statusText = new TextBlock { Foreground = Brush("#B9AFCB"), FontSize = 11, TextWrapping = TextWrapping.Wrap };
            var tierText = new TextBlock { Foreground = Brush(_activeTheme.Accent), FontWeight = FontWeight.Bold, FontSize = 11 };
            // A corner radius of 99 makes the badge fully rounded at the ends for any height up to
            // about 198 pixels.
            var tierBadge = new Border
            {
                Padding = new Thickness(10, 5),
                CornerRadius = new CornerRadius(99),
                Background = Brush(_activeTheme.AccentSoft),
                BorderBrush = Brush(_activeTheme.AccentBorder),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = tierText
            };

            // Gives the three action buttons a shared size and shape; no colours are set here
            // because the theme pass assigns them.
            Button MakeButton(string text)
            {
                var button = new Button
                {
                    Content = text,
                    MinHeight = 38,
                    Padding = new Thickness(12, 8),
                    CornerRadius = new CornerRadius(10),
                    BorderThickness = new Thickness(1),
                    FontWeight = FontWeight.SemiBold
                };
                return button;
            }

            // The text stack takes the remaining width ("*") and the badge sizes to its content;
            // children default to column 0, so the badge needs the explicit column below.
            var profileRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 12,
                Children =
                {
                    new StackPanel { Spacing = 2, Children = { nameText, emailText, statusText } },
                    tierBadge
                }
            };
            Grid.SetColumn(tierBadge, 1);

            // These labels match the signed-out state, but the refresh below rewrites them from
            // the real session state before the panel is shown.
            var primaryButton = MakeButton("Sign in");
            var secondaryButton = MakeButton("Create account");
            var tertiaryButton = MakeButton("Sign out");

            var actions = new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Children = { primaryButton, secondaryButton, tertiaryButton } };
            var panel = new StackPanel { Spacing = 8, Children = { heading, profileRow, actions } };

            // Both the refresh and the theme pass return early while this field is null, so
            // nothing updates until this assignment has run.
            _accountSettingsUi = new AccountSettingsUi
            {
                Heading = heading,
                NameText = nameText,
                EmailText = emailText,
                StatusText = statusText,
                TierBadge = tierBadge,
                TierText = tierText,
                PrimaryButton = primaryButton,
                SecondaryButton = secondaryButton,
                TertiaryButton = tertiaryButton
            };

            // With no session, or a session that needs sign-in again, this opens the sign-in
            // dialog; otherwise it opens the account page path in a browser-style call.
            primaryButton.Click += async (_, _) =>
            {
                if (_mochiAccountSession == null || _mochiAccountNeedsSignIn)
                    await ShowMochiSignInDialogAsync(owner);
                else
                    OpenMochiAccountUrl("/#account");
            };
            // The checks run in order: no session opens registration, a session needing sign-in
            // opens the account page, and only a valid session reaches the licence refresh below.
            secondaryButton.Click += async (_, _) =>
            {
                if (_mochiAccountSession == null)
                {
                    await ShowMochiRegistrationDialogAsync(owner);
                    return;
                }

                if (_mochiAccountNeedsSignIn)
                {
                    OpenMochiAccountUrl("/#account");
                    return;
                }

                // The button is disabled while the refresh is awaited so repeated clicks cannot
                // start overlapping refreshes; the "Checking…" label is replaced when the refresh
                // below sets Content from the new state.
                secondaryButton.IsEnabled = false;
                secondaryButton.Content = "Checking…";
                await RefreshMochiAccountAsync(quiet: false);
                secondaryButton.IsEnabled = true;
                RefreshAccountSettingsUi();
            };
            // The button is disabled during sign-out to block a second click; the refresh
            // afterwards hides it whenever the session field has become null.
            tertiaryButton.Click += async (_, _) =>
            {
                tertiaryButton.IsEnabled = false;
                await LogoutMochiAccountAsync();
                tertiaryButton.IsEnabled = true;
                RefreshAccountSettingsUi();
            };

            // The first refresh fills all texts and applies theme colours before the caller places
            // the panel.
            RefreshAccountSettingsUi();
            return panel;
        }

        /// <summary>
        /// Everything shown is derived from the session, the needs-sign-in flag and the status
        /// string, so calling this again is enough to resync the section; it does nothing until the
        /// section exists.
        /// </summary>
        private void RefreshAccountSettingsUi()
        {
            var ui = _accountSettingsUi;
            if (ui is null)
            {
                return;
            }

            var session = _mochiAccountSession;
            var signedIn = session != null;
            // In the signed-out branch the email block keeps whatever text it had, but stays
            // hidden.
            ui.EmailText.IsVisible = signedIn;

            if (session == null)
            {
                // Signed out, the badge shows the free-tier name and the sign-out button is hidden
                // because there is nothing to sign out of.
                ui.NameText.Text = "Not signed in";
                ui.StatusText.Text = _mochiAccountStatus;
                ui.TierText.Text = "Belrevan Lite";
                ui.PrimaryButton.Content = "Sign in";
                ui.SecondaryButton.Content = "Create account";
                ui.TertiaryButton.IsVisible = false;
            }
            else
            {
                // A blank or whitespace display name falls back to a fixed default name.
                ui.NameText.Text = string.IsNullOrWhiteSpace(session.Profile.DisplayName) ? "Mochi" : session.Profile.DisplayName;
                ui.EmailText.Text = session.Profile.Email;
                ui.StatusText.Text = _mochiAccountStatus;
                ui.TierText.Text = $"Belrevan {session.Profile.Tier}";
                // These labels mirror the click handlers: needing sign-in gives "Sign in again"
                // and "My account" (sign-in dialog, account page); otherwise "My account" and
                // "Refresh licence" (account page, licence refresh).
                ui.PrimaryButton.Content = _mochiAccountNeedsSignIn ? "Sign in again" : "My account";
                ui.SecondaryButton.Content = _mochiAccountNeedsSignIn ? "My account" : "Refresh licence";
                ui.TertiaryButton.Content = "Sign out";
                ui.TertiaryButton.IsVisible = true;
            }

            // Colours are reapplied after every refresh so the whole section matches the active
            // theme.
            ApplyAccountSettingsTheme(_activeTheme);
        }

        /// <summary>
        /// Only the primary button gets the accent fill; the secondary and tertiary buttons share
        /// one brush per property through the chained assignments.
        /// </summary>
        private void ApplyAccountSettingsTheme(ThemeChoice theme)
        {
            var ui = _accountSettingsUi;
            if (ui is null)
            {
                return;
            }

            ui.Heading.Foreground = ui.NameText.Foreground = Brush(theme.Text);
            ui.StatusText.Foreground = ui.EmailText.Foreground = Brush(theme.MutedText);
            ui.TierBadge.Background = Brush(theme.AccentSoft);
            ui.TierBadge.BorderBrush = Brush(theme.AccentBorder);
            ui.TierText.Foreground = Brush(theme.Accent);

            ui.PrimaryButton.Background = Brush(theme.Accent);
            ui.PrimaryButton.Foreground = Brush(theme.AccentText);
            ui.PrimaryButton.BorderBrush = Brush(theme.Accent);
            ui.SecondaryButton.Background = ui.TertiaryButton.Background = Brush(theme.ControlBackground);
            ui.SecondaryButton.Foreground = ui.TertiaryButton.Foreground = Brush(theme.Text);
            ui.SecondaryButton.BorderBrush = ui.TertiaryButton.BorderBrush = Brush(theme.AccentBorder);
        }
        /// <summary>
        /// The window's minimum and maximum sizes both equal 430×390, so its size is fixed; it
        /// closes with true on success or false on cancel, and that result is not read here.
        /// </summary>
        private async Task ShowMochiSignInDialogAsync(Window owner)
        {
            var dialog = new Window
            {
                Title = "Sign in to Mochi Account",
                Width = 430,
                Height = 390,
                MinWidth = 430,
                MinHeight = 390,
                MaxWidth = 430,
                MaxHeight = 390,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = ThemeBackground
            };
            var emailBox = new TextBox
            {
                Watermark = "you@example.com",
                Background = Brush(_activeTheme.ControlBackground),
                BorderBrush = Brush(_activeTheme.AccentBorder),
                Foreground = Brush(_activeTheme.Text)
            };
            // PasswordChar masks only what is displayed; the Text property still holds the plain
            // password that is passed to the first sign-in step.
            var passwordBox = new TextBox
            {
                PasswordChar = '●',
                Background = Brush(_activeTheme.ControlBackground),
                BorderBrush = Brush(_activeTheme.AccentBorder),
                Foreground = Brush(_activeTheme.Text)
            };
            // MaxLength of 64 leaves room for recovery codes, which share this box with six-digit
            // authenticator codes.
            var codeBox = new TextBox
            {
                Watermark = "6-digit authenticator code",
                MaxLength = 64,
                Background = Brush(_activeTheme.ControlBackground),
                BorderBrush = Brush(_activeTheme.AccentBorder),
                Foreground = Brush(_activeTheme.Text)
            };
            // The trust option starts checked, and its value is sent only with the second-step
            // code.
            var trustDevice = new CheckBox
            {
                Content = "Trust this PC",
                IsChecked = true,
                Foreground = Brush("#D7CDE5"),
                FontSize = 11
            };
            var recoveryButton = new Button
            {
                Content = "Use recovery code",
                Background = Brush(_activeTheme.AccentSoft),
                Foreground = Brush(_activeTheme.Text),
                BorderBrush = Brush(_activeTheme.AccentBorder),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 6)
            };
            var errorText = new TextBlock { Foreground = Brush("#FF9AAA"), FontSize = 11, TextWrapping = TextWrapping.Wrap, MinHeight = 18 };
            var signInButton = new Button
            {
                Content = "Sign in",
                Background = Brush(_activeTheme.Accent),
                Foreground = Brush(_activeTheme.AccentText),
                BorderBrush = Brush(_activeTheme.Accent),
                FontWeight = FontWeight.Bold,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 9)
            };
            var cancelButton = new Button
            {
                Content = "Cancel",
                Background = Brush(_activeTheme.AccentSoft),
                Foreground = Brush(_activeTheme.Text),
                BorderBrush = Brush(_activeTheme.AccentBorder),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 9)
            };
            var buttons = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                ColumnSpacing = 10,
                Children = { signInButton, cancelButton }
            };
            Grid.SetColumn(signInButton, 0);
            Grid.SetColumn(cancelButton, 1);

            // These two flags, captured by the handlers below, hold the dialog's step and code
            // kind; they live only as long as this dialog does.
            var awaitingMfa = false;
            var recoveryMode = false;
            var emailLabel = new TextBlock { Text = "Email", Foreground = Brush("#D7CDE5"), FontSize = 11 };
            var passwordLabel = new TextBlock { Text = "Password", Foreground = Brush("#D7CDE5"), FontSize = 11 };
            var codeLabel = new TextBlock { Text = "Authenticator code", Foreground = Brush("#D7CDE5"), FontSize = 11, IsVisible = false };
            var infoLabel = new TextBlock
            {
                Text = "Sign in once, then Belrevan will refresh your licence automatically.",
                Foreground = Brush(_activeTheme.MutedText),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            };
            // The second-step controls start hidden and are shown only once the first step asks
            // for a code.
            codeBox.IsVisible = false;
            trustDevice.IsVisible = false;
            recoveryButton.IsVisible = false;

            // The toggle does nothing before the second step; clearing the box keeps a half-typed
            // code from being sent as the other kind, e.g. switching to recovery mode empties the
            // box and relabels it "Recovery code".
            recoveryButton.Click += (_, _) =>
            {
                if (!awaitingMfa) return;
                recoveryMode = !recoveryMode;
                codeBox.Text = "";
                codeBox.Watermark = recoveryMode ? "Recovery code" : "6-digit authenticator code";
                codeLabel.Text = recoveryMode ? "Recovery code" : "Authenticator code";
                recoveryButton.Content = recoveryMode ? "Use authenticator code" : "Use recovery code";
                codeBox.Focus();
            };

            // One button serves both steps: awaitingMfa decides whether the credentials or the
            // code are sent, and both buttons stay disabled during the await so the dialog cannot
            // be resubmitted or cancelled mid-request.
            signInButton.Click += async (_, _) =>
            {
                // The first step shows "Signing in…"; the second shows a trusted-device or plain
                // code message depending on the checkbox.
                errorText.Text = awaitingMfa ? (trustDevice.IsChecked == true ? "Checking trusted device…" : "Checking code…") : "Signing in…";
                signInButton.IsEnabled = false;
                cancelButton.IsEnabled = false;
                // The returned message serves as both the error text and, from the first step
                // only, the "MFA_REQUIRED" marker that switches the dialog to the code step.
                var (ok, message) = awaitingMfa
                    ? await CompleteMochiMfaSignInAsync(codeBox.Text, trustDevice.IsChecked == true, recoveryMode)
                    : await SignInToMochiAccountAsync(emailBox.Text, passwordBox.Text);
                signInButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
                if (ok)
                {
                    dialog.Close(true);
                }
                else if (!awaitingMfa && message == "MFA_REQUIRED")
                {
                    // Switching steps hides the email and password fields without clearing them,
                    // shows the code controls and renames the button "Verify"; recoveryMode is
                    // reset so the code step always starts in authenticator mode.
                    awaitingMfa = true;
                    recoveryMode = false;
                    emailBox.IsVisible = false;
                    passwordBox.IsVisible = false;
                    emailLabel.IsVisible = false;
                    passwordLabel.IsVisible = false;
                    codeLabel.IsVisible = true;
                    codeBox.IsVisible = true;
                    trustDevice.IsVisible = true;
                    recoveryButton.IsVisible = true;
                    signInButton.Content = "Verify";
                    infoLabel.Text = "Enter the 6-digit code from your authenticator app, or use a recovery code. Use the trusted-device option so sign in stays quick.";
                    errorText.Text = "";
                    codeBox.Focus();
                }
                else
                {
                    // A blank message falls back to a generic error; only the current step's field
                    // is cleared, the code on the second step or the password on the first, so the
                    // email is kept for a retry.
                    errorText.Text = string.IsNullOrWhiteSpace(message) ? "Sign in failed. Please try again." : message;
                    if (awaitingMfa)
                    {
                        codeBox.Text = "";
                        codeBox.Focus();
                    }
                    else
                    {
                        passwordBox.Text = "";
                        passwordBox.Focus();
                    }
                }
            };
            // Cancel is disabled together with sign-in during a request, so the dialog can only be
            // closed this way between attempts.
            cancelButton.Click += (_, _) => dialog.Close(false);

            // Children appear in this order; hidden ones take no space in the StackPanel, so the
            // layout shrinks or grows as the steps switch.
            dialog.Content = new Border
            {
                Margin = new Thickness(18),
                Background = ThemeCardBackground,
                BorderBrush = Brush(_activeTheme.AccentBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(16),
                Child = new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock { Text = "Mochi Account ✦", Foreground = Brush(_activeTheme.Text), FontSize = 20, FontWeight = FontWeight.Bold },
                        infoLabel,
                        emailLabel,
                        emailBox,
                        passwordLabel,
                        passwordBox,
                        codeLabel,
                        codeBox,
                        trustDevice,
                        recoveryButton,
                        errorText,
                        buttons
                    }
                }
            };
            // Awaiting ShowDialog means the caller resumes only after a successful sign-in or a
            // cancel.
            await dialog.ShowDialog(owner);
        }
        /// <summary>
        /// Offers three choices and acts on the result after the notice closes; closing through the
        /// title bar gives a null result, which matches neither check, so nothing else opens.
        /// </summary>
        private async Task ShowMochiAccountRequirementNoticeAsync()
        {
            // The width is fixed at 490 while the height follows the content, so the wrapped text
            // decides how tall the window is.
            var dialog = new Window
            {
                Title = "Mochi Account for streaming",
                Width = 490,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = ThemeBackground
            };
            var createButton = MakeMochiAccountDialogButton("Create account", primary: true);
            var signInButton = MakeMochiAccountDialogButton("Sign in");
            var cancelButton = MakeMochiAccountDialogButton("Skip for now");
            // IsCancel lets the Escape key click this button, which closes the dialog with the
            // Skip result.
            cancelButton.IsCancel = true;
            createButton.Click += (_, _) => dialog.Close(MochiAccountNoticeAction.CreateAccount);
            signInButton.Click += (_, _) => dialog.Close(MochiAccountNoticeAction.SignIn);
            cancelButton.Click += (_, _) => dialog.Close(MochiAccountNoticeAction.Skip);

            var panel = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new TextBlock { Text = "A Mochi Account will be required to stream", Foreground = Brush(_activeTheme.Text), FontSize = 21, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = "From 1 January 2027, you’ll need to sign in to go live. Belrevan Lite stays free and your plan benefits stay the same.", Foreground = Brush("#D7CDE5"), TextWrapping = TextWrapping.Wrap },
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { cancelButton, signInButton, createButton } }
                }
            };
            dialog.Content = BuildMochiAccountDialogContent(panel);
            // The result type is nullable because a window closed without Close(result) yields the
            // default, null; this notice is owned by this window rather than a passed-in owner.
            var action = await dialog.ShowDialog<MochiAccountNoticeAction?>(this);
            // The follow-up dialog opens only after the notice has closed, so two modal dialogs
            // never sit on this window at once.
            if (action == MochiAccountNoticeAction.CreateAccount) await ShowMochiRegistrationDialogAsync(this);
            else if (action == MochiAccountNoticeAction.SignIn) await ShowMochiSignInDialogAsync(this);
        }
    }
}
