using KickStreamHub.Models;

namespace KickStreamHub.Services;

public class LiveStatusResultEventArgs : EventArgs
{
    /// <summary>Kanal adı → durum (büyük/küçük harf duyarsız).</summary>
    public IReadOnlyDictionary<string, ChannelStatus> Results { get; init; } = new Dictionary<string, ChannelStatus>();
}
