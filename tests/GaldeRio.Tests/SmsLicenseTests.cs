/*
 * Tests the SMS jobs through SmsService against the SMS gateway stand-in, and licence activation
 * through LicenseService against the licence stand-in, each started on a loopback port. The
 * environment variables the services read are set for each test and restored afterwards.
 */
using GaldeRio.Services;
using Xunit;

namespace GaldeRio.Tests;

/// <summary>
/// Each test runs the SMS or licence service inside WithEnvironment, pointed by environment
/// variables at a StubServer process on a loopback port. The SMS tests read the gateway's per-test
/// log file to see what was sent: recipients have their spaces and plus sign stripped, and a
/// missing or wrong key means no logged send. The licence tests check that a refused activation
/// leaves both stored licence settings unchanged, and that a code of the wrong length fails before
/// any request is made.
/// </summary>
public class SmsLicenseTests
{
    private static async Task WithEnvironment(Dictionary<string, string?> values, Func<Task> test)
    {
        // The current values are captured before anything is set; an unset variable is saved as
        // null, so restoring it removes the variable again.
        var saved = values.Keys.ToDictionary(k => k, Environment.GetEnvironmentVariable);
        try
        {
            foreach (var (name, value) in values) Environment.SetEnvironmentVariable(name, value);
            await test();
        }
        finally
        {
            // Runs in finally, so a failing assertion inside the test still restores the
            // environment.
            foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
        }
    }

    /// <summary>
    /// A new temp path for each test, not created here, so the file exists only if the gateway
    /// wrote to it.
    /// </summary>
    private static string NewLogFile() => Path.Combine(Path.GetTempPath(), "sms-" + Guid.NewGuid().ToString("N") + ".log");

    [Fact]
    public async Task SendsAreRecordedWithTheNormalisedNumber()
    {
        var log = NewLogFile();
        // The gateway is started with the same key the service is given below, so requests are
        // accepted and logged.
        using var gateway = new StubServer("SmsGateway", "--api-key", "key-1", "--log-file", log);
        await WithEnvironment(new()
        {
            [SmsService.ApiKeyEnvironmentVariable] = "key-1",
            [SmsService.SenderIdEnvironmentVariable] = "SCHOOL",
            [SmsService.UrlEnvironmentVariable] = gateway.Url + "/api/sms/quick"
        }, async () =>
        {
            var receipt = await SmsService.SendPaymentReceiptAsync("024 123 4567", "Payment received");
            // The third argument overrides the sender ID read from the environment.
            var owner = await SmsService.SendSmsAsync("+233 0241234567", "Income today", "OWNER");

            Assert.True(receipt.Success, receipt.Message);
            Assert.True(owner.Success, owner.Message);
            var lines = File.ReadAllLines(log);
            Assert.Contains(lines, l => l.Contains("\"recipient\":\"0241234567\",\"sender\":\"SCHOOL\",\"message\":\"Payment received\""));
            // "024 123 4567" loses its spaces. "+233 0241234567" loses the plus and spaces and the
            // 0 after 233, giving 233241234567.
            Assert.Contains(lines, l => l.Contains("\"recipient\":\"233241234567\",\"sender\":\"OWNER\",\"message\":\"Income today\""));
        });
    }

    [Fact]
    public async Task MissingKeyFailsWithoutARequestAndWrongKeyReturnsTheGatewayError()
    {
        var log = NewLogFile();
        using var gateway = new StubServer("SmsGateway", "--api-key", "key-1", "--log-file", log);
        var url = gateway.Url + "/api/sms/quick";
        // Setting the key to null removes the variable, so the service fails on configuration
        // alone.
        await WithEnvironment(new() { [SmsService.ApiKeyEnvironmentVariable] = null, [SmsService.UrlEnvironmentVariable] = url }, async () =>
        {
            var result = await SmsService.SendSmsAsync("0241234567", "Hello");
            Assert.False(result.Success);
            Assert.Contains("not configured", result.Message);
        });
        await WithEnvironment(new() { [SmsService.ApiKeyEnvironmentVariable] = "wrong-key", [SmsService.UrlEnvironmentVariable] = url }, async () =>
        {
            var result = await SmsService.SendSmsAsync("0241234567", "Hello");
            Assert.False(result.Success);
            Assert.Equal("mNotify rejected the SMS request (HTTP 401): Invalid API key.", result.Message);
        });
        // Neither the missing-key nor the wrong-key call led the gateway to write its log.
        Assert.False(File.Exists(log));
    }

    [Fact]
    public async Task ActivationIsRefusedAndStoresNothing()
    {
        using var server = new StubServer("LicenseServer");
        await WithEnvironment(new() { ["ZENNEBEX_LICENSE_SERVER_URL"] = server.Url }, async () =>
        {
            // Captured so the assertions below can show activation wrote nothing.
            var payloadBefore = DatabaseService.GetSetting("License:PayloadJson", "");
            var signatureBefore = DatabaseService.GetSetting("License:Signature", "");

            var result = await LicenseService.ActivateAsync("abcde-12345-fghij");

            Assert.False(result.IsValid);
            // The refusal message shows the entered code upper-cased.
            Assert.Contains("ABCDE-12345-FGHIJ was not activated", result.Message);
            Assert.Equal(payloadBefore, DatabaseService.GetSetting("License:PayloadJson", ""));
            Assert.Equal(signatureBefore, DatabaseService.GetSetting("License:Signature", ""));
            Assert.False((await LicenseService.CheckLicenseAsync()).IsValid);
        });
    }

    [Fact]
    public async Task CodeOfWrongLengthIsRefusedBeforeAnyRequest()
    {
        // Nothing is expected to listen on port 1, so the exact length message shows the
        // nine-character code was refused before any connection.
        await WithEnvironment(new() { ["ZENNEBEX_LICENSE_SERVER_URL"] = "http://127.0.0.1:1" }, async () =>
        {
            var result = await LicenseService.ActivateAsync("SHORTCODE");

            Assert.False(result.IsValid);
            Assert.Equal("License code must be exactly 17 alphanumeric characters.", result.Message);
        });
    }
}
