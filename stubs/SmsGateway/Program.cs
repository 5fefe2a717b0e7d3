/*
 * Stands in for the mNotify quick-send endpoint (POST /api/sms/quick?key=KEY) that SmsService posts
 * to. Start it with the one API key it accepts and the log file it records to:
 *   dotnet run --project stubs/SmsGateway -- --urls http://127.0.0.1:5059 --api-key KEY --log-file sms.log
 * A wrong key or a request without recipients gets an error body (status, code, message); otherwise
 * each recipient's message is appended to the log as one JSON line (time, recipient, sender,
 * message) and the reply reports success with a summary computed from the request.
 */
using System.Text.Json;

var app = WebApplication.Create(args);
var apiKey = app.Configuration["api-key"];
var logFile = app.Configuration["log-file"];
if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(logFile))
{
    Console.Error.WriteLine("Usage: SmsGateway --api-key KEY --log-file PATH [--urls http://127.0.0.1:PORT]");
    return 1;
}
logFile = Path.GetFullPath(logFile);
Console.WriteLine($"Recording messages to {logFile}");
var logLock = new object();

app.MapPost("/api/sms/quick", (string? key, QuickSms request) =>
{
    if (key != apiKey)
        return Results.Json(new { status = "error", code = "1002", message = "Invalid API key." }, statusCode: StatusCodes.Status401Unauthorized);

    var recipients = (request.recipient ?? []).Where(r => !string.IsNullOrWhiteSpace(r)).ToArray();
    if (recipients.Length == 0)
        return Results.Json(new { status = "error", code = "1004", message = "No recipients given." }, statusCode: StatusCodes.Status400BadRequest);

    var text = request.message ?? "";
    var now = DateTimeOffset.UtcNow;
    lock (logLock)
    {
        File.AppendAllLines(logFile, recipients.Select(r => JsonSerializer.Serialize(new { time = now, recipient = r, sender = request.sender, message = text })));
    }

    // One credit per started 160-character part, for each recipient.
    var parts = Math.Max(1, (text.Length + 159) / 160);
    return Results.Json(new
    {
        status = "success",
        code = "2000",
        message = $"{recipients.Length} message(s) sent.",
        summary = new { total_sent = recipients.Length, total_rejected = 0, numbers_sent = recipients, credit_used = recipients.Length * parts }
    });
});

app.Run();
return 0;

/// <summary>The body SmsService posts; the names are the provider's field names.</summary>
record QuickSms(string[]? recipient, string? sender, string? message, bool is_schedule, string? schedule_date);
