/*
 * Sends SMS messages through the mNotify quick-send HTTP endpoint and turns every outcome into an
 * SmsResult instead of throwing. SendSmsAsync reads the API key and sender ID from environment
 * variables on each call, reduces the phone number to digits, posts a JSON body, then classifies
 * the reply. A non-success HTTP status, a 2xx body that is not a recognised success, a timeout or
 * any other exception each yield a failure with a short readable message. The message helpers
 * share TryGetString and LimitMessage, so provider text always comes from the same JSON keys and
 * is cut to the same length.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace GaldeRio.Services;

public static class SmsService
{
    public const string ApiKeyEnvironmentVariable = "ZENNEBEX_MNOTIFY_API_KEY";
    public const string SenderIdEnvironmentVariable = "ZENNEBEX_MNOTIFY_SENDER_ID";
    public const string UrlEnvironmentVariable = "ZENNEBEX_MNOTIFY_URL";
    /// <summary>
    /// One shared client serves every send. The 20-second timeout surfaces as the
    /// TaskCanceledException caught in SendSmsAsync, whose message repeats the figure, so change
    /// both together.
    /// </summary>
    private static readonly HttpClient client = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// Reads the environment on every access, so a key set while the app runs takes effect without
    /// a restart.
    /// </summary>
    public static bool IsConfigured => !string.IsNullOrWhiteSpace(GetApiKey());

    public static string SenderId
    {
        get
        {
            var value = Environment.GetEnvironmentVariable(SenderIdEnvironmentVariable);
            // A blank or missing variable falls back to the fixed default sender; otherwise
            // surrounding spaces are trimmed.
            return string.IsNullOrWhiteSpace(value) ? "EVBETIA" : value.Trim();
        }
    }

    public static async Task<SmsResult> SendPaymentReceiptAsync(string phoneNumber, string message)
    {
        return await SendSmsAsync(phoneNumber, message);
    }

    public static async Task<SmsResult> SendSmsAsync(string phoneNumber, string message, string? senderId = null)
    {
        var apiKey = GetApiKey();
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return new SmsResult(false, "SMS is not configured. Set ZENNEBEX_MNOTIFY_API_KEY first.");
        }

        var normalizedPhone = NormalizePhoneNumber(phoneNumber);
        if (string.IsNullOrWhiteSpace(normalizedPhone))
        {
            return new SmsResult(false, "The parent phone number is empty or invalid.");
        }

        // System.Text.Json keeps anonymous member names as written, so these lower-case and
        // snake_case names are the exact field names the provider receives.
        var request = new
        {
            recipient = new[] { normalizedPhone },
            sender = string.IsNullOrWhiteSpace(senderId) ? SenderId : senderId.Trim(),
            message,
            is_schedule = false,
            schedule_date = ""
        };

        // The key travels in the query string and is escaped so characters such as '&' or '+'
        // cannot break the URL. ZENNEBEX_MNOTIFY_URL, when set, replaces the quick-send address.
        var url = $"{Environment.GetEnvironmentVariable(UrlEnvironmentVariable) ?? "https://api.mnotify.com/api/sms/quick"}?key={Uri.EscapeDataString(apiKey)}";
        var jsonPayload = JsonSerializer.Serialize(request);

        try
        {
            using var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(url, content);
            // The body is read before the status check so that even an error reply can supply text
            // for the failure message.
            var responseText = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                return new SmsResult(false, BuildHttpFailureMessage(response.StatusCode, responseText));
            }

            // A 2xx status alone is not enough; the body must also report success, otherwise the
            // reply is treated as a provider-side rejection.
            if (IsSuccessfulMnotifyResponse(responseText))
            {
                return new SmsResult(true, "SMS receipt delivered.");
            }

            return new SmsResult(false, BuildProviderFailureMessage(responseText));
        }
        catch (TaskCanceledException)
        {
            return new SmsResult(false, "mNotify did not respond within 20 seconds. Payment was saved, but the SMS receipt was not sent.");
        }
        catch (Exception ex)
        {
            return new SmsResult(false, $"Network exception: {ex.Message}");
        }
    }

    private static string GetApiKey()
    {
        var value = Environment.GetEnvironmentVariable(ApiKeyEnvironmentVariable);
        return string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
    }

    private static string NormalizePhoneNumber(string phoneNumber)
    {
        if (string.IsNullOrWhiteSpace(phoneNumber))
        {
            return "";
        }

        var digits = new string(phoneNumber.Where(char.IsDigit).ToArray());

        // Drops a zero written after the 233 prefix: '+233 024 123 4567' gives digits
        // '2330241234567', which becomes '233241234567'.
        if (digits.StartsWith("2330", StringComparison.Ordinal))
        {
            digits = "233" + digits[4..];
        }

        // Fewer than eight digits counts as invalid and comes back empty, which SendSmsAsync
        // reports before any request; '024-123' yields six digits and is rejected.
        return digits.Length >= 8 ? digits : "";
    }

    private static bool IsSuccessfulMnotifyResponse(string responseText)
    {
        if (string.IsNullOrWhiteSpace(responseText))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(responseText);
            var root = document.RootElement;

            if (TryGetString(root, "status", out var status) &&
                string.Equals(status, "success", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // TryGetString turns a numeric property into its text, so both "1000" and 1000 match
            // here.
            if (TryGetString(root, "code", out var code) && code == "1000")
            {
                return true;
            }

            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string BuildHttpFailureMessage(HttpStatusCode statusCode, string responseText)
    {
        var statusValue = (int)statusCode;
        // Gateway errors get a fixed retry message, and the body, which may be an HTML error page,
        // is not inspected.
        if (statusCode == HttpStatusCode.BadGateway)
        {
            return "mNotify is temporarily unavailable (HTTP 502 Bad Gateway). Try sending the SMS again later.";
        }

        if (statusCode == HttpStatusCode.ServiceUnavailable || statusCode == HttpStatusCode.GatewayTimeout)
        {
            return $"mNotify is temporarily unavailable (HTTP {statusValue}). Try sending the SMS again later.";
        }

        var details = ExtractReadableProviderMessage(responseText);
        if (!string.IsNullOrWhiteSpace(details))
        {
            return $"mNotify rejected the SMS request (HTTP {statusValue}): {details}";
        }

        return $"mNotify rejected the SMS request (HTTP {statusValue}).";
    }

    private static string BuildProviderFailureMessage(string responseText)
    {
        var details = ExtractReadableProviderMessage(responseText);
        if (!string.IsNullOrWhiteSpace(details))
        {
            return details;
        }

        return "mNotify returned an unexpected response. SMS was not sent.";
    }

    private static string ExtractReadableProviderMessage(string responseText)
    {
        if (string.IsNullOrWhiteSpace(responseText))
        {
            return "";
        }

        try
        {
            using var document = JsonDocument.Parse(responseText);
            var root = document.RootElement;
            // Checked in this order, and the first non-blank value wins, so a message field beats
            // a status field.
            var keys = new[] { "message", "summary", "description", "error", "status" };

            foreach (var key in keys)
            {
                if (TryGetString(root, key, out var value))
                {
                    return LimitMessage(value);
                }
            }
        }
        catch (JsonException)
        {
        }

        // Reached when the text is not JSON or none of the keys held a value. A raw HTML page is
        // suppressed so the caller falls back to its generic wording, while plain text or
        // unmatched JSON passes through trimmed.
        if (LooksLikeHtml(responseText))
        {
            return "";
        }

        return LimitMessage(responseText.Trim());
    }

    private static bool LooksLikeHtml(string value)
    {
        return Regex.IsMatch(
            value,
            @"<\s*(html|head|body|title|center|h1|hr)\b",
            RegexOptions.IgnoreCase);
    }

    private static string LimitMessage(string value)
    {
        var text = Regex
            .Replace(value ?? "", @"\s+", " ")
            .Trim();

        // Whitespace runs collapse to single spaces before the cut; a 200-character text becomes
        // its first 180 characters plus '...', 183 in all.
        return text.Length <= 180 ? text : text[..180] + "...";
    }

    private static bool TryGetString(JsonElement element, string propertyName, out string value)
    {
        value = "";
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(propertyName, out var property))
        {
            return false;
        }

        // Numbers, objects and other non-string values are taken as their raw JSON text; a blank
        // result is reported as not found.
        value = property.ValueKind == JsonValueKind.String
            ? property.GetString() ?? ""
            : property.ToString();
        return !string.IsNullOrWhiteSpace(value);
    }
}
