using KickStreamHub.Models;
using KickStreamHub.ViewModels;

namespace KickStreamHub.Tests;

public class ChannelCardViewModelTests
{
    [Fact]
    public void ApplyStatus_ShowsLiveAndOfflineTexts()
    {
        var card = new ChannelCardViewModel("xqc");

        card.ApplyStatus(new ChannelStatus { FetchSucceeded = true, IsLive = true, Category = "Just Chatting", Viewers = 1500 });
        Assert.Equal("● CANLI", card.StatusText);
        Assert.Contains("Just Chatting", card.SubText);
        // 1500 viewers is expected to appear shortened as "1.5B" in the sub text.
        Assert.Contains("1.5B", card.SubText);

        // A status with only FetchSucceeded set leaves IsLive false, so the same card must switch
        // to its offline texts.
        card.ApplyStatus(new ChannelStatus { FetchSucceeded = true });
        Assert.Equal("KAPALI", card.StatusText);
        Assert.Equal("Şu anda çevrimdışı", card.Title);
    }
}
