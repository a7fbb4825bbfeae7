/*
 * Reads and writes AppConfig as indented JSON in config.json inside one data folder, which by
 * default is under local application data. It also exposes the Avatars subfolder path for the
 * avatar cache. Load and Save log errors instead of throwing.
 */
using System.IO;
using System.Text.Json;
using KickStreamHub.Models;

namespace KickStreamHub.Services;

/// <summary>Ayarları config.json dosyasına kaydeder ve geri yükler.</summary>
public class ConfigService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _directory;
    private string ConfigPath => Path.Combine(_directory, "config.json");

    public string AvatarCacheDirectory => Path.Combine(_directory, "Avatars");

    public ConfigService(string? directory = null)
    {
        _directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalroNor");
    }

    public AppConfig Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                // A file containing the JSON literal null deserializes to null, so it falls back
                // to defaults just as a missing or unreadable file does.
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath)) ?? new AppConfig();
            }
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Error("Ayarlar okunamadı, varsayılanlar kullanılıyor.", ex);
        }
        return new AppConfig();
    }

    public void Save(AppConfig config)
    {
        try
        {
            // The folder is created first because WriteAllText fails when its directory does not
            // exist.
            Directory.CreateDirectory(_directory);
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config, JsonOptions));
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Error("Ayarlar kaydedilemedi.", ex);
        }
    }
}
