/*
 * Plays the custom file through SoundPlayer when the path is set and the file exists. Otherwise it
 * plays the Exclamation system sound for high priority and Asterisk for everything else. Errors
 * are logged and never thrown.
 */
using System.IO;
using System.Media;

namespace KickStreamHub.Services;

/// <summary>Bildirim seslerini çalar; hiçbir zaman hata fırlatmaz.</summary>
public static class SoundService
{
    public static void PlayNotification(string? customPath, bool highPriority = false)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(customPath) && File.Exists(customPath))
            {
                using var player = new SoundPlayer(customPath);
                player.Play();
                return;
            }

            (highPriority ? SystemSounds.Exclamation : SystemSounds.Asterisk).Play();
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Error("Bildirim sesi çalınamadı.", ex);
        }
    }
}
