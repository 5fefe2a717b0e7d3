/*
 * Finds image files beside the executable or in the working directory and applies them to WPF
 * windows and Image controls. Each public method passes its list of candidate names to
 * FindAssetPath, which returns the first file that exists. A missing or unreadable file hides the
 * image or leaves the icon unset rather than throwing.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace GaldeRio.Services;

public static class BrandingService
{
    private static readonly string[] LogoFileNames =
    [
        "ALRETEC TECH.PNG",
        "TORVALIA TECH.PNG"
    ];

    /// <summary>
    /// Listed in priority order: the first name that exists wins.
    /// </summary>
    private static readonly string[] SidebarLogoFileNames =
    [
        "White.PNG",
        "WHITE.PNG",
        "white.png"
    ];

    private static readonly string[] IconFileNames =
    [
        "ZENNEBEX27.ICO",
        "ZENNEBEX27.ico",
        "MISATIA27.ICO",
        "MISATIA27.ico"
    ];

    /// <summary>
    /// When no icon file exists, the window keeps its current icon. When a file exists but fails to
    /// load, the icon is cleared instead.
    /// </summary>
    public static void ApplyWindowBranding(Window window)
    {
        var iconPath = FindAssetPath(IconFileNames);
        if (string.IsNullOrWhiteSpace(iconPath))
        {
            return;
        }

        try
        {
            window.Icon = BitmapFrame.Create(new Uri(iconPath, UriKind.Absolute));
        }
        catch
        {
            window.Icon = null;
        }
    }

    public static void ApplyLogo(Image image)
    {
        var logoPath = FindAssetPath(LogoFileNames);

        ApplyImage(image, logoPath);
    }

    public static void ApplySidebarLogo(Image image)
    {
        var logoPath = FindAssetPath(SidebarLogoFileNames);
        ApplyImage(image, logoPath);
    }

    /// <summary>
    /// An empty path, or a load failure, collapses the control so it takes no layout space. A
    /// failure also drops any previous source.
    /// </summary>
    private static void ApplyImage(Image image, string logoPath)
    {
        if (string.IsNullOrWhiteSpace(logoPath))
        {
            image.Visibility = Visibility.Collapsed;
            return;
        }

        try
        {
            image.Source = new BitmapImage(new Uri(logoPath, UriKind.Absolute));
            image.Visibility = Visibility.Visible;
        }
        catch
        {
            image.Source = null;
            image.Visibility = Visibility.Collapsed;
        }
    }

    private static string FindAssetPath(string[] fileNames)
    {
        // Searches the application base folder before the current directory, and tries the names
        // in listed order within each folder. It returns an empty string when nothing is found,
        // and callers treat that as missing.
        foreach (var root in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
        {
            foreach (var fileName in fileNames)
            {
                var candidate = Path.Combine(root, fileName);

                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        return "";
    }
}
