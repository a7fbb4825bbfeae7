namespace KickStreamHub.Services;

public class ChatMessageEventArgs : EventArgs
{
    public string Username { get; init; } = string.Empty;

    /// <summary>Emote kodları ([emote:ID:AD]) yalnızca adlarıyla gösterilir.</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>Mesajın gönderildiği hâliyle içeriği.</summary>
    public string RawMessage { get; init; } = string.Empty;

    public string ColorHex { get; init; } = "#53FC18";
}
