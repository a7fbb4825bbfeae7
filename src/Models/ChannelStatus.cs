/*
 * Holds a snapshot of one channel's state. The polling service counts a status whose
 * FetchSucceeded is false as an error, separately from IsLive.
 */
namespace KickStreamHub.Models;

/// <summary>Kick.com kanal API'sinden okunan anlık durum.</summary>
public class ChannelStatus
{
    public bool FetchSucceeded { get; set; }
    public bool IsLive { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public long Viewers { get; set; }
    public bool Verified { get; set; }
    public string? ProfilePicUrl { get; set; }
    public long ChatroomId { get; set; }
    public string? PlaybackUrl { get; set; }
}
