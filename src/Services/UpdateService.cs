/*
 * Checks the update server for a newer version and installs it. CheckForUpdateAsync reads the
 * server's JSON manifest (version, release notes, mandatory flag, installer address) from
 * ServerUrl + "/api/update/manifest" and compares its version with this program's assembly
 * version; it never throws, so a failure comes back as a result with the reason in Message.
 * DownloadInstallerAsync saves the installer in a temporary folder while reporting progress, and
 * LaunchInstallerAndExit starts it and ends the program. The automatic check runs at most once a
 * local calendar day, recorded in the Update:LastAutomaticCheckDate setting.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;

namespace GaldeRio.Services;

/// <summary>
/// The update server's manifest, read from JSON with these property names in camel case.
/// </summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
    public bool Mandatory { get; set; }
    public string InstallerUrl { get; set; } = "";
}

/// <summary>
/// Result of a check. Manifest is set only when HasUpdate is true.
/// </summary>
public sealed class UpdateCheckResult
{
    public bool HasUpdate { get; init; }
    public UpdateManifest? Manifest { get; init; }
    public string Message { get; init; } = "";
}

/// <summary>
/// One download progress report. Percent is 0 when the server sent no length (HasTotal false).
/// </summary>
public sealed class UpdateDownloadProgress
{
    public bool HasTotal { get; init; }
    public int Percent { get; init; }
    public string SizeText { get; init; } = "";
    public string SpeedText { get; init; } = "";
}

public static class UpdateService
{
    private const string DefaultServerUrl = "http://localhost:5058";

    /// <summary>
    /// One client shared by all requests. The timeout bounds the manifest request and the wait for
    /// the installer's headers, not the reading of the installer itself.
    /// </summary>
    private static readonly HttpClient client = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// Major.minor.build of the assembly version, which the Version property of the project sets.
    /// </summary>
    public static string CurrentVersion => typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// The environment variable wins over the stored setting. Both are trimmed of whitespace and
    /// trailing slashes so the "/api/..." path appends cleanly.
    /// </summary>
    public static string ServerUrl
    {
        get
        {
            var fromEnv = Environment.GetEnvironmentVariable("ZENNEBEX_UPDATE_SERVER_URL");
            if (!string.IsNullOrWhiteSpace(fromEnv)) return fromEnv.Trim().TrimEnd('/');
            var fromDb = DatabaseService.GetSetting("Update:ServerUrl", DefaultServerUrl);
            return fromDb.Trim().TrimEnd('/');
        }
    }

    /// <summary>
    /// True at most once per local calendar day. The day is recorded before returning true, so a
    /// failed check is not retried until tomorrow.
    /// </summary>
    public static bool ShouldRunAutomaticCheck()
    {
        var todayKey = DateTime.Now.ToString("yyyy-MM-dd");
        if (DatabaseService.GetSetting("Update:LastAutomaticCheckDate", "") == todayKey)
            return false;

        DatabaseService.SaveSetting("Update:LastAutomaticCheckDate", todayKey);
        return true;
    }

    /// <summary>
    /// Network errors, timeouts, bad JSON and an unreadable version all return HasUpdate false with
    /// the reason in Message. Only a strictly newer version counts as an update.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckForUpdateAsync()
    {
        try
        {
            var manifest = await client.GetFromJsonAsync<UpdateManifest>(ServerUrl + "/api/update/manifest");
            if (manifest is null || !Version.TryParse(manifest.Version, out var latest))
                return new UpdateCheckResult { Message = "The update server sent an invalid manifest." };

            if (latest <= Version.Parse(CurrentVersion))
                return new UpdateCheckResult { Message = $"You have the latest version ({CurrentVersion})." };

            return new UpdateCheckResult { HasUpdate = true, Manifest = manifest, Message = $"Version {manifest.Version} is available." };
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult { Message = "Could not check for updates. " + ex.Message };
        }
    }

    /// <summary>
    /// Saves the installer under its own file name in a temporary folder, reporting after each
    /// block read, and returns the file's path. Any failure throws.
    /// </summary>
    public static async Task<string> DownloadInstallerAsync(UpdateManifest manifest, IProgress<UpdateDownloadProgress> progress)
    {
        using var response = await client.GetAsync(manifest.InstallerUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        var fileName = Path.GetFileName(new Uri(manifest.InstallerUrl).LocalPath);
        if (string.IsNullOrWhiteSpace(fileName)) fileName = $"ZENNEBEX-Setup-{manifest.Version}.exe";
        var folder = Path.Combine(Path.GetTempPath(), "ZENNEBEX-Update");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName);

        var total = response.Content.Headers.ContentLength ?? 0;
        var stopwatch = Stopwatch.StartNew();
        long received = 0;
        var buffer = new byte[81920];

        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var target = File.Create(path))
        {
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                var speed = received / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001);
                progress.Report(new UpdateDownloadProgress
                {
                    HasTotal = total > 0,
                    Percent = total > 0 ? (int)(received * 100 / total) : 0,
                    SizeText = total > 0 ? $"{FormatBytes(received)} of {FormatBytes(total)}" : $"{FormatBytes(received)} downloaded",
                    SpeedText = FormatBytes((long)speed) + "/s"
                });
            }
        }

        return path;
    }

    /// <summary>
    /// Starts the installer through the shell and ends this process at once, so the installer can
    /// replace the program's files.
    /// </summary>
    public static void LaunchInstallerAndExit(string path)
    {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        Environment.Exit(0);
    }

    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024 * 1024) return $"{bytes / (1024.0 * 1024.0):0.0} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:0.0} KB";
        return $"{bytes} B";
    }
}
