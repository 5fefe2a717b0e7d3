/*
 * Handles sign-in. It passes the username and password to AuthService, and if the account must
 * change its password it requires that change before the main window opens. Failed attempts are
 * counted, and the third one shuts the application down. The password can be shown or hidden: a
 * hidden PasswordBox and a plain TextBox hold the same text, and the isSyncingPassword flag keeps
 * their change handlers from copying into each other in a loop.
 */
using GaldeRio.Services;
using System.Windows;
using System.Windows.Controls;

namespace GaldeRio
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Counts failures since the window opened or since the last successful sign-in.
        /// </summary>
        private int failedLoginAttempts;
        private bool isPasswordVisible;
        /// <summary>
        /// Is true while one password box is being written from the other, so the handler fired by
        /// that write returns without copying back.
        /// </summary>
        private bool isSyncingPassword;
        public LoginWindow()
        {
            InitializeComponent();
            Title = "ZENNEBEX 2.7 - V: " + UpdateService.CurrentVersion;
            BrandingService.ApplyLogo(imgLogo);
            Loaded += (_, _) => btnLogin.Focus();
        }
        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            if (AuthService.Login(txtUsername.Text, GetEnteredPassword(), out string message))
            {
                failedLoginAttempts = 0;
                if (AuthService.CurrentUser.MustChangePassword)
                {
                    ChangePasswordWindow passwordWindow = new ChangePasswordWindow(AuthService.CurrentUser) { Owner = this };
                    passwordWindow.ShowDialog();
                    // If the dialog closes without a password change, the user is logged out and
                    // stays on this window.
                    if (!passwordWindow.PasswordChanged)
                    {
                        AuthService.Logout();
                        MessageBox.Show("You must change your password before continuing.", "Password Change Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                MainWindow mainWindow = new MainWindow();
                mainWindow.Show();
                Close();
            }
            else
            {
                failedLoginAttempts++;
                // After the second failure this gives 3 - 2 = 1. On the third failure the check
                // below shuts the application down before any count is shown.
                int attemptsRemaining = 3 - failedLoginAttempts;
                if (failedLoginAttempts >= 3)
                {
                    MessageBox.Show("Three wrong login attempts were detected. ZENNEBEX will now close.", "Login Security", MessageBoxButton.OK, MessageBoxImage.Error);
                    Application.Current.Shutdown();
                    return;
                }
                MessageBox.Show(message + "\n\nAttempts remaining: " + attemptsRemaining, "Login Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        private string GetEnteredPassword()
        {
            // Reads whichever box is visible. Both normally hold the same text because of the
            // change handlers.
            return isPasswordVisible ? txtVisiblePassword.Text : txtPassword.Password;
        }
        private void btnTogglePassword_Click(object sender, RoutedEventArgs e)
        {
            isPasswordVisible = !isPasswordVisible;
            // Raised around the copy so the change handler it triggers does not write back into
            // the box being copied from.
            isSyncingPassword = true;
            if (isPasswordVisible)
            {
                txtVisiblePassword.Text = txtPassword.Password;
                txtVisiblePassword.Visibility = Visibility.Visible;
                txtPassword.Visibility = Visibility.Collapsed;
                btnTogglePassword.ToolTip = "Hide password";
                txtVisiblePassword.Focus();
                // Puts the caret after the copied text so the user can keep typing at the end.
                txtVisiblePassword.CaretIndex = txtVisiblePassword.Text.Length;
            }
            else
            {
                txtPassword.Password = txtVisiblePassword.Text;
                txtPassword.Visibility = Visibility.Visible;
                txtVisiblePassword.Visibility = Visibility.Collapsed;
                btnTogglePassword.ToolTip = "Show password";
                txtPassword.Focus();
            }
            isSyncingPassword = false;
        }
        private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (isSyncingPassword) return;
            isSyncingPassword = true;
            txtVisiblePassword.Text = txtPassword.Password;
            isSyncingPassword = false;
        }
        private void txtVisiblePassword_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (isSyncingPassword) return;
            isSyncingPassword = true;
            txtPassword.Password = txtVisiblePassword.Text;
            isSyncingPassword = false;
        }
    }
}
