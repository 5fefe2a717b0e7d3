/*
 * Stores the owner and school details as separate settings and reads them back, with missing
 * settings returned as empty strings. A newly chosen logo is copied into the user's local app
 * data, so the saved path no longer depends on where the original file sits.
 */
using System.IO;

namespace GaldeRio.Services;

public static class OwnerProfileService
{
    private const string SchoolNameKey = "OwnerInfo:SchoolName";
    private const string SchoolAddressKey = "OwnerInfo:SchoolAddress";
    private const string OwnerNameKey = "OwnerInfo:OwnerName";
    private const string OwnerNumberKey = "OwnerInfo:OwnerNumber";
    private const string SchoolLogoPathKey = "OwnerInfo:SchoolLogoPath";

    public static OwnerProfile GetProfile()
    {
        return new OwnerProfile
        {
            SchoolName = DatabaseService.GetSetting(SchoolNameKey, ""),
            SchoolAddress = DatabaseService.GetSetting(SchoolAddressKey, ""),
            OwnerName = DatabaseService.GetSetting(OwnerNameKey, ""),
            OwnerNumber = DatabaseService.GetSetting(OwnerNumberKey, ""),
            SchoolLogoPath = DatabaseService.GetSetting(SchoolLogoPathKey, "")
        };
    }

    /// <summary>
    /// Text fields are trimmed and nulls saved as empty. The logo path changes only when
    /// selectedLogoPath names an existing file; otherwise the profile's current path is kept.
    /// </summary>
    public static void SaveProfile(OwnerProfile profile, string? selectedLogoPath)
    {
        var logoPath = profile.SchoolLogoPath ?? "";

        if (!string.IsNullOrWhiteSpace(selectedLogoPath) && File.Exists(selectedLogoPath))
        {
            logoPath = CopyLogoToAppData(selectedLogoPath);
        }

        DatabaseService.SaveSetting(SchoolNameKey, profile.SchoolName?.Trim() ?? "");
        DatabaseService.SaveSetting(SchoolAddressKey, profile.SchoolAddress?.Trim() ?? "");
        DatabaseService.SaveSetting(OwnerNameKey, profile.OwnerName?.Trim() ?? "");
        DatabaseService.SaveSetting(OwnerNumberKey, profile.OwnerNumber?.Trim() ?? "");
        DatabaseService.SaveSetting(SchoolLogoPathKey, logoPath);
    }

    /// <summary>
    /// Always writes one fixed file name and overwrites any earlier copy. For example, Crest.JPG
    /// becomes SchoolLogo.jpg, and a file with no extension is saved as SchoolLogo.png.
    /// </summary>
    private static string CopyLogoToAppData(string selectedLogoPath)
    {
        var extension = Path.GetExtension(selectedLogoPath);

        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".png";
        }

        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GaldeRio",
            "Branding");

        Directory.CreateDirectory(folder);

        var destination = Path.Combine(folder, "SchoolLogo" + extension.ToLowerInvariant());
        File.Copy(selectedLogoPath, destination, true);

        return destination;
    }
}

/// <summary>
/// All fields may be null; callers treat null and blank the same way.
/// </summary>
public sealed class OwnerProfile
{
    public string? SchoolName { get; set; }
    public string? SchoolAddress { get; set; }
    public string? OwnerName { get; set; }
    public string? OwnerNumber { get; set; }
    public string? SchoolLogoPath { get; set; }
}
