/*
 * Asks the user for a licence code, sends it to the licence server through LicenseService, and
 * closes once the server accepts it. The constructor shows the caller's status message and the
 * server address. LicenseAccepted tells the caller, after the window closes, whether activation
 * succeeded.
 */
using GaldeRio.Services;
using System.Windows;

namespace GaldeRio
{
    public partial class LicenseWindow : Window
    {
        public LicenseWindow(string message)
        {
            InitializeComponent();
            BrandingService.ApplyWindowBranding(this);
            txtStatus.Text = message;
            txtServer.Text = "License server: " + LicenseService.ServerUrl;
            txtCode.Focus();
        }
        /// <summary>
        /// Stays false when the window is closed with Exit or after failed attempts.
        /// </summary>
        public bool LicenseAccepted { get; private set; }
        private async void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled for the whole wait so a second click cannot start another
            // activation. It is enabled again only if the code is rejected.
            btnActivate.IsEnabled = false;
            txtStatus.Text = "Contacting license server...";
            LicenseCheckResult result = await LicenseService.ActivateAsync(txtCode.Text);
            txtStatus.Text = result.Message;
            if (result.IsValid)
            {
                // Set before Close so that the flag is already true when the caller reads it.
                LicenseAccepted = true;
                Close();
            }
            else btnActivate.IsEnabled = true;
        }
        private void btnExit_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
