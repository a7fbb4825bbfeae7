/*
 * Connects to Kick chat over a Pusher WebSocket, subscribes to one chatroom and turns its chat
 * events into MessageReceived events. ConnectAsync and DisconnectAsync share a semaphore, and
 * every connect closes the previous socket first, so at most one socket is held. A background read
 * loop per socket reassembles messages and answers pings. It reports state through
 * ConnectionStateChanged: true once the subscription succeeds, false on a failed connect or when
 * the loop ends.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace KickStreamHub.Services;

/// <summary>Kick sohbetine Pusher WebSocket'i üzerinden bağlanır.</summary>
public class PusherChatService : IAsyncDisposable
{
    public const string KickPusherUrl =
        "wss://ws-us2.pusher.com/app/32cbd69e4b950bf97679?protocol=7&client=js&version=8.4.0&flash=false";

    /// <summary>
    /// Captures the name in a code such as [emote:123:wave], so replacing with $1 turns it into
    /// wave.
    /// </summary>
    private static readonly Regex EmoteRegex = new(@"\[emote:\d+:([^\]]+)\]");

    private readonly Uri _url;
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _cts;
    private Task? _readTask;
    private readonly SemaphoreSlim _connectLock = new(1, 1);

    public event EventHandler<ChatMessageEventArgs>? MessageReceived;
    public event EventHandler<bool>? ConnectionStateChanged;

    public PusherChatService(string url = KickPusherUrl)
    {
        _url = new Uri(url);
    }

    public async Task ConnectAsync(long chatroomId)
    {
        // Aynı anda tek bağlanma/kopma: yalnızca son ConnectAsync'in soketi açık kalsın
        await _connectLock.WaitAsync();
        try
        {
            await CloseAsync();

            var socket = new ClientWebSocket();
            var cts = new CancellationTokenSource();
            try
            {
                await socket.ConnectAsync(_url, cts.Token);
                // For chatroom 42 the channel is chatrooms.42.v2, and the subscribe frame carries
                // an empty auth.
                await SendAsync(socket, new { @event = "pusher:subscribe", data = new { auth = "", channel = $"chatrooms.{chatroomId}.v2" } }, cts.Token);
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Error($"Sohbet bağlantısı kurulamadı (oda {chatroomId}).", ex);
                // The old connection was already closed above, so after a failed connect the
                // service holds no socket and reports false.
                socket.Dispose();
                cts.Dispose();
                ConnectionStateChanged?.Invoke(this, false);
                return;
            }

            _socket = socket;
            _cts = cts;
            // The loop gets this socket and token directly rather than through the fields, so
            // CloseAsync can clear the fields while the loop still finishes on its own objects.
            _readTask = Task.Run(() => ReadLoopAsync(socket, cts.Token));
        }
        finally
        {
            _connectLock.Release();
        }
    }

    public async Task DisconnectAsync()
    {
        await _connectLock.WaitAsync();
        try
        {
            await CloseAsync();
        }
        finally
        {
            _connectLock.Release();
        }
    }

    private async Task CloseAsync()
    {
        // The fields are cleared before any await so that later calls see no socket. The close
        // frame is sent only on an open socket. Cancelling then ends the pending receive, and the
        // read loop is awaited before the socket and token are disposed.
        var socket = _socket;
        var cts = _cts;
        var readTask = _readTask;
        _socket = null;
        _cts = null;
        _readTask = null;
        if (socket == null || cts == null) return;

        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Error("Sohbet bağlantısı düzgün kapatılamadı.", ex);
        }

        cts.Cancel();
        if (readTask != null) await readTask;
        socket.Dispose();
        cts.Dispose();
    }

    private async Task ReadLoopAsync(ClientWebSocket socket, CancellationToken token)
    {
        var buffer = new byte[16 * 1024];
        using var frame = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, token);
                if (result.MessageType == WebSocketMessageType.Close) break;

                // Fragments are appended until EndOfMessage, so a message longer than the 16 KB
                // buffer is decoded only once it is complete. SetLength(0) then empties the stream
                // for the next message.
                frame.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;

                var text = Encoding.UTF8.GetString(frame.GetBuffer(), 0, (int)frame.Length);
                frame.SetLength(0);
                await HandleFrameAsync(socket, text, token);
            }
        }
        catch (OperationCanceledException)
        {
            // DisconnectAsync ile kapatıldı
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Error("Sohbet bağlantısı koptu.", ex);
        }

        // Runs on every exit from the loop, including DisconnectAsync and a reconnect that
        // replaces this socket, so listeners see false in those cases too.
        ConnectionStateChanged?.Invoke(this, false);
    }

    private async Task HandleFrameAsync(ClientWebSocket socket, string text, CancellationToken token)
    {
        string? eventName;
        string? data;
        try
        {
            using var doc = JsonDocument.Parse(text);
            eventName = doc.RootElement.TryGetProperty("event", out var ev) ? ev.GetString() : null;
            // Pusher nests the event payload as a JSON string, so only a string value is kept. Any
            // other shape leaves data null, and the chat case is skipped.
            data = doc.RootElement.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;
        }
        catch (JsonException ex)
        {
            LoggingService.Instance.Error("Sohbet çerçevesi okunamadı: " + text, ex);
            return;
        }

        switch (eventName)
        {
            case "pusher_internal:subscription_succeeded":
                ConnectionStateChanged?.Invoke(this, true);
                break;
            case "pusher:ping":
                // Answering pusher:ping with pusher:pong keeps Pusher from dropping the connection
                // as idle.
                await SendAsync(socket, new { @event = "pusher:pong", data = new { } }, token);
                break;
            case @"App\Events\ChatMessageEvent" when data != null:
                RaiseChatMessage(data);
                break;
        }
    }

    private void RaiseChatMessage(string data)
    {
        try
        {
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            var content = root.GetProperty("content").GetString() ?? string.Empty;
            var sender = root.GetProperty("sender");
            // The color comes from sender.identity.color when present. A missing or blank value
            // falls back to the same default as ChatMessageEventArgs.
            var color = sender.TryGetProperty("identity", out var identity) &&
                        identity.TryGetProperty("color", out var c) ? c.GetString() : null;

            MessageReceived?.Invoke(this, new ChatMessageEventArgs
            {
                Username = sender.GetProperty("username").GetString() ?? string.Empty,
                Message = EmoteRegex.Replace(content, "$1"),
                RawMessage = content,
                ColorHex = string.IsNullOrWhiteSpace(color) ? "#53FC18" : color
            });
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // GetProperty throws KeyNotFoundException for a missing field, and GetString throws
            // InvalidOperationException for a non-string value. Either way the message is logged
            // and dropped.
            LoggingService.Instance.Error("Sohbet mesajı okunamadı: " + data, ex);
        }
    }

    private static Task SendAsync(ClientWebSocket socket, object frame, CancellationToken token) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame), WebSocketMessageType.Text, true, token);

    public async ValueTask DisposeAsync() => await DisconnectAsync();
}
