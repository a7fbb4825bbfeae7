using KickStreamHub.Services;

namespace KickStreamHub.Tests;

/// <summary>
/// Every call goes to the local stub through the base URL, not to the real site.
/// </summary>
public class KickApiServiceTests : IDisposable
{
    private readonly KickStub _stub = new();
    private readonly KickApiService _api;

    public KickApiServiceTests() => _api = new KickApiService(_stub.BaseUrl);

    [Fact]
    public async Task LiveChannel_MapsEveryField()
    {
        _stub.AddChannel(new StubChannel("xqc", 668, IsLive: true, Title: "JUST CHATTING", Viewers: 1500,
            Category: "Just Chatting", Verified: true, ProfilePic: "https://files.kick.com/xqc.png",
            PlaybackUrl: "https://stream.kick.com/xqc.m3u8"));

        var st = await _api.GetChannelStatusAsync("xqc");

        Assert.True(st.FetchSucceeded);
        Assert.True(st.IsLive);
        Assert.Equal("JUST CHATTING", st.Title);
        Assert.Equal("Just Chatting", st.Category);
        Assert.Equal(1500, st.Viewers);
        Assert.True(st.Verified);
        Assert.Equal("https://files.kick.com/xqc.png", st.ProfilePicUrl);
        Assert.Equal(668, st.ChatroomId);
        Assert.Equal("https://stream.kick.com/xqc.m3u8", st.PlaybackUrl);
    }

    [Fact]
    public async Task OfflineChannel_IsFetchedButNotLive()
    {
        // Only the name and chatroom id are set, so every other field takes its default and the
        // channel is offline.
        _stub.AddChannel(new StubChannel("sleepy", 42));

        var st = await _api.GetChannelStatusAsync("sleepy");

        Assert.True(st.FetchSucceeded);
        Assert.False(st.IsLive);
        Assert.False(st.Verified);
        // The chatroom id is still mapped when the channel is offline.
        Assert.Equal(42, st.ChatroomId);
    }

    [Fact]
    public async Task UnknownChannel_IsNotFetchSucceeded()
    {
        // The stub has no such channel; the result is a status with FetchSucceeded false, not an
        // exception.
        var st = await _api.GetChannelStatusAsync("nobody");

        Assert.False(st.FetchSucceeded);
        Assert.False(st.IsLive);
    }

    public void Dispose() => _stub.Dispose();
}
