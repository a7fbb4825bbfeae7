using System.Collections.Concurrent;
using KickStreamHub.Services;

namespace KickStreamHub.Tests;

public class PusherChatServiceTests : IDisposable
{
    private readonly KickStub _stub = new();

    [Fact]
    public async Task Chat_ConnectsRelaysMessagesAndDisconnects()
    {
        // await using disposes the chat service even when an assertion fails.
        await using var chat = new PusherChatService(_stub.ChatUrl);
        var states = new ConcurrentQueue<bool>();
        var messages = new ConcurrentQueue<ChatMessageEventArgs>();
        chat.ConnectionStateChanged += (_, connected) => states.Enqueue(connected);
        chat.MessageReceived += (_, m) => messages.Enqueue(m);

        await chat.ConnectAsync(668);
        Assert.True(await TestHelpers.WaitUntilAsync(() => states.Contains(true)));

        // Room 999 is not the joined room 668, so this message must be dropped; only two of the
        // three posts may arrive.
        await _stub.PostChatMessageAsync(999, "other", "başka oda", "#000000");
        await _stub.PostChatMessageAsync(668, "kekw_fan", "selam [emote:37226:KEKW] millet", "#FF0000");
        await _stub.PostChatMessageAsync(668, "renksiz", "merhaba", null);
        Assert.True(await TestHelpers.WaitUntilAsync(() => messages.Count == 2));

        var first = messages.First();
        Assert.Equal("kekw_fan", first.Username);
        // Emote tokens are reduced to their name in Message, while RawMessage keeps the text as
        // sent.
        Assert.Equal("selam KEKW millet", first.Message);
        Assert.Equal("selam [emote:37226:KEKW] millet", first.RawMessage);
        Assert.Equal("#FF0000", first.ColorHex);
        // A message posted with a null color gets the fallback color #53FC18.
        Assert.Equal("#53FC18", messages.Last().ColorHex);

        await chat.DisconnectAsync();
        Assert.False(states.Last());
    }

    [Fact]
    public async Task FailedConnect_ReportsNotConnected()
    {
        var url = _stub.ChatUrl;
        // Disposing the stub makes the URL unreachable; ConnectAsync must return rather than throw
        // and report exactly one false.
        _stub.Dispose();
        await using var chat = new PusherChatService(url);
        var states = new ConcurrentQueue<bool>();
        chat.ConnectionStateChanged += (_, connected) => states.Enqueue(connected);

        await chat.ConnectAsync(668);

        Assert.Equal([false], states);
    }

    [Fact]
    public async Task OverlappingConnects_KeepOneSocket_AndDisconnectLeavesNone()
    {
        await using var chat = new PusherChatService(_stub.ChatUrl);
        var states = new ConcurrentQueue<bool>();
        var messages = new ConcurrentQueue<ChatMessageEventArgs>();
        chat.ConnectionStateChanged += (_, connected) => states.Enqueue(connected);
        chat.MessageReceived += (_, m) => messages.Enqueue(m);

        // Two concurrent connects to the same room must end with one subscription, or each message
        // would arrive twice.
        await Task.WhenAll(chat.ConnectAsync(9001), chat.ConnectAsync(9001));
        Assert.True(await TestHelpers.WaitUntilAsync(() => states.LastOrDefault()));
        // The pauses give a duplicate socket time to deliver extra copies before Single checks the
        // count.
        await Task.Delay(300);

        await _stub.PostChatMessageAsync(9001, "talro", "tek", null);
        Assert.True(await TestHelpers.WaitUntilAsync(() => !messages.IsEmpty));
        await Task.Delay(300);
        Assert.Single(messages);

        await chat.DisconnectAsync();
        await Task.Delay(300);
        // After disconnecting, a message posted to the room must not be relayed.
        await _stub.PostChatMessageAsync(9001, "talro", "kapalı", null);
        await Task.Delay(300);
        Assert.Single(messages);
    }

    public void Dispose() => _stub.Dispose();
}
