/*
 * Immutable chat line set through initializers; Timestamp defaults to the local creation time, and
 * TimeFormatted shows it as 24-hour hours:minutes.
 */
using System;

namespace KickStreamHub.ViewModels;

public class ChatMessageItem
{
    public string Username { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string RawMessage { get; init; } = string.Empty;
    public string ColorHex { get; init; } = "#53FC18";
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public string TimeFormatted => Timestamp.ToString("HH:mm");
}
