/*
 * Takes zipped snapshots of the application database, either on a schedule or on demand, and
 * prunes the oldest ones. Settings live as Backup:* keys in DatabaseService's settings store;
 * GetSettings reads them with defaults, and SaveSettings clamps them before storing.
 * StartAutomaticBackups starts an hourly UI-thread timer whose ticks call RunDueBackupAsync. That
 * method compares the last backup time with the frequency and then calls CreateBackupAsync.
 * CreateBackupAsync runs the file work on a worker thread and uses a static flag to turn
 * overlapping calls into skips. Each backup copies the database with VACUUM INTO into a temporary
 * folder next to a JSON manifest, zips that folder, records the time and removes zips beyond the
 * retention count.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace GaldeRio.Services;

/// <summary>
/// Plain values. GetSettings guarantees that FrequencyHours and RetentionCount are above zero.
/// </summary>
public sealed class BackupSettings
{
    public bool Enabled { get; set; }
    public string Folder { get; set; } = "";
    public int FrequencyHours { get; set; }
    public int RetentionCount { get; set; }
    public DateTimeOffset? LastBackupUtc { get; set; }
}

/// <summary>
/// Either Created with a path or WasSkipped with a reason. Failures surface as exceptions, not as a
/// result.
/// </summary>
public sealed class BackupResult
{
    public bool Created { get; private set; }
    public bool WasSkipped { get; private set; }
    public string Message { get; private set; } = "";
    public string BackupPath { get; private set; } = "";

    public static BackupResult Success(string backupPath) => new()
    {
        Created = true,
        BackupPath = backupPath,
        Message = "Backup created successfully."
    };

    public static BackupResult Skipped(string message) => new()
    {
        WasSkipped = true,
        Message = message
    };
}

public static class BackupService
{
    private const string BackupFilePrefix = "GaldeRio_Backup_";
    private const string BackupFilePattern = "GaldeRio_Backup_*.zip";
    public const int DefaultFrequencyHours = 24;
    public const int DefaultRetentionCount = 30;

    /// <summary>
    /// timer stays null until StartAutomaticBackups runs, and once set it makes later starts do
    /// nothing. isRunning is true for the whole duration of CreateBackupAsync.
    /// </summary>
    private static DispatcherTimer? timer;
    private static bool isRunning;

    public static BackupSettings GetSettings()
    {
        // Enabled is true only when the stored text is "1", and a missing key counts as "1". The
        // default folder is detected on every call because it is passed as the fallback value.
        // Non-numeric or non-positive numbers fall back to 24 and 30. An unparsable or missing
        // last-backup time gives null, which makes the next check treat a backup as due.
        return new BackupSettings
        {
            Enabled = DatabaseService.GetSetting("Backup:Enabled", "1") == "1",
            Folder = DatabaseService.GetSetting("Backup:Folder", GetDefaultBackupFolder()),
            FrequencyHours = ParsePositiveInt(DatabaseService.GetSetting("Backup:FrequencyHours", DefaultFrequencyHours.ToString()), DefaultFrequencyHours),
            RetentionCount = ParsePositiveInt(DatabaseService.GetSetting("Backup:RetentionCount", DefaultRetentionCount.ToString()), DefaultRetentionCount),
            LastBackupUtc = ParseDate(DatabaseService.GetSetting("Backup:LastBackupUtc", ""))
        };
    }

    public static void SaveSettings(bool enabled, string folder, int frequencyHours, int retentionCount)
    {
        DatabaseService.SaveSetting("Backup:Enabled", enabled ? "1" : "0");
        DatabaseService.SaveSetting("Backup:Folder", string.IsNullOrWhiteSpace(folder) ? GetDefaultBackupFolder() : folder.Trim());
        // Values below 1 are stored as 1, and a blank folder is replaced by the detected default.
        DatabaseService.SaveSetting("Backup:FrequencyHours", Math.Max(1, frequencyHours).ToString());
        DatabaseService.SaveSetting("Backup:RetentionCount", Math.Max(1, retentionCount).ToString());
    }

    public static void StartAutomaticBackups()
    {
        if (timer != null)
        {
            return;
        }

        timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromHours(1)
        };
        // Checks only hourly, so a backup runs at the first tick after it falls due. For example,
        // with a 24-hour frequency, a tick at 23.5 hours skips and the next tick runs the backup
        // at 24.5 hours. Exceptions cannot escape the handler because TryRunDueBackupAsync catches
        // them all.
        timer.Tick += async (_, _) => await TryRunDueBackupAsync();
        timer.Start();

        // Runs one check immediately, so a backup that is already due does not wait for the first
        // tick.
        _ = TryRunDueBackupAsync();
    }

    public static async Task<BackupResult> RunDueBackupAsync()
    {
        var settings = GetSettings();
        if (!settings.Enabled)
        {
            return BackupResult.Skipped("Automatic backup is disabled.");
        }

        // For example, with FrequencyHours 24, a last backup 20 hours ago is skipped and one 25
        // hours ago proceeds. With no recorded time, a backup always proceeds.
        if (settings.LastBackupUtc.HasValue && DateTimeOffset.UtcNow - settings.LastBackupUtc.Value < TimeSpan.FromHours(settings.FrequencyHours))
        {
            return BackupResult.Skipped("Backup is not due yet.");
        }

        return await CreateBackupAsync("Automatic");
    }

    public static async Task<BackupResult> CreateBackupAsync(string reason)
    {
        // The flag is read and set before the first await, so a second call made meanwhile gets a
        // skip. The finally clears it even when the worker throws, so a failed backup never blocks
        // later ones.
        if (isRunning)
        {
            return BackupResult.Skipped("A backup is already running.");
        }

        isRunning = true;
        try
        {
            return await Task.Run(() => CreateBackup(reason));
        }
        finally
        {
            isRunning = false;
        }
    }

    /// <summary>
    /// Records the UTC time and message of any failure under Backup:LastError. A created backup
    /// clears that key, and a skip leaves it unchanged.
    /// </summary>
    private static async Task TryRunDueBackupAsync()
    {
        try
        {
            var result = await RunDueBackupAsync();
            if (result.Created)
            {
                DatabaseService.SaveSetting("Backup:LastError", "");
            }
        }
        catch (Exception ex)
        {
            DatabaseService.SaveSetting("Backup:LastError", $"{DateTimeOffset.UtcNow:O} - {ex.Message}");
        }
    }

    /// <summary>
    /// Picks a cloud-sync folder first: two candidate names under the user profile, then a "My
    /// Drive" folder at the root of any ready drive. Only the parent has to exist, because
    /// CreateBackup creates the backup subfolder itself.
    /// </summary>
    public static string GetDefaultBackupFolder()
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var candidate in new[] { Path.Combine(userProfile, "Google Drive", "ZENNEBEX Backups"), Path.Combine(userProfile, "My Drive", "ZENNEBEX Backups") })
        {
            var parentFolder = Directory.GetParent(candidate)?.FullName;
            if (!string.IsNullOrWhiteSpace(parentFolder) && Directory.Exists(parentFolder))
            {
                return candidate;
            }
        }

        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady)
                {
                    continue;
                }

                var driveRoot = drive.RootDirectory.FullName;
                var myDrive = Path.Combine(driveRoot, "My Drive");
                if (Directory.Exists(myDrive))
                {
                    return Path.Combine(myDrive, "ZENNEBEX Backups");
                }
            }
            catch
            {
                // Some system drives, network drives, or removable drives can be unavailable.
            }
        }

        // Used when no synced folder is found.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GaldeRio", "Backups");
    }

    private static BackupResult CreateBackup(string reason)
    {
        var settings = GetSettings();
        Directory.CreateDirectory(settings.Folder);

        // The UTC timestamp has one-second resolution, so two backups in the same second share a
        // name.
        var timestamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd_HHmmss");
        var zipPath = Path.Combine(settings.Folder, $"{BackupFilePrefix}{timestamp}.zip");
        // A GUID per run keeps temporary folders from colliding with each other or with leftovers
        // from earlier runs.
        var tempFolder = Path.Combine(Path.GetTempPath(), $"{BackupFilePrefix}{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempFolder);

        try
        {
            var databaseSnapshotPath = Path.Combine(tempFolder, "zennebex.db");
            // VACUUM INTO writes a consistent copy through SQLite itself, instead of copying the
            // open database file.
            CreateDatabaseSnapshot(databaseSnapshotPath);

            var manifest = new
            {
                App = "ZENNEBEX 2.7",
                BackupReason = reason,
                CreatedAtUtc = DateTimeOffset.UtcNow,
                DatabasePath = DatabaseService.DatabasePath,
                MachineName = Environment.MachineName
            };
            File.WriteAllText(Path.Combine(tempFolder, "backup-manifest.json"), JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));

            // CreateFromDirectory throws if the target exists, so a same-second name clash
            // replaces the earlier zip.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            ZipFile.CreateFromDirectory(tempFolder, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
            // Recorded only after the zip succeeds, so an exception earlier leaves the old time
            // and the next tick retries.
            DatabaseService.SaveSetting("Backup:LastBackupUtc", DateTimeOffset.UtcNow.ToString("O"));
            EnforceRetention(settings.Folder, settings.RetentionCount);

            return BackupResult.Success(zipPath);
        }
        finally
        {
            // Removes the temporary copy whether the backup succeeded or threw.
            TryDeleteDirectory(tempFolder);
        }
    }

    private static void CreateDatabaseSnapshot(string destinationPath)
    {
        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "VACUUM INTO @path";
        command.Parameters.AddWithValue("@path", destinationPath);
        command.ExecuteNonQuery();
    }

    private static void EnforceRetention(string folder, int retentionCount)
    {
        // Only files matching the backup pattern are counted, so other files in the folder are
        // never touched. They are ordered newest first by creation time, not by name.
        var backups = new DirectoryInfo(folder)
            .GetFiles(BackupFilePattern)
            .OrderByDescending(file => file.CreationTimeUtc)
            .ToArray();

        // For example, with retention 30 and 32 zips, the 30 newest are kept and the 2 oldest are
        // deleted. Math.Max keeps at least one zip even if the count is 0.
        foreach (var oldBackup in backups.Skip(Math.Max(1, retentionCount)))
        {
            try
            {
                oldBackup.Delete();
            }
            catch
            {
                // Keep the current backup even if an older one is locked by another process.
            }
        }
    }

    private static int ParsePositiveInt(string value, int fallback)
    {
        // For example, "12" gives 12, while "0", "-5" and "abc" all give the fallback.
        return int.TryParse(value, out var parsed) && parsed > 0 ? parsed : fallback;
    }

    private static DateTimeOffset? ParseDate(string value)
    {
        return DateTimeOffset.TryParse(value, out var parsed) ? parsed : null;
    }

    private static void TryDeleteDirectory(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        catch
        {
            // Temporary backup files are disposable.
        }
    }
}
