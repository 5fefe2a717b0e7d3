/*
 * Offers a new version described by an UpdateManifest, then downloads and starts its installer.
 * The constructor shows both versions, the release notes and whether the update is mandatory, and
 * it disables Later for a mandatory update. The download handler locks both buttons and feeds
 * progress from UpdateService.DownloadInstallerAsync into the bar and labels. It then hands the
 * finished file to UpdateService.LaunchInstallerAndExit, and on failure it reports the error and
 * restores the buttons.
 */
using System.Windows;
using GaldeRio.Services;

namespace GaldeRio;

public partial class UpdateWindow : Window
{
    private readonly UpdateManifest manifest;

    public UpdateWindow(UpdateManifest manifest)
    {
        InitializeComponent();
        BrandingService.ApplyWindowBranding(this);
        this.manifest = manifest;

        txtVersion.Text = "Current version: " + UpdateService.CurrentVersion + "  |  New version: " + manifest.Version;
        txtReleaseNotes.Text = string.IsNullOrWhiteSpace(manifest.ReleaseNotes) ? "No release notes were provided." : manifest.ReleaseNotes;
        txtStatus.Text = manifest.Mandatory ? "This update is marked as mandatory." : "You can install now or later.";
        txtProgressPercent.Text = "";
        txtProgressSize.Text = "";
        txtProgressSpeed.Text = "";
        btnLater.IsEnabled = !manifest.Mandatory;
    }

    private async void btnDownload_Click(object sender, RoutedEventArgs e)
    {
        btnDownload.IsEnabled = false;
        btnLater.IsEnabled = false;
        txtStatus.Text = "Downloading update...";
        txtProgressPercent.Text = "0%";
        txtProgressSize.Text = "Preparing download...";
        txtProgressSpeed.Text = "";
        progressDownload.Value = 0;
        progressDownload.IsIndeterminate = false;

        // The await yields to the dispatcher, so the reset bar and labels can render before the
        // download starts.
        await Task.Delay(150);

        try
        {
            // A Progress created here posts each report back to the UI thread, so the lambda can
            // set controls directly. When no total is reported, the bar becomes indeterminate and
            // the label reads Downloading instead of a percentage.
            var progress = new Progress<UpdateDownloadProgress>(value =>
            {
                progressDownload.IsIndeterminate = !value.HasTotal;
                if (value.HasTotal)
                {
                    progressDownload.Value = value.Percent;
                    txtProgressPercent.Text = $"{value.Percent}%";
                }
                else
                {
                    txtProgressPercent.Text = "Downloading";
                }

                txtStatus.Text = value.HasTotal
                    ? "Downloading update..."
                    : "Downloading update... file size not reported by server.";
                txtProgressSize.Text = value.SizeText;
                txtProgressSpeed.Text = value.SpeedText;
            });

            string installerPath = await UpdateService.DownloadInstallerAsync(manifest, progress);
            progressDownload.IsIndeterminate = false;
            // Set outright because the last progress report may stop short of 100 percent or carry
            // no total.
            progressDownload.Value = 100;
            txtProgressPercent.Text = "100%";
            txtProgressSize.Text = "Download complete.";
            txtProgressSpeed.Text = "Ready";
            txtStatus.Text = "Download complete. Starting installer...";

            UpdateService.LaunchInstallerAndExit(installerPath);
        }
        catch (Exception ex)
        {
            progressDownload.IsIndeterminate = false;
            txtStatus.Text = "Update download failed.";
            MessageBox.Show("The update could not be downloaded.\n\n" + ex.Message, "Update Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            btnDownload.IsEnabled = true;
            // This follows the same rule as the constructor: Later is re-enabled only when the
            // update is not mandatory.
            btnLater.IsEnabled = !manifest.Mandatory;
        }
    }

    private void btnLater_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
