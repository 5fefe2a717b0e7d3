/*
 * Asks for the System Admin password and sets Verified only when AuthService accepts it; a caller
 * opens the window and reads Verified afterward.
 */
using System.Windows;
using GaldeRio.Services;

namespace GaldeRio;

public partial class SystemAdminPasswordWindow : Window
{
    public bool Verified { get; private set; }

    public SystemAdminPasswordWindow()
    {
        InitializeComponent();
        BrandingService.ApplyWindowBranding(this);
        txtPassword.Focus();
    }

    private void btnContinue_Click(object sender, RoutedEventArgs e)
    {
        // A wrong password keeps the window open, with the box cleared for another try.
        if (!AuthService.VerifySystemAdminPassword(txtPassword.Password))
        {
            MessageBox.Show("The System Admin password is incorrect.", "Access Denied", MessageBoxButton.OK, MessageBoxImage.Warning);
            txtPassword.Clear();
            txtPassword.Focus();
            return;
        }

        Verified = true;
        Close();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
