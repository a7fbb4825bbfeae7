// Stand-in for kick.com in the tests (not part of the program): a loopback HttpListener that serves
// the channel API (/api/v2/channels/{slug}) in Kick's JSON shape, picture bytes at their path, and
// Pusher's chat socket (/app/{key}) relaying posted chat messages to the sockets subscribed to a chatroom.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace KickStreamHub.Tests;

public record StubChannel(string Slug, long ChatroomId, bool IsLive = false, string Title = "", long Viewers = 0,
    string Category = "", bool Verified = false, string? ProfilePic = null, string? PlaybackUrl = null);

public sealed class KickStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, StubChannel> _channels = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte[]> _files = new();
    private readonly ConcurrentDictionary<WebSocket, string> _subscriptions = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public string BaseUrl { get; }
    public string ChatUrl => "ws" + BaseUrl[4..] + "/app/stubkey?protocol=7&client=js&version=8.4.0&flash=false";

    public KickStub()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public void AddChannel(StubChannel channel) => _channels[channel.Slug] = channel;

    public void AddFile(string path, byte[] bytes) => _files[path] = bytes;

    public async Task PostChatMessageAsync(long chatroomId, string username, string content, string? color)
    {
        var channel = $"chatrooms.{chatroomId}.v2";
        var data = JsonSerializer.Serialize(new
        {
            id = Guid.NewGuid().ToString(),
            chatroom_id = chatroomId,
            content,
            type = "message",
            created_at = DateTime.UtcNow,
            sender = new { id = 1, username, slug = username.ToLowerInvariant(), identity = new { color, badges = Array.Empty<object>() } }
        });
        foreach (var (socket, subscribed) in _subscriptions)
        {
            if (subscribed == channel) await SendAsync(socket, @"App\Events\ChatMessageEvent", data, channel);
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        var response = context.Response;

        if (path.StartsWith("/app/") && context.Request.IsWebSocketRequest)
        {
            await ServePusherAsync(context);
            return;
        }

        // Kick refuses clients that do not look like a browser
        if (context.Request.UserAgent?.Contains("Mozilla") != true)
            response.StatusCode = 403;
        else if (path.StartsWith("/api/v2/channels/") && _channels.TryGetValue(path["/api/v2/channels/".Length..], out var channel))
            await WriteAsync(response, "application/json", JsonSerializer.SerializeToUtf8Bytes(ToKickJson(channel)));
        else if (_files.TryGetValue(path, out var bytes))
            await WriteAsync(response, "image/png", bytes);
        else
            response.StatusCode = 404;
        response.Close();
    }

    private static object ToKickJson(StubChannel c) => new
    {
        id = c.ChatroomId,
        slug = c.Slug,
        playback_url = c.PlaybackUrl,
        verified = c.Verified ? new { id = 1, channel_id = c.ChatroomId } : null,
        user = new { username = c.Slug, profile_pic = c.ProfilePic },
        chatroom = new { id = c.ChatroomId, channel_id = c.ChatroomId },
        livestream = c.IsLive
            ? new { is_live = true, session_title = c.Title, viewer_count = c.Viewers, categories = new[] { new { name = c.Category } } }
            : null
    };

    private static async Task WriteAsync(HttpListenerResponse response, string contentType, byte[] body)
    {
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
    }

    /// <summary>
    /// Any app key in the path is accepted, whereas Pusher answers an unknown key with an error.
    /// </summary>
    private async Task ServePusherAsync(HttpListenerContext context)
    {
        var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        await SendAsync(socket, "pusher:connection_established",
            JsonSerializer.Serialize(new { socket_id = "1.1", activity_timeout = 120 }), null);

        var buffer = new byte[8192];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    break;
                }

                using var frame = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
                // Only pusher:subscribe is acted on, and pusher:pong, pusher:unsubscribe and other
                // events are ignored. Unlike Pusher, the stub never sends pusher:ping itself.
                if (frame.RootElement.GetProperty("event").GetString() != "pusher:subscribe") continue;

                var channel = frame.RootElement.GetProperty("data").GetProperty("channel").GetString()!;
                // A socket maps to a single channel here, so a second subscribe replaces the
                // first, whereas Pusher keeps several subscriptions on one connection.
                _subscriptions[socket] = channel;
                await SendAsync(socket, "pusher_internal:subscription_succeeded", "{}", channel);
            }
        }
        catch (WebSocketException)
        {
            // the client dropped the connection
        }
        finally
        {
            _subscriptions.TryRemove(socket, out _);
            socket.Dispose();
        }
    }

    private async Task SendAsync(WebSocket socket, string eventName, string data, string? channel)
    {
        var frame = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string?>
        {
            ["event"] = eventName, ["data"] = data, ["channel"] = channel
        });
        await _sendLock.WaitAsync();
        try { await socket.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { _sendLock.Release(); }
    }

    public void Dispose() => _listener.Close();
}
