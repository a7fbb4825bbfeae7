/*
 * Holds every user setting as a plain property with a default value, so a missing field or a
 * partial JSON file still gives usable settings. ConfigService saves and loads this object as a
 * whole.
 */
namespace KickStreamHub.Models;

/// <summary>config.json içinde saklanan uygulama ayarları.</summary>
public class AppConfig
{
    public List<string> Favorites { get; set; } = new();
    public Dictionary<string, string> ChannelGroups { get; set; } = new();

    public bool RunOnStartup { get; set; }
    public bool ShowEmbeddedChat { get; set; } = true;
    public int RefreshIntervalSeconds { get; set; } = 60;

    /// <summary>"embedded", "embedded_vlc", "vlc" veya "mpv".</summary>
    public string PlayerChoice { get; set; } = "embedded";
    public string? StreamlinkPath { get; set; }
    public string? PlayerPath { get; set; }
    public string StreamQuality { get; set; } = "best";
    public string ExtraStreamlinkArgs { get; set; } = string.Empty;

    public bool AutoOpenChat { get; set; }
    public int ChatMaxMessages { get; set; } = 500;

    public string? AlertKeywords { get; set; }
    public bool NotificationsEnabled { get; set; } = true;
    public bool SoundNotificationsEnabled { get; set; } = true;
    public string? CustomSoundPath { get; set; }
    public bool NotifyOnCategoryChange { get; set; } = true;

    /// <summary>
    /// Left and top default to -1 rather than to a screen coordinate, while the window size
    /// defaults to 1400 by 850.
    /// </summary>
    public double WindowLeft { get; set; } = -1;
    public double WindowTop { get; set; } = -1;
    public double WindowWidth { get; set; } = 1400;
    public double WindowHeight { get; set; } = 850;
    public bool StartMinimized { get; set; }
    public bool MinimizeToTray { get; set; } = true;
}
