/*
 * Loads the saved owner and school profile into the text fields and a logo preview, lets the user
 * pick a new logo image, and saves the edited fields through OwnerProfileService. The most
 * recently browsed logo file is kept in a field and passed to SaveProfile separately from the path
 * shown in the text box. After a successful save the profile is read back so the form shows what
 * was stored. Any exception during save is shown in an error box instead of escaping the handler.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using GaldeRio.Services;
using Microsoft.Win32;

namespace GaldeRio
{
    public partial class OwnerInformationWindow : Window
    {
        /// <summary>
        /// Stays empty until a logo is browsed, and nothing resets it, so every later save in this
        /// window passes the same browsed path again.
        /// </summary>
        private string selectedLogoPath = "";

        public OwnerInformationWindow()
        {
            InitializeComponent();
            LoadProfile();
        }

        private void LoadProfile()
        {
            OwnerProfile profile = OwnerProfileService.GetProfile();

            txtSchoolName.Text = profile.SchoolName;
            txtSchoolAddress.Text = profile.SchoolAddress;
            txtOwnerName.Text = profile.OwnerName;
            txtOwnerNumber.Text = profile.OwnerNumber;
            txtLogoPath.Text = profile.SchoolLogoPath;

            // A blank or missing stored path simply leaves the preview empty.
            LoadLogoPreview(profile.SchoolLogoPath);
        }

        private void btnBrowseLogo_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Select school logo";
            dialog.Filter = "Image Files|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All Files|*.*";

            // ShowDialog returns a nullable bool, so only an explicit OK updates the path and
            // preview, and cancelling changes nothing.
            if (dialog.ShowDialog(this) == true)
            {
                selectedLogoPath = dialog.FileName;
                txtLogoPath.Text = selectedLogoPath;
                LoadLogoPreview(selectedLogoPath);
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // SchoolLogoPath takes the text box value, which holds either the stored path or
                // the newly browsed file.
                OwnerProfile profile = new OwnerProfile
                {
                    SchoolName = txtSchoolName.Text,
                    SchoolAddress = txtSchoolAddress.Text,
                    OwnerName = txtOwnerName.Text,
                    OwnerNumber = txtOwnerNumber.Text,
                    SchoolLogoPath = txtLogoPath.Text
                };

                OwnerProfileService.SaveProfile(profile, selectedLogoPath);
                MessageBox.Show("Owner information saved.", "Owner Information", MessageBoxButton.OK, MessageBoxImage.Information);
                // Reloads from the service so the fields reflect the saved profile rather than the
                // typed text.
                LoadProfile();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Owner information could not be saved.\n\n" + ex.Message, "Owner Information", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadLogoPreview(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                imgLogoPreview.Source = null;
                return;
            }

            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole image during EndInit, so the file is not held open
                // afterwards, and Freeze makes the bitmap immutable.
                image.CacheOption = BitmapCacheOption.OnLoad;
                // A relative path cannot form an absolute Uri and throws, which the catch below
                // turns into an empty preview.
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                image.Freeze();
                imgLogoPreview.Source = image;
            }
            catch
            {
                // Any unreadable or unsupported image clears the preview instead of failing the
                // window.
                imgLogoPreview.Source = null;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
