using KickStreamHub.Services;

namespace KickStreamHub.Tests;

public class LiveStatusPollingServiceTests : IDisposable
{
    private readonly KickStub _stub = new();
    private readonly LiveStatusPollingService _poller;

    public LiveStatusPollingServiceTests()
    {
        _stub.AddChannel(new StubChannel("live1", 1, IsLive: true, Viewers: 10));
        _stub.AddChannel(new StubChannel("off1", 2));
        _poller = new LiveStatusPollingService(new KickApiService(_stub.BaseUrl));
        // "missing" is not in the stub, so one of the three channels always fails to fetch.
        _poller.UpdateChannelList(["live1", "off1", "missing"]);
    }

    [Fact]
    public async Task RefreshNow_ReportsEveryChannelAndAStatusMessage()
    {
        LiveStatusResultEventArgs? results = null;
        string? message = null;
        _poller.ResultsReady += (_, e) => results = e;
        _poller.StatusMessage += (_, m) => message = m;

        await _poller.RefreshNowAsync();

        Assert.NotNull(results);
        Assert.Equal(3, results.Results.Count);
        // The lookup by "LIVE1" shows the results dictionary ignores case.
        Assert.True(results.Results["LIVE1"].IsLive);
        Assert.False(results.Results["off1"].IsLive);
        Assert.False(results.Results["missing"].FetchSucceeded);
        // The message counts all three channels, the one live channel and the one failed fetch;
        // "off1" counts as neither live nor an error.
        Assert.Contains("3 kanal", message);
        Assert.Contains("1 canlı", message);
        Assert.Contains("1 hata", message);
    }

    [Fact]
    public async Task Start_RefreshesWithoutACall()
    {
        var refreshed = 0;
        _poller.ResultsReady += (_, _) => Interlocked.Increment(ref refreshed);

        // The interval is far longer than the wait, so a result can only come from a refresh that
        // Start makes at once.
        _poller.Start(3600);

        Assert.True(await TestHelpers.WaitUntilAsync(() => refreshed > 0));
    }

    public void Dispose()
    {
        // The poller stops before the stub server it polls goes away.
        _poller.Stop();
        _stub.Dispose();
    }
}
