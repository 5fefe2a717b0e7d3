/*
 * Gates the application on a machine-bound licence, stored as signed JSON text in the settings
 * database. ActivateAsync sends a 17-character code and this machine's hash to the licence server.
 * It checks the returned RSA signature against an embedded public key, then saves the payload,
 * signature and server time. CheckLicenseAsync re-verifies the stored payload on each run,
 * compares server or local time with the last saved times to catch a clock moved backwards, and
 * then tests expiry. The only shared state is in settings keys: last trusted time, last run time,
 * a tamper flag and the last reminder date.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace GaldeRio.Services;

/// <summary>
/// Result of a check or activation. Instances come only from Valid and Locked, so a locked result
/// never carries an expiry or check time.
/// </summary>
public sealed class LicenseCheckResult
{
    public bool IsValid { get; private set; }
    public string Message { get; private set; } = "";
    public DateTimeOffset? ExpiresAtUtc { get; private set; }
    public DateTimeOffset? CheckedAtUtc { get; private set; }
    public bool UsedServerTime { get; private set; }

    /// <summary>
    /// CheckedAtUtc is the time the check used, from the server or the local clock;
    /// GetExpiryReminderMessage subtracts it from ExpiresAtUtc.
    /// </summary>
    public static LicenseCheckResult Valid(DateTimeOffset expiresAtUtc, bool usedServerTime, DateTimeOffset checkedAtUtc) =>
        new()
        {
            IsValid = true,
            ExpiresAtUtc = expiresAtUtc,
            CheckedAtUtc = checkedAtUtc,
            UsedServerTime = usedServerTime,
            Message = $"License valid until {expiresAtUtc.LocalDateTime:yyyy-MM-dd hh:mm tt}."
        };

    public static LicenseCheckResult Locked(string message) => new()
    {
        IsValid = false,
        Message = message
    };
}

public static class LicenseService
{
    private const string ProductName = "ZENNEBEX2.7";
    private const string DefaultServerUrl = "http://localhost:5057";
    /// <summary>
    /// Slack for clock comparisons: a time counts as moved backwards only when it is more than this
    /// many minutes before a saved time.
    /// </summary>
    private const int ClockToleranceMinutes = 10;
    /// <summary>
    /// Reminders appear only once the remaining time is at most this many days.
    /// </summary>
    private const int ExpiryReminderDays = 5;
    /// <summary>
    /// Base64 RSA public key parts, imported in VerifySignature and used for nothing else.
    /// </summary>
    private const string PublicModulus = "vXEttsN0lAansWSdSnWWQ4JBZ/zjXTX3P2Qv9BUeb5O59Yfj4yXF+2smvbmrMHMHAROBWrCVZXjjml8f09aCUfxwrqFbvWEeEEaKSJRAhxGUSi6VE2+EzJrkPvVt4CLHcQLLFAL32VYD2+RqFaCDY1PPf3hPb2XzOmqnnv9q8PR5S9z1vTNzgqP7P0OeXjCEkZB1byqYpfPq1ETNaPFBf/Q73+8O5gItx8lXvHg6NbtYC+N1TdE9QhuessO8KPcYNuYEteZX+1BV6b2igIPT0ihLY3Q/uKRfRs4W6hfM1lwvFcj2qQOKOs3fx5wimBaso3oi/Z16cmoVwsUYomgwkjIRxueJ9KRSVlBM1VpCwv/mABh/oMhi87FrlmmTDr2rp8BQqZ/A/gSlfi5S7EMA9aUtVj6/BD59W1OtbOeiq4TlyQrHPUqUHsFP8DP5okUmhSU3/ltrtArc0IhG5GiNpyxO1G/fHS6NMTiosMIWoN140Rn6J33Q+dPIJV6VHoUJ";
    private const string PublicExponent = "AQAB";

    /// <summary>
    /// One client shared by all requests. The 12-second timeout bounds both activation and the time
    /// query, after which the check falls back to the local clock.
    /// </summary>
    private static readonly HttpClient client = new()
    {
        Timeout = TimeSpan.FromSeconds(12)
    };

    /// <summary>
    /// The environment variable wins over the stored setting. Both are trimmed of whitespace and
    /// trailing slashes so the "/api/..." paths append cleanly.
    /// </summary>
    public static string ServerUrl
    {
        get
        {
            var fromEnv = Environment.GetEnvironmentVariable("ZENNEBEX_LICENSE_SERVER_URL");
            if (!string.IsNullOrWhiteSpace(fromEnv)) return fromEnv.Trim().TrimEnd('/');
            var fromDb = DatabaseService.GetSetting("License:ServerUrl", DefaultServerUrl);
            return fromDb.Trim().TrimEnd('/');
        }
    }

    /// <summary>
    /// Checks run in this order: stored data present, signature, product, machine, clock, expiry.
    /// Each failure returns Locked and changes nothing stored, except the clock rules, which may
    /// set the tamper flag.
    /// </summary>
    public static async Task<LicenseCheckResult> CheckLicenseAsync()
    {
        var payloadJson = DatabaseService.GetSetting("License:PayloadJson", "");
        var signature = DatabaseService.GetSetting("License:Signature", "");

        if (string.IsNullOrWhiteSpace(payloadJson) || string.IsNullOrWhiteSpace(signature))
            return LicenseCheckResult.Locked("No active license found. Enter a valid 17-character redemption code.");

        // The signature covers the exact stored JSON text and is checked before parsing, so any
        // edited byte fails here.
        if (!VerifySignature(payloadJson, signature))
            return LicenseCheckResult.Locked("Local license signature is invalid. Please reactivate.");

        LicensePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicensePayload>(payloadJson);
        }
        catch
        {
            return LicenseCheckResult.Locked("Local license data is damaged. Please reactivate.");
        }

        if (payload is null || payload.Product != ProductName)
            return LicenseCheckResult.Locked("License product does not match this system.");

        var machineId = GetMachineId();
        if (!string.Equals(payload.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
            return LicenseCheckResult.Locked("License belongs to another computer.");

        // Null when the server is unreachable or sends no body; the check then runs on the local
        // clock under stricter rules.
        var serverNow = await TryGetServerUtcAsync();
        var now = serverNow ?? DateTimeOffset.UtcNow;
        var lastTrusted = ParseDate(DatabaseService.GetSetting("License:LastTrustedUtc", ""));
        var lastRun = ParseDate(DatabaseService.GetSetting("License:LastRunUtc", ""));
        var tamperLocked = DatabaseService.GetSetting("License:TamperLocked", "") == "1";

        // With server time, only the server itself moving back past the tolerance locks. Otherwise
        // it becomes the new trusted time and clears any tamper flag, which is how an offline lock
        // is lifted.
        if (serverNow.HasValue)
        {
            if (lastTrusted.HasValue && serverNow.Value < lastTrusted.Value.AddMinutes(-ClockToleranceMinutes))
                return LockForTamper("Trusted license server time moved backwards. Contact support.");

            DatabaseService.SaveSetting("License:LastTrustedUtc", serverNow.Value.ToString("O"));
            DatabaseService.SaveSetting("License:TamperLocked", "0");
        }
        else
        {
            // Offline, an earlier tamper lock persists until a check reaches the server. Example:
            // last run saved at 12:00 and the local clock reads 11:45, which is 15 minutes back,
            // so it locks; 11:55 passes.
            if (tamperLocked)
                return LicenseCheckResult.Locked("Date tampering was detected. Connect to the license server to unlock.");

            if (lastRun.HasValue && now < lastRun.Value.AddMinutes(-ClockToleranceMinutes))
                return LockForTamper("Computer date/time appears to have been moved backwards.");

            if (lastTrusted.HasValue && now < lastTrusted.Value.AddMinutes(-ClockToleranceMinutes))
                return LockForTamper("Computer date/time is older than the last trusted license time.");
        }

        // Expiry is compared with server time when available, otherwise with the local clock.
        if (now > payload.ExpiresAtUtc)
            return LicenseCheckResult.Locked($"License expired on {payload.ExpiresAtUtc.LocalDateTime:yyyy-MM-dd hh:mm tt}. Enter a new code.");

        // The last run is recorded only on success, so the next offline check measures against
        // this time.
        DatabaseService.SaveSetting("License:LastRunUtc", now.ToString("O"));
        return LicenseCheckResult.Valid(payload.ExpiresAtUtc, serverNow.HasValue, now);
    }

    /// <summary>
    /// Null becomes empty and fails the length test. Only length is checked locally; the server
    /// judges the content.
    /// </summary>
    public static async Task<LicenseCheckResult> ActivateAsync(string code)
    {
        var cleanCode = (code ?? "").Trim().ToUpperInvariant();
        if (cleanCode.Length != 17)
            return LicenseCheckResult.Locked("License code must be exactly 17 alphanumeric characters.");

        ActivateResponse? response;
        try
        {
            var request = new ActivateRequest(cleanCode, GetMachineId(), ProductName);
            using var httpResponse = await client.PostAsJsonAsync(ServerUrl + "/api/activate", request);
            response = await httpResponse.Content.ReadFromJsonAsync<ActivateResponse>();

            // A non-success status with a JSON body still shows the server's message. A body that
            // is not JSON throws and is reported through the catch.
            if (!httpResponse.IsSuccessStatusCode || response is null || !response.Success)
                return LicenseCheckResult.Locked(response?.Message ?? "License server rejected the code.");
        }
        catch (Exception ex)
        {
            return LicenseCheckResult.Locked("Could not contact license server. " + ex.Message);
        }

        // The server's answer is accepted only after the same signature check used on stored data.
        if (string.IsNullOrWhiteSpace(response.PayloadJson) || string.IsNullOrWhiteSpace(response.Signature))
            return LicenseCheckResult.Locked("License server returned an incomplete activation response.");

        if (!VerifySignature(response.PayloadJson, response.Signature))
            return LicenseCheckResult.Locked("License server response signature is invalid.");

        var payload = JsonSerializer.Deserialize<LicensePayload>(response.PayloadJson);
        if (payload is null || payload.Product != ProductName || payload.MachineId != GetMachineId())
            return LicenseCheckResult.Locked("Activated license does not match this computer.");

        // Saving server time as both last trusted and last run resets the clock baseline, and the
        // flag reset lifts any earlier tamper lock.
        DatabaseService.SaveSetting("License:PayloadJson", response.PayloadJson);
        DatabaseService.SaveSetting("License:Signature", response.Signature);
        DatabaseService.SaveSetting("License:LastTrustedUtc", response.ServerUtc.ToString("O"));
        DatabaseService.SaveSetting("License:LastRunUtc", response.ServerUtc.ToString("O"));
        DatabaseService.SaveSetting("License:TamperLocked", "0");

        return LicenseCheckResult.Valid(payload.ExpiresAtUtc, true, response.ServerUtc);
    }

    /// <summary>
    /// Returns empty unless the result is valid, the remaining time is in (0, 5] days, and no
    /// reminder has been shown on this local calendar day. The day is recorded before the text is
    /// returned, so at most one reminder appears per day.
    /// </summary>
    public static string GetExpiryReminderMessage(LicenseCheckResult? result)
    {
        if (result is not { IsValid: true } || result.ExpiresAtUtc is null || result.CheckedAtUtc is null)
            return "";

        var remaining = result.ExpiresAtUtc.Value - result.CheckedAtUtc.Value;
        if (remaining <= TimeSpan.Zero || remaining.TotalDays > ExpiryReminderDays)
            return "";

        var todayKey = result.CheckedAtUtc.Value.LocalDateTime.ToString("yyyy-MM-dd");
        if (DatabaseService.GetSetting("License:LastExpiryReminderDate", "") == todayKey)
            return "";

        // Partial days round up: 2.1 days remaining gives "3 days", and 0.5 gives "1 day".
        var days = Math.Max(0, (int)Math.Ceiling(remaining.TotalDays));
        var friendly = days > 0 ? $"{days} day{(days == 1 ? "" : "s")}" : "today";
        DatabaseService.SaveSetting("License:LastExpiryReminderDate", todayKey);

        return
            $"Your ZENNEBEX license will expire in {friendly}.\n\n" +
            $"Please request and enter a new 17-character redemption code before {result.ExpiresAtUtc.Value.LocalDateTime:yyyy-MM-dd hh:mm tt}.";
    }

    /// <summary>
    /// The flag is saved before returning, so later offline checks stay locked even after the clock
    /// is corrected.
    /// </summary>
    private static LicenseCheckResult LockForTamper(string message)
    {
        DatabaseService.SaveSetting("License:TamperLocked", "1");
        return LicenseCheckResult.Locked(message + " The system is locked until online license verification succeeds.");
    }

    /// <summary>
    /// Any failure, including network errors, timeouts and bad JSON, becomes null and switches the
    /// caller to local-time rules.
    /// </summary>
    private static async Task<DateTimeOffset?> TryGetServerUtcAsync()
    {
        try
        {
            var response = await client.GetFromJsonAsync<TimeResponse>(ServerUrl + "/api/time");
            return response?.ServerUtc;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Verifies RSA PKCS#1 v1.5 with SHA-256 over the UTF-8 bytes of the JSON text. Malformed
    /// base64 or key errors return false instead of throwing.
    /// </summary>
    private static bool VerifySignature(string payloadJson, string signature)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Convert.FromBase64String(PublicModulus),
                Exponent = Convert.FromBase64String(PublicExponent)
            });

            var data = Encoding.UTF8.GetBytes(payloadJson);
            var sig = Convert.FromBase64String(signature);
            return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// SHA-256 of the machine name joined to the Windows MachineGuid registry value, as 64
    /// upper-case hex characters. An unreadable registry gives an empty GUID, and renaming the
    /// computer changes the id and unbinds the licence.
    /// </summary>
    public static string GetMachineId()
    {
        string machineGuid = "";
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machineGuid = key?.GetValue("MachineGuid")?.ToString() ?? "";
        }
        catch { machineGuid = ""; }

        var raw = Environment.MachineName + "|" + machineGuid;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    /// <summary>
    /// An empty or unparseable setting becomes null, which skips the matching clock comparison.
    /// </summary>
    private static DateTimeOffset? ParseDate(string value)
        => DateTimeOffset.TryParse(value, out var parsed) ? parsed : null;

    private sealed record ActivateRequest(string Code, string MachineId, string AppVersion);
    private sealed record ActivateResponse(bool Success, string Message, string PayloadJson, string Signature, DateTimeOffset ServerUtc);
    private sealed record TimeResponse(DateTimeOffset ServerUtc);

    /// <summary>
    /// Mirrors the signed JSON. Only Product, MachineId and ExpiresAtUtc are read here.
    /// </summary>
    private sealed class LicensePayload
    {
        public string? Product { get; set; }
        public string? LicenseId { get; set; }
        public string? MachineId { get; set; }
        public DateTimeOffset IssuedAtUtc { get; set; }
        public DateTimeOffset ExpiresAtUtc { get; set; }
        public int DurationDays { get; set; }
        public string? CodeHash { get; set; }
    }
}
