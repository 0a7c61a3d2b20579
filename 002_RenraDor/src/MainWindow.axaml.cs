/*
 * Runs the update dialog in one of two modes, chosen by the constructor. In offer mode it shows
 * the versions and notes and runs the download and install. In failure mode it shows the error and
 * log path, hides the version, status and update controls, and leaves a single Close button. While
 * an install runs, the window refuses to close until control is handed to the apply step. A failed
 * attempt restores the ready state so the user can retry.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace RenraDor;

public sealed partial class MainWindow : Window
{
    private bool _installing;
    private bool _handoff;

    public MainWindow()
    {
        InitializeComponent();
        LaterButton.Click += (_, _) => Close();
        // The close is cancelled only while a download is in progress. Once _handoff is set, Close
        // succeeds.
        Closing += (_, e) => e.Cancel = _installing && !_handoff;
    }

    internal MainWindow(UpdateOffer offer) : this()
    {
        Title = offer.DisplayName + " Update";
        HeadingText.Text = offer.DisplayName + " update available";
        VersionsText.Text = offer.CurrentVersion + " → " + offer.Manifest.Version;
        NotesText.Text = string.IsNullOrWhiteSpace(offer.Manifest.Notes)
            ? "A new " + offer.DisplayName + " version is ready."
            : offer.Manifest.Notes;
        StatusText.Text = "Ready to update.";
        UpdateButton.Click += async (_, _) => await InstallAsync(offer);
    }

    internal MainWindow(string displayName, string error, string logPath) : this()
    {
        HeadingText.Text = displayName + " update failed";
        Title = HeadingText.Text;
        VersionsText.IsVisible = StatusText.IsVisible = UpdateButton.IsVisible = false;
        NotesText.Text = error + "\n\nUpdater log\n" + logPath;
        LaterButton.Content = "Close";
    }

    private async Task InstallAsync(UpdateOffer offer)
    {
        // Stops a second click from starting a parallel install.
        if (_installing) return;
        _installing = true;
        UpdateButton.IsEnabled = LaterButton.IsEnabled = false;
        DownloadProgress.Value = 0;
        DownloadProgress.IsVisible = true;
        StatusText.Text = "Downloading update…";

        try
        {
            var progress = new Progress<int>(value =>
            {
                // Progress<T> posts reports asynchronously, so one can arrive after the handoff or
                // the failure. It is ignored then.
                if (!_installing || _handoff) return;
                DownloadProgress.Value = Math.Clamp(value, 0, 100);
                // A report of 42 shows "Downloading update… 42%". A report of 100 or more switches
                // to "Verifying update…".
                StatusText.Text = value >= 100 ? "Verifying update…" : $"Downloading update… {value}%";
            });
            var prepared = await Program.PrepareUpdateAsync(
                offer.Manifest, offer.AppExe, offer.ParentPid, offer.AppId, offer.DisplayName,
                progress);
            DownloadProgress.Value = 100;
            StatusText.Text = "Installing…";
            Program.StartApply(prepared);
            // Set before Close so that the Closing handler lets the window close.
            _handoff = true;
            Close();
        }
        catch (Exception error)
        {
            // Clearing the flag allows both a retry and closing the window again.
            _installing = false;
            UpdateButton.IsEnabled = LaterButton.IsEnabled = true;
            DownloadProgress.IsVisible = false;
            StatusText.Text = "Update failed. " + error.Message;
        }
    }
}
