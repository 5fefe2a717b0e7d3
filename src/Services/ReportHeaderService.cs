/*
 * Builds the school branding header inside a given WPF panel from the saved owner profile: an
 * optional logo beside the centred school name and address, followed by a thin divider line. Each
 * call reloads the profile and rebuilds the panel's children from scratch, so calling it again
 * shows newly saved details.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GaldeRio.Services;

public static class ReportHeaderService
{
    public static void ApplyHeader(Panel target)
    {
        // Clearing first stops repeated calls from stacking several headers.
        target.Children.Clear();

        var profile = OwnerProfileService.GetProfile();

        var hasSchoolName = !string.IsNullOrWhiteSpace(profile.SchoolName);
        var hasSchoolAddress = !string.IsNullOrWhiteSpace(profile.SchoolAddress);
        // A stored logo path whose file no longer exists counts as no logo.
        var hasLogo = !string.IsNullOrWhiteSpace(profile.SchoolLogoPath) && File.Exists(profile.SchoolLogoPath);

        // With nothing to show, the panel is collapsed so it takes no layout space. A later call
        // with saved details makes it visible again.
        if (!hasSchoolName && !hasSchoolAddress && !hasLogo)
        {
            target.Visibility = Visibility.Collapsed;
            return;
        }

        target.Visibility = Visibility.Visible;

        var headerGrid = new Grid
        {
            Margin = new Thickness(0, 0, 0, 14)
        };

        // The Auto column sizes to the 82-pixel logo plus its margin, or to zero without one. The
        // star column gives the text the rest of the width, so the text is centred in the space to
        // the right of the logo.
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        if (hasLogo)
        {
            var logo = new Image
            {
                Width = 82,
                Height = 82,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 16, 0),
                Source = LoadImage(profile.SchoolLogoPath!)
            };

            Grid.SetColumn(logo, 0);
            headerGrid.Children.Add(logo);
        }

        var textPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };

        if (hasSchoolName)
        {
            textPanel.Children.Add(new TextBlock
            {
                Text = profile.SchoolName,
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
        }

        if (hasSchoolAddress)
        {
            textPanel.Children.Add(new TextBlock
            {
                Text = profile.SchoolAddress,
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }

        Grid.SetColumn(textPanel, 1);
        headerGrid.Children.Add(textPanel);

        target.Children.Add(headerGrid);

        target.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            Margin = new Thickness(0, 0, 0, 14)
        });
    }

    private static BitmapImage LoadImage(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not held open afterwards and
        // a later logo save can overwrite it. Freeze makes the image read-only. The path must be
        // absolute for the Uri constructor to accept it.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path, UriKind.Absolute);
        image.EndInit();
        image.Freeze();

        return image;
    }
}
