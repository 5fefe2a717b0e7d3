/*
 * Holds a success flag and a message, both fixed at construction.
 */
namespace GaldeRio.Services;

public sealed class SmsResult
{
    public SmsResult(bool success, string message)
    {
        Success = success;
        Message = message;
    }

    public bool Success { get; }
    public string Message { get; }
}
