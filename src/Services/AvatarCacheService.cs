/*
 * Keeps channel profile pictures as files in one cache folder and treats a file as fresh for seven
 * days after its last write. Callers check TryGetFreshCachedPath first and call
 * DownloadAndCacheAsync on a miss. CleanupStale removes files for channels that are no longer
 * followed and files that have expired.
 */
using System.IO;

namespace KickStreamHub.Services;

/// <summary>Kanal profil resimlerini diskte önbelleğe alır.</summary>
public class AvatarCacheService
{
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    private readonly string _cacheDir;
    private readonly KickApiService _api;

    public AvatarCacheService(string cacheDir, KickApiService api)
    {
        _cacheDir = cacheDir;
        _api = api;
    }

    /// <summary>
    /// Lower-casing makes "Foo" and "foo" share one file, and the .img extension stays the same
    /// whatever the image format.
    /// </summary>
    private string GetPath(string channel) => Path.Combine(_cacheDir, channel.ToLowerInvariant() + ".img");

    private static bool IsFresh(string path) => DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < MaxAge;

    public bool TryGetFreshCachedPath(string channel, out string path)
    {
        path = GetPath(channel);
        return File.Exists(path) && IsFresh(path);
    }

    public async Task<string?> DownloadAndCacheAsync(string channel, string url)
    {
        var bytes = await _api.DownloadBytesAsync(url);
        // A failed or empty download caches nothing and returns null, and any older file stays in
        // place.
        if (bytes == null || bytes.Length == 0) return null;

        try
        {
            Directory.CreateDirectory(_cacheDir);
            var path = GetPath(channel);
            await File.WriteAllBytesAsync(path, bytes);
            return path;
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Error($"'{channel}' profil resmi kaydedilemedi.", ex);
            return null;
        }
    }

    public void CleanupStale(IEnumerable<string> favorites)
    {
        if (!Directory.Exists(_cacheDir)) return;
        var followed = new HashSet<string>(favorites, StringComparer.OrdinalIgnoreCase);

        foreach (var file in Directory.GetFiles(_cacheDir))
        {
            try
            {
                // File names are matched case-insensitively against the favorites, so a file
                // survives only while its channel is followed and it is under seven days old.
                if (!followed.Contains(Path.GetFileNameWithoutExtension(file)) || !IsFresh(file))
                    File.Delete(file);
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Error($"Eski profil resmi silinemedi: {file}", ex);
            }
        }
    }
}
