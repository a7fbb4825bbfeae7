/*
 * Checks the Kick status of every followed channel, up to four requests at a time, either on a
 * timer or on demand. Each round builds a case-insensitive map from channel name to status. It
 * raises ResultsReady with that map and then a summary StatusMessage. A semaphore runs rounds one
 * after another, so a timer tick and a manual refresh never overlap.
 */
using System.Collections.Concurrent;
using KickStreamHub.Models;

namespace KickStreamHub.Services;

/// <summary>Takip edilen kanalların canlı durumunu belirli aralıklarla sorgular.</summary>
public class LiveStatusPollingService
{
    private const int MaxParallelRequests = 4;

    private readonly KickApiService _api;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private List<string> _channels = new();
    private Timer? _timer;

    public event EventHandler<LiveStatusResultEventArgs>? ResultsReady;
    public event EventHandler<string>? StatusMessage;

    public LiveStatusPollingService(KickApiService api)
    {
        _api = api;
    }

    public void UpdateChannelList(List<string> channels)
    {
        // The list is stored by reference, not copied. A round reads it once at its start, so a
        // new list takes effect from the next round.
        _channels = channels;
    }

    public void Start(int intervalSeconds)
    {
        Stop();
        // Stop runs first so that a restart never leaves two timers running. TimeSpan.Zero fires
        // the first round at once. The tick discards the returned task, so errors surface only
        // through the logging inside RefreshNowAsync.
        _timer = new Timer(_ => _ = RefreshNowAsync(), null, TimeSpan.Zero, TimeSpan.FromSeconds(intervalSeconds));
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public async Task RefreshNowAsync()
    {
        // Aynı anda tek yenileme: süren bir yenileme varsa bitmesini bekle, sonra yeniden sorgula
        await _refreshLock.WaitAsync();
        try
        {
            var channels = _channels;
            var results = new ConcurrentDictionary<string, ChannelStatus>(StringComparer.OrdinalIgnoreCase);
            await Parallel.ForEachAsync(channels, new ParallelOptions { MaxDegreeOfParallelism = MaxParallelRequests },
                async (channel, _) => results[channel] = await _api.GetChannelStatusAsync(channel));

            // For a timer tick, both events are raised on a thread-pool thread, not on the UI
            // thread.
            ResultsReady?.Invoke(this, new LiveStatusResultEventArgs { Results = results });

            var live = results.Values.Count(s => s.IsLive);
            var failed = results.Values.Count(s => !s.FetchSucceeded);
            StatusMessage?.Invoke(this, $"✔ {results.Count} kanal kontrol edildi • {live} canlı • {failed} hata • {DateTime.Now:HH:mm:ss}");
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Error("Canlı durum yenilemesi başarısız.", ex);
        }
        finally
        {
            _refreshLock.Release();
        }
    }
}
