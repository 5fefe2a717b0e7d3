/*
 * Runs the startup sequence: it prepares the database, then checks the licence, and it continues
 * past a failed check only if the licence window reports acceptance. Every window gets branding
 * when it loads, through a class-wide handler that is registered first.
 */
using GaldeRio.Services;
using System;
using System.Windows;

namespace GaldeRio
{
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Registered before any window is created, so the licence and login windows get
            // branding on load as well as every later window.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));

            try
            {
                DatabaseService.Initialize();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "ZENNEBEX could not initialize its database.\n\n" + ex.Message,
                    "Startup Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                Shutdown();
                return;
            }

            base.OnStartup(e);

            LicenseCheckResult licenseResult = await LicenseService.CheckLicenseAsync();

            if (!licenseResult.IsValid)
            {
                // Closing the licence window, the only window so far, must not end the application.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                LicenseWindow licenseWindow = new(licenseResult.Message);
                licenseWindow.ShowDialog();

                if (!licenseWindow.LicenseAccepted)
                {
                    Shutdown();
                    return;
                }

                // Checked again after acceptance, because the first result still describes the
                // licence as it was before the window ran.
                licenseResult = await LicenseService.CheckLicenseAsync();
            }

            // Backups and income reports start only when this second result is valid, while the
            // login window below opens whenever startup reaches this point.
            if (licenseResult.IsValid)
            {
                string reminderMessage = LicenseService.GetExpiryReminderMessage(licenseResult);

                if (!string.IsNullOrWhiteSpace(reminderMessage))
                {
                    MessageBox.Show(
                        reminderMessage,
                        "License Expiry Reminder",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                BackupService.StartAutomaticBackups();
                OwnerIncomeSmsService.StartAutomaticOwnerIncomeSms();
            }

            new LoginWindow().Show();
            ShutdownMode = ShutdownMode.OnLastWindowClose;
        }

        private static void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is Window window)
                BrandingService.ApplyWindowBranding(window);
        }
    }
}
