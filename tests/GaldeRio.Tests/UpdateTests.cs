/*
 * Tests the update check, the once-a-day automatic check and the installer download through
 * UpdateService, against the update server stand-in in stubs/UpdateServer.
 */
using GaldeRio.Services;
using Xunit;

namespace GaldeRio.Tests;

/// <summary>
/// Checks UpdateService against a local update server started for each test through StubServer,
/// with the version, installer file and manifest fields passed as arguments. CheckAgainst points
/// the service at that server through an environment variable and clears it in a finally, so a
/// failed check cannot leave the override behind for later tests. The unreachable-server test does
/// the same by hand with a closed port. The download test feeds the manifest from a real check into
/// DownloadInstallerAsync and compares bytes.
/// </summary>
public class UpdateTests
{
    /// <summary>
    /// Each installer gets its own temp file name, so files from different tests or runs do not
    /// overwrite one another. The bytes only need to be non-uniform for the byte-for-byte
    /// comparison to mean something.
    /// </summary>
    private static string WriteInstaller(int length)
    {
        var path = Path.Combine(Path.GetTempPath(), "galderio-setup-" + Guid.NewGuid().ToString("N") + ".exe");
        File.WriteAllBytes(path, Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray());
        return path;
    }

    private static async Task<UpdateCheckResult> CheckAgainst(StubServer server)
    {
        Environment.SetEnvironmentVariable("ZENNEBEX_UPDATE_SERVER_URL", server.Url);
        try { return await UpdateService.CheckForUpdateAsync(); }
        finally { Environment.SetEnvironmentVariable("ZENNEBEX_UPDATE_SERVER_URL", null); }
    }

    [Fact]
    public async Task NewerVersionIsOfferedWithItsManifest()
    {
        // A version far above the running one makes the offer newer. The installer URL is expected
        // to point back at the same server.
        using var server = new StubServer("UpdateServer", "--Version", "99.1.0", "--Installer", WriteInstaller(10),
            "--ReleaseNotes", "Faster reports", "--Mandatory", "true");

        var result = await CheckAgainst(server);

        Assert.True(result.HasUpdate);
        Assert.Equal("99.1.0", result.Manifest!.Version);
        Assert.Equal("Faster reports", result.Manifest.ReleaseNotes);
        Assert.True(result.Manifest.Mandatory);
        Assert.StartsWith(server.Url + "/", result.Manifest.InstallerUrl);
    }

    [Fact]
    public async Task SameVersionIsNoUpdate()
    {
        // Offering exactly the running version must not count as an update.
        using var server = new StubServer("UpdateServer", "--Version", UpdateService.CurrentVersion, "--Installer", WriteInstaller(10));

        var result = await CheckAgainst(server);

        Assert.False(result.HasUpdate);
        Assert.Contains("latest version", result.Message);
    }

    [Fact]
    public async Task UnreachableServerGivesMessageWithoutThrowing()
    {
        // Port 0 lets the system pick a free port. Stopping the listener at once leaves a port
        // with nothing behind it, so the check fails to connect instead of reaching a server.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("ZENNEBEX_UPDATE_SERVER_URL", $"http://127.0.0.1:{port}");
        try
        {
            var result = await UpdateService.CheckForUpdateAsync();

            Assert.False(result.HasUpdate);
            Assert.StartsWith("Could not check for updates.", result.Message);
        }
        finally { Environment.SetEnvironmentVariable("ZENNEBEX_UPDATE_SERVER_URL", null); }
    }

    [Fact]
    public async Task DownloadWritesTheSameBytesAndEndsAtFullPercent()
    {
        // A larger file than the other tests so real data flows. Only the final report is checked:
        // it must know the total and read 100.
        var installer = WriteInstaller(300_000);
        using var server = new StubServer("UpdateServer", "--Version", "99.1.0", "--Installer", installer);
        var manifest = (await CheckAgainst(server)).Manifest!;
        var reports = new List<UpdateDownloadProgress>();

        var path = await UpdateService.DownloadInstallerAsync(manifest, new ListProgress(reports));

        Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(path));
        Assert.True(reports[^1].HasTotal);
        Assert.Equal(100, reports[^1].Percent);
    }

    [Fact]
    public void AutomaticCheckRunsOnlyOncePerDay()
    {
        // An old stored date makes today due. The test expects the first call to record today, so
        // a second call on the same day returns false.
        DatabaseService.SaveSetting("Update:LastAutomaticCheckDate", "2000-01-01");

        Assert.True(UpdateService.ShouldRunAutomaticCheck());
        Assert.False(UpdateService.ShouldRunAutomaticCheck());
    }

    /// <summary>
    /// Records each report on the calling thread, so the last one in the list is the last sent.
    /// </summary>
    private sealed class ListProgress(List<UpdateDownloadProgress> reports) : IProgress<UpdateDownloadProgress>
    {
        public void Report(UpdateDownloadProgress value) => reports.Add(value);
    }
}
