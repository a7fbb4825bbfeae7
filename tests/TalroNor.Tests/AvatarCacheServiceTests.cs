using KickStreamHub.Services;

namespace KickStreamHub.Tests;

/// <summary>
/// Each test gets its own temp cache directory and stub server, and Dispose removes both.
/// </summary>
public class AvatarCacheServiceTests : IDisposable
{
    private readonly KickStub _stub = new();
    private readonly string _dir = TestHelpers.NewTempDir();
    private readonly AvatarCacheService _cache;

    public AvatarCacheServiceTests() => _cache = new AvatarCacheService(_dir, new KickApiService(_stub.BaseUrl));

    [Fact]
    public async Task Download_IsStoredAndThenFoundFresh()
    {
        byte[] picture = [1, 2, 3, 4];
        _stub.AddFile("/images/xqc.png", picture);

        var path = await _cache.DownloadAndCacheAsync("xqc", _stub.BaseUrl + "/images/xqc.png");

        Assert.NotNull(path);
        Assert.Equal(picture, File.ReadAllBytes(path));
        Assert.True(_cache.TryGetFreshCachedPath("xqc", out var cached));
        Assert.Equal(path, cached);
    }

    [Fact]
    public async Task FailedDownload_GivesNull()
    {
        // The stub serves no file at this path, so the download fails, returns null and must leave
        // no cached entry behind.
        Assert.Null(await _cache.DownloadAndCacheAsync("xqc", _stub.BaseUrl + "/images/none.png"));
        Assert.False(_cache.TryGetFreshCachedPath("xqc", out _));
    }

    [Fact]
    public async Task CleanupStale_DeletesUnfollowedAndOldPictures()
    {
        _stub.AddFile("/p.png", [9]);
        var kept = await _cache.DownloadAndCacheAsync("kept", _stub.BaseUrl + "/p.png");
        var old = await _cache.DownloadAndCacheAsync("old", _stub.BaseUrl + "/p.png");
        var unfollowed = await _cache.DownloadAndCacheAsync("gone", _stub.BaseUrl + "/p.png");
        // Backdating the file by eight days makes "old" stale, so the freshness window must be
        // shorter than eight days.
        File.SetLastWriteTimeUtc(old!, DateTime.UtcNow.AddDays(-8));

        Assert.False(_cache.TryGetFreshCachedPath("old", out _));
        // "gone" is left out of the followed list and must go as unfollowed, while "old" is
        // followed but still deleted for age.
        _cache.CleanupStale(["kept", "old"]);

        Assert.True(File.Exists(kept));
        Assert.False(File.Exists(old));
        Assert.False(File.Exists(unfollowed));
    }

    public void Dispose()
    {
        _stub.Dispose();
        Directory.Delete(_dir, true);
    }
}
