/*
 * Holds one channel's display state for a UI card. The toolkit's source generator turns each
 * annotated field into a property that raises change notifications. ApplyStatus copies a
 * ChannelStatus into those properties. It then raises notifications itself for the computed text
 * properties, which have no setters.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using KickStreamHub.Models;

namespace KickStreamHub.ViewModels;

public partial class ChannelCardViewModel : ObservableObject
{
    [ObservableProperty] private string _channelName;
    [ObservableProperty] private string _groupName = string.Empty;
    [ObservableProperty] private bool _isLive;
    [ObservableProperty] private string _title = "Durum kontrol ediliyor...";
    [ObservableProperty] private string _category = string.Empty;
    [ObservableProperty] private long _viewers;
    [ObservableProperty] private bool _verified;
    [ObservableProperty] private string? _avatarPath;

    /// <summary>Kartın listede görünüp görünmediği.</summary>
    [ObservableProperty] private bool _isVisible = true;

    /// <summary>Bu kartın şu an oynatılıp oynatılmadığı.</summary>
    [ObservableProperty] private bool _isPlaying;

    /// <summary>
    /// Assigns the backing fields directly, so no change notifications fire while the card is being
    /// constructed.
    /// </summary>
    public ChannelCardViewModel(string channelName, string groupName = "")
    {
        _channelName = channelName;
        _groupName = groupName;
    }

    public void ApplyStatus(ChannelStatus status)
    {
        IsLive = status.IsLive;
        // A live channel with a blank title still shows a fallback live caption, and an offline
        // channel always shows the offline caption whatever its title is.
        Title = status.IsLive ? (string.IsNullOrWhiteSpace(status.Title) ? "Canlı Yayında" : status.Title) : "Şu anda çevrimdışı";
        Category = status.Category;
        Viewers = status.Viewers;
        Verified = status.Verified;
        // ViewersDisplay, StatusText and SubText are computed from the properties above, so they
        // must be notified here, after those values are set.
        OnPropertyChanged(nameof(ViewersDisplay));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(SubText));
    }

    /// <summary>
    /// Counts under 1000 show as-is; larger ones are divided by 1000 to one decimal, e.g. 1500
    /// gives 1.5B, using the current culture's decimal separator.
    /// </summary>
    public string ViewersDisplay => Viewers < 1000 ? Viewers.ToString() : $"{Viewers / 1000.0:0.0}B";

    public string StatusText => IsLive ? "● CANLI" : "KAPALI";

    public string SubText => IsLive
        ? (string.IsNullOrEmpty(Category) ? "Canlı Yayın" : $"🎮 {Category}") + "  •  👥 " + ViewersDisplay + " izleyici"
        : "Yayında değil";
}
