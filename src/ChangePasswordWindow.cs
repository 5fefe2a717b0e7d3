/*
 * Dialog that sets a new password for the user captured at construction once both boxes match,
 * then tells the caller through PasswordChanged whether the change succeeded.
 */
using System.Windows;
using GaldeRio.Services;

namespace GaldeRio;

public partial class ChangePasswordWindow : Window
{
    private readonly int userId;
    public bool PasswordChanged { get; private set; }

    public ChangePasswordWindow(UserSession user)
    {
        InitializeComponent();
        BrandingService.ApplyWindowBranding(this);
        userId = user.Id;
        txtNewPassword.Focus();
    }

    private void btnSave_Click(object sender, RoutedEventArgs e)
    {
        if (txtNewPassword.Password != txtConfirmPassword.Password)
        {
            MessageBox.Show("Passwords do not match.", "Password Change", MessageBoxButton.OK, MessageBoxImage.Warning);
            txtConfirmPassword.Clear();
            txtConfirmPassword.Focus();
            return;
        }

        // The password rules and the rejection message come from AuthService. On rejection the
        // dialog stays open with the typed text kept.
        if (!AuthService.ChangePassword(userId, txtNewPassword.Password, out var message))
        {
            MessageBox.Show(message, "Password Change", MessageBoxButton.OK, MessageBoxImage.Warning);
            txtNewPassword.Focus();
            return;
        }

        // Set only after a successful change, so a caller reading it after the dialog closes can
        // tell a save from a cancel.
        PasswordChanged = true;
        Close();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e) => Close();
}
