/*
 * Drives the main window. It loads the saved configuration and builds one card view model per
 * favorite channel. It hands the channel list to a status poller, and the poller's results come
 * back through OnResultsReady and are applied on the dispatcher thread. Commands add, remove,
 * group, import and export channels, and each such change re-syncs the card collection,
 * Config.Favorites, the group filter options, card visibility, the totals, the poller's list and
 * the saved config. Config.PlayerChoice routes playback to an embedded web player, an embedded VLC
 * player or external Streamlink processes, and pop-out and chat windows are also managed here. A
 * cache of the last good status per channel backs the detail panel, the chat room lookup and the
 * live, category and keyword notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using KickStreamHub.Models;
using KickStreamHub.Services;
using KickStreamHub.Views;

namespace KickStreamHub.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Sentinel entry that always sits first in GroupFilterOptions. ApplyFilter treats it as "no
    /// group filter", and RebuildGroupFilterOptions falls back to it when the selected group
    /// disappears.
    /// </summary>
    private const string AllGroupsLabel = "Tüm Gruplar";

    /// <summary>
    /// Loads and saves the AppConfig instance and supplies the avatar cache directory. Every list
    /// or group change below ends with a Save call on it.
    /// </summary>
    private readonly ConfigService _configService;
    private readonly KickApiService _api;
    private readonly AvatarCacheService _avatarCache;
    /// <summary>
    /// Its ResultsReady and StatusMessage events are marshalled onto _dispatcher by the handlers in
    /// this class before any bound property is touched.
    /// </summary>
    private readonly LiveStatusPollingService _poller;
    /// <summary>
    /// Exposed publicly. Besides external player processes it also ends embedded VLC playback
    /// through StopEmbeddedVlc, and its IsPlaying answers decide the external-mode play indicators.
    /// </summary>
    public readonly StreamlinkService Streamlink;
    /// <summary>
    /// Captured in the constructor, so the BeginInvoke and Invoke calls below target the thread
    /// that created this view model.
    /// </summary>
    private readonly Dispatcher _dispatcher;

    /// <summary>
    /// Assigned after construction. Every balloon call goes through ?., so notifications are
    /// skipped while it is null.
    /// </summary>
    public NotificationService? Notifications { get; set; }

    // Version & Logs info
    public string AppVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
    public string LogDirectoryPath => LoggingService.Instance.LogDirectory;

    // Configuration Objects
    public AppConfig Config { get; }

    // Events for Views to act upon
    public event EventHandler<string>? EmbeddedPlayRequested;
    /// <summary>
    /// Raised by PlayEmbeddedVlcPlayer after the VLC state flags and ActivePlayerChannel have been
    /// set.
    /// </summary>
    public event EventHandler<string>? EmbeddedVlcPlayRequested;
    /// <summary>
    /// Raised by StopEmbeddedPlayer, and also by PlayEmbeddedVlcPlayer before it takes over, so the
    /// view drops the previous embedded player first.
    /// </summary>
    public event EventHandler? EmbeddedStopRequested;
    public event EventHandler<bool>? EmbeddedMuteRequested;
    public event EventHandler? EmbeddedReloadRequested;
    /// <summary>
    /// Carries the new full-screen flag. It is raised only from SetFullScreenState, and only when
    /// the flag actually changes.
    /// </summary>
    public event EventHandler<bool>? FullScreenChanged;
    public event EventHandler<MultiSlotPlayEventArgs>? MultiSlotPlayRequested;
    public event EventHandler<int>? MultiSlotStopRequested;
    public event EventHandler<MultiSlotPlayEventArgs>? MultiSlotMuteRequested;

    // Observable Properties
    [ObservableProperty] private bool _onlyLiveFilter = false;
    [ObservableProperty] private int _visibleChannelCount = 0;
    /// <summary>
    /// Each change runs OnSelectedChannelChanged, which redraws the detail panel and can re-point
    /// the embedded chat.
    /// </summary>
    [ObservableProperty] private ChannelCardViewModel? _selectedChannel;
    [ObservableProperty] private int _totalChannels = 0;
    [ObservableProperty] private int _liveCount = 0;
    [ObservableProperty] private long _totalViewers = 0;
    /// <summary>
    /// Guards RefreshAsync against overlapping manual refreshes.
    /// </summary>
    [ObservableProperty] private bool _isRefreshing = false;

    // Detail Panel Observable Properties
    [ObservableProperty] private bool _hasSelectedChannel = false;
    [ObservableProperty] private bool _detailIsLive = false;
    [ObservableProperty] private bool _detailVerified = false;
    [ObservableProperty] private string? _detailAvatarPath;
    /// <summary>
    /// True when the selected channel is the one currently playing. UpdateDetailPlayState computes
    /// it.
    /// </summary>
    [ObservableProperty] private bool _detailIsPlaying = false;

    // Embedded Stream State
    [ObservableProperty] private bool _isEmbeddedPlaying = false;
    /// <summary>
    /// Embedded playback is set with IsEmbeddedPlaying true and exactly one of the VLC and web
    /// flags true. StopEmbeddedPlayer and the process-exit handler clear all three together.
    /// </summary>
    [ObservableProperty] private bool _isEmbeddedVlcActive = false;
    [ObservableProperty] private bool _isEmbeddedWebActive = false;
    [ObservableProperty] private bool _isEmbeddedMuted = false;
    /// <summary>
    /// Full screen forces theater mode on, and leaving theater mode also leaves full screen.
    /// SetFullScreenState and ToggleTheaterMode keep this rule.
    /// </summary>
    [ObservableProperty] private bool _isTheaterMode = false;
    [ObservableProperty] private bool _isFullScreen = false;
    /// <summary>
    /// The constructor seeds it by writing the backing field directly, which raises no change
    /// notification. It is copied back into Config on toggle, on SaveConfig and on Stop.
    /// </summary>
    [ObservableProperty] private bool _isEmbeddedChatOpen = false;

    // Track states and cache
    private readonly Dictionary<string, ChannelStatus> _statusCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Channels already announced as live in their current live session. An entry is dropped when
    /// the channel is seen offline or removed, so its next go-live notifies again.
    /// </summary>
    private readonly HashSet<string> _notifiedLive = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds channel:keyword:title keys that have already been announced. This class only ever adds
    /// to it, so a given title triggers a keyword alert at most once while the app runs.
    /// </summary>
    private readonly HashSet<string> _notifiedKeywords = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps one window per channel name, matched case-insensitively. Each entry removes itself on
    /// Closed, so reopening after a close creates a fresh window.
    /// </summary>
    private readonly Dictionary<string, ChatWindow> _openChatWindows = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, PlayerWindow> _openPlayerWindows = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// SortChannels reorders it in place with Move. Filtering only flips each card's IsVisible and
    /// never removes items.
    /// </summary>
    public ObservableCollection<ChannelCardViewModel> Channels { get; } = new();
    public ObservableCollection<string> GroupFilterOptions { get; } = new() { AllGroupsLabel };

    // Multi-Stream Slots
    public ObservableCollection<MultiStreamSlotViewModel> MultiSlots { get; } = new();

    // Dahili Yayın Sohbet ViewModel
    public ChatViewModel EmbeddedChat { get; } = new();

    // Observable Properties for Modern UI Interactions
    [ObservableProperty] private string _statusMessage = "Hazır.";
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// Each change re-runs ApplyFilter through OnSelectedGroupFilterChanged.
    /// </summary>
    [ObservableProperty] private string _selectedGroupFilter = AllGroupsLabel;
    [ObservableProperty] private string _addChannelText = string.Empty;
    [ObservableProperty] private string _addChannelGroupText = string.Empty;
    [ObservableProperty] private string _bulkImportText = string.Empty;
    /// <summary>
    /// Page key for the view. NavigateTo sets it, and SendToMultiStream switches it to the
    /// multistream page.
    /// </summary>
    [ObservableProperty] private string _activePage = "home";

    // Detail Panel Properties
    [ObservableProperty] private string _detailName = "KANAL SEÇİN";
    [ObservableProperty] private string _detailTitle = "Listeden bir yayıncı seçin.";
    [ObservableProperty] private string _detailCategory = string.Empty;
    [ObservableProperty] private string _detailViewers = string.Empty;
    [ObservableProperty] private string _detailGroupInput = string.Empty;
    [ObservableProperty] private string _activePlayerChannel = string.Empty;
    /// <summary>
    /// ToggleMultiLayout flips it, and it starts in the quad arrangement.
    /// </summary>
    [ObservableProperty] private bool _isQuadLayout = true;

    public MainViewModel()
    {
        _dispatcher = Dispatcher.CurrentDispatcher;
        _configService = new ConfigService();
        // Load returns the config object that the rest of the class mutates directly, and every
        // Save persists that same instance.
        Config = _configService.Load();
        // The run-on-startup flag is taken from the system's current state, replacing whatever
        // value the loaded file held.
        Config.RunOnStartup = StartupService.IsRunOnStartup();
        _isEmbeddedChatOpen = Config.ShowEmbeddedChat;

        _api = new KickApiService();
        _avatarCache = new AvatarCacheService(_configService.AvatarCacheDirectory, _api);
        Streamlink = new StreamlinkService();

        // The exit callback is marshalled to the UI thread. It clears embedded state only when VLC
        // mode is active and the active channel no longer reports as playing, then refreshes the
        // play indicators of every card.
        Streamlink.ProcessExited += (_, __) => _dispatcher.BeginInvoke(() =>
        {
            if (IsEmbeddedVlcActive && !Streamlink.IsPlaying(ActivePlayerChannel))
            {
                IsEmbeddedPlaying = false;
                IsEmbeddedVlcActive = false;
                IsEmbeddedWebActive = false;
                ActivePlayerChannel = string.Empty;
            }

            UpdateDetailPlayState();
        });

        _poller = new LiveStatusPollingService(_api);
        _poller.ResultsReady += OnResultsReady;
        _poller.StatusMessage += (_, msg) => _dispatcher.BeginInvoke(() => StatusMessage = msg);

        // Multi-Stream Slotlarını Oluştur
        for (int i = 0; i < 4; i++)
        {
            // Creates four fixed slots with indices 0–3, and only slot 0 starts with sound.
            MultiSlots.Add(new MultiStreamSlotViewModel
            {
                SlotIndex = i,
                IsMuted = i != 0 // Yalnızca 1. slot sesli başlar
            });
        }

        // Populate Channels
        foreach (var name in Config.Favorites)
        {
            // TryGetValue leaves group null for an ungrouped channel, which is why the
            // empty-string fallback is needed.
            Config.ChannelGroups.TryGetValue(name, out var group);
            var card = new ChannelCardViewModel(name, group ?? string.Empty);
            // Only a fresh cached avatar is used here. Missing or stale ones are loaded later by
            // LoadAvatarAsync, once a poll result supplies ProfilePicUrl.
            if (_avatarCache.TryGetFreshCachedPath(name, out var path))
            {
                card.AvatarPath = path;
            }
            Channels.Add(card);
        }

        RebuildGroupFilterOptions();
        // Both counts start equal because no filter has been applied yet.
        TotalChannels = Channels.Count;
        VisibleChannelCount = Channels.Count;

        // ToList hands the poller a copy of Favorites. Every later add, remove or import therefore
        // calls UpdateChannelList again.
        _poller.UpdateChannelList(Config.Favorites.ToList());
        
        // Auto-select first
        if (Channels.Count > 0)
        {
            // Setting the property runs OnSelectedChannelChanged. With no status cached yet, the
            // detail panel shows its loading text.
            SelectedChannel = Channels[0];
        }
    }

    public void Start()
    {
        // Clamps the interval to at least 20 seconds. For example, a configured 5 becomes 20 while
        // 45 stays 45.
        _poller.Start(Math.Max(20, Config.RefreshIntervalSeconds));
        _avatarCache.CleanupStale(Config.Favorites);
        LoggingService.Instance.Info("LD KickWatch başlatıldı.");
    }

    public void Stop()
    {
        // Polling stops first, so no further results are applied while players, chat and windows
        // are torn down.
        _poller.Stop();
        StopEmbeddedPlayer();
        Streamlink.StopAll();
        EmbeddedChat.DisposeAsync();

        // Iterates over a copy because each window's Closed handler removes its own entry from the
        // dictionary during Close.
        foreach (var chatWin in _openChatWindows.Values.ToList())
        {
            try { chatWin.Close(); } catch { }
        }
        foreach (var playerWin in _openPlayerWindows.Values.ToList())
        {
            try { playerWin.Close(); } catch { }
        }

        // Copies the embedded chat visibility into Config just before the final save.
        Config.ShowEmbeddedChat = IsEmbeddedChatOpen;
        _configService.Save(Config);
    }

    public void SaveConfig()
    {
        Config.ShowEmbeddedChat = IsEmbeddedChatOpen;
        _configService.Save(Config);
        StartupService.SetRunOnStartup(Config.RunOnStartup);
        // Starts the poller again so the possibly changed interval is passed on, with the same
        // 20-second floor as Start.
        _poller.Start(Math.Max(20, Config.RefreshIntervalSeconds));
        // The player choice may have changed, so play indicators are recomputed under the current
        // mode.
        UpdateDetailPlayState();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // The command is ignored while an earlier manual refresh is still awaited. The finally
        // block clears the flag even if the refresh throws.
        if (IsRefreshing) return;
        IsRefreshing = true;
        try
        {
            await _poller.RefreshNowAsync();
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    [RelayCommand]
    private void AddChannel()
    {
        var text = AddChannelText.Trim();
        if (string.IsNullOrWhiteSpace(text)) return;

        var match = Regex.Match(text, @"kick\.com/([a-zA-Z0-9_-]+)", RegexOptions.IgnoreCase);
        var name = (match.Success ? match.Groups[1].Value : text.TrimStart('@').Trim('/')).ToLowerInvariant();

        // Requires 2–30 characters of a–z, digits, "_" or "-" after lower-casing. Both "a" and
        // "my.name" are rejected.
        if (!Regex.IsMatch(name, @"^[a-z0-9_-]{2,30}$"))
        {
            StatusMessage = "⚠ Geçersiz kanal adı. Yalnızca harf, rakam, tire ve alt çizgi kullanılabilir.";
            return;
        }

        // Duplicates are checked case-insensitively. The existing entry is left alone and only a
        // message is shown.
        if (Config.Favorites.Any(f => f.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            StatusMessage = "ℹ '" + name + "' kanalı zaten takip listenizde.";
            return;
        }

        // The group comes from the shared group box. Unlike AddChannelText, it is not cleared
        // after adding, so consecutive adds share it.
        var group = AddChannelGroupText.Trim();
        // Favorites and the card collection are updated together so they stay in step.
        Config.Favorites.Add(name);
        if (!string.IsNullOrWhiteSpace(group))
        {
            Config.ChannelGroups[name] = group;
        }

        var card = new ChannelCardViewModel(name, group);
        if (_avatarCache.TryGetFreshCachedPath(name, out var cachedPath))
        {
            card.AvatarPath = cachedPath;
        }
        Channels.Add(card);

        // Selecting the new card shows it in the detail panel straight away.
        SelectedChannel = card;
        AddChannelText = string.Empty;
        // This re-sync sequence matches RemoveChannel and FinalizeImport: filter options,
        // visibility, totals, poller list, then save.
        RebuildGroupFilterOptions();
        ApplyFilter();
        UpdateStats();

        _poller.UpdateChannelList(Config.Favorites.ToList());
        _configService.Save(Config);

        StatusMessage = "✔ '" + name + "' kanalı eklendi, durum sorgulanıyor...";
        // An immediate refresh is requested without awaiting, so the new channel's status arrives
        // before the next scheduled poll.
        _ = _poller.RefreshNowAsync();
    }

    [RelayCommand]
    private void SaveChannelGroup()
    {
        if (SelectedChannel == null) return;
        // An empty or whitespace input removes the group mapping instead of storing an empty
        // group.
        var groupName = DetailGroupInput.Trim();

        SelectedChannel.GroupName = groupName;
        if (string.IsNullOrWhiteSpace(groupName))
        {
            Config.ChannelGroups.Remove(SelectedChannel.ChannelName);
        }
        else
        {
            Config.ChannelGroups[SelectedChannel.ChannelName] = groupName;
        }

        // Rebuilding can drop the selected group if no channel still carries it, which resets the
        // filter to all groups.
        RebuildGroupFilterOptions();
        ApplyFilter();
        _configService.Save(Config);
        StatusMessage = string.IsNullOrWhiteSpace(groupName) 
            ? "🏷 '" + SelectedChannel.ChannelName + "' grup etiketi kaldırıldı."
            : $"🏷 '{SelectedChannel.ChannelName}' kanalı '{groupName}' grubuna atandı.";
    }

    private void RebuildGroupFilterOptions()
    {
        // The current selection is captured before Clear so it can be restored if that group still
        // exists.
        var selected = SelectedGroupFilter;
        // Groups are made distinct case-insensitively and then sorted, with the first spelling
        // seen kept. For example, cards grouped "FPS", "fps" and "Chat" give options All, Chat,
        // FPS.
        var groups = Channels
            .Select(c => c.GroupName)
            .Where(g => !string.IsNullOrWhiteSpace(g))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g)
            .ToList();

        GroupFilterOptions.Clear();
        GroupFilterOptions.Add(AllGroupsLabel);
        foreach (var group in groups)
        {
            GroupFilterOptions.Add(group);
        }

        // Contains uses the collection's default case-sensitive equality. A selection that differs
        // only in case from the kept spelling therefore falls back to the all-groups label.
        SelectedGroupFilter = GroupFilterOptions.Contains(selected) ? selected : AllGroupsLabel;
    }

    [RelayCommand]
    private void RemoveChannel(string? channelName)
    {
        // A null argument means the currently selected channel. The other channel commands use the
        // same fallback.
        if (channelName == null) channelName = SelectedChannel?.ChannelName;
        if (string.IsNullOrEmpty(channelName)) return;

        // Embedded playback of this channel is stopped first, and Stop then ends any external
        // process for it.
        if (IsEmbeddedPlaying && string.Equals(ActivePlayerChannel, channelName, StringComparison.OrdinalIgnoreCase))
        {
            StopEmbeddedPlayer();
        }

        Streamlink.Stop(channelName);

        var card = Channels.FirstOrDefault(c => c.ChannelName.Equals(channelName, StringComparison.OrdinalIgnoreCase));
        if (card != null)
        {
            Channels.Remove(card);
        }

        var fav = Config.Favorites.FirstOrDefault(f => f.Equals(channelName, StringComparison.OrdinalIgnoreCase));
        if (fav != null)
        {
            Config.Favorites.Remove(fav);
        }

        Config.ChannelGroups.Remove(channelName);
        // Clearing the cached status and the live mark means that if the channel is re-added, its
        // next live poll notifies again.
        _statusCache.Remove(channelName);
        _notifiedLive.Remove(channelName);

        RebuildGroupFilterOptions();
        ApplyFilter();
        UpdateStats();
        _poller.UpdateChannelList(Config.Favorites.ToList());
        _configService.Save(Config);

        // The selection moves only when the removed card was selected or nothing was. It prefers
        // the first visible card, then any card, and resets the detail panel if the list is empty.
        if (SelectedChannel == null || SelectedChannel.ChannelName.Equals(channelName, StringComparison.OrdinalIgnoreCase))
        {
            SelectedChannel = Channels.FirstOrDefault(c => c.IsVisible) ?? Channels.FirstOrDefault();
            if (SelectedChannel == null) ResetDetailPanel();
        }

        StatusMessage = "🗑 '" + channelName + "' listeden kaldırıldı.";
    }

    [RelayCommand]
    private void PlayChannel(string? channelName)
    {
        if (channelName == null) channelName = SelectedChannel?.ChannelName;
        if (string.IsNullOrEmpty(channelName)) return;

        // Selecting the card first makes the detail panel follow the channel being played.
        var selected = Channels.FirstOrDefault(c => c.ChannelName.Equals(channelName, StringComparison.OrdinalIgnoreCase));
        if (selected != null)
        {
            SelectedChannel = selected;
        }

        // Dahili Web Oynatıcı Modeli
        if (string.Equals(Config.PlayerChoice, "embedded", StringComparison.OrdinalIgnoreCase))
        {
            // Playing the channel already shown in the web player works as a toggle and stops it.
            // Any other case starts the web player: nothing playing, VLC active, or a different
            // channel.
            if (IsEmbeddedPlaying && IsEmbeddedWebActive && string.Equals(ActivePlayerChannel, channelName, StringComparison.OrdinalIgnoreCase))
            {
                StopEmbeddedPlayer();
                StatusMessage = "⏹ Dahili yayın durduruldu.";
            }
            else
            {
                PlayEmbeddedWebPlayer(channelName);
                StatusMessage = "▶ " + channelName.ToUpperInvariant() + " yayını Web oynatıcıda açıldı.";
            }
            UpdateDetailPlayState();
            return;
        }

        // Pencere İçi VLC Modeli
        if (string.Equals(Config.PlayerChoice, "embedded_vlc", StringComparison.OrdinalIgnoreCase))
        {
            // The same toggle rule as above, applied to the VLC engine.
            if (IsEmbeddedPlaying && IsEmbeddedVlcActive && string.Equals(ActivePlayerChannel, channelName, StringComparison.OrdinalIgnoreCase))
            {
                StopEmbeddedPlayer();
                StatusMessage = "⏹ Pencere içi VLC yayını durduruldu.";
            }
            else
            {
                // No status message is set here because PlayEmbeddedVlcPlayer reports its own
                // lookup failure.
                PlayEmbeddedVlcPlayer(channelName);
            }
            UpdateDetailPlayState();
            return;
        }

        // Harici Pencere Modeli (Streamlink ile ayrı oynatıcı)
        var streamlinkPath = Streamlink.FindStreamlink(Config.StreamlinkPath);
        var playerPath = Streamlink.FindPlayer(Config.PlayerChoice, Config.PlayerPath);
        if (streamlinkPath == null)
        {
            StatusMessage = "⚠ Streamlink bulunamadı! Ayarlardan 'Dahili Web' veya 'Pencere İçi VLC' seçebilir ya da Streamlink kurabilirsiniz.";
            return;
        }

        if (playerPath == null)
        {
            StatusMessage = "⚠ " + Config.PlayerChoice.ToUpperInvariant() + " bulunamadı! Ayarlardan oynatıcı tercihini değiştirin veya yolu belirtin.";
            return;
        }

        // Play returns a success flag and a message, and the message is shown in either case.
        var (ok, msg) = Streamlink.Play(channelName, streamlinkPath, playerPath, Config.StreamQuality, Config.ExtraStreamlinkArgs);
        StatusMessage = msg;

        if (ok && Config.AutoOpenChat)
        {
            // Chat opens only if the process still reports as playing right after launch.
            if (Streamlink.IsPlaying(channelName))
            {
                OpenChat(channelName);
            }
        }

        UpdateDetailPlayState();
    }

    public void PlayEmbeddedWebPlayer(string channelName)
    {
        // Any embedded VLC playback is stopped before the web player starts.
        Streamlink.StopEmbeddedVlc();
        ActivePlayerChannel = channelName;
        IsEmbeddedVlcActive = false;
        IsEmbeddedWebActive = true;
        IsEmbeddedPlaying = true;
        // Web playback always starts unmuted, and ToggleEmbeddedMute works only in this mode.
        IsEmbeddedMuted = false;

        EmbeddedPlayRequested?.Invoke(this, channelName);

        // If the embedded chat panel is open it is retargeted. Otherwise, with AutoOpenChat on, a
        // separate chat window is opened.
        if (IsEmbeddedChatOpen)
        {
            SyncEmbeddedChat(channelName);
        }
        else if (Config.AutoOpenChat)
        {
            OpenChat(channelName);
        }
    }

    public void PlayEmbeddedVlcPlayer(string channelName)
    {
        // The VLC lookup runs before any state change, so a missing VLC leaves the current
        // playback as it was.
        var vlcPath = Streamlink.FindPlayer("vlc", Config.PlayerPath);
        if (vlcPath == null)
        {
            StatusMessage = "⚠ VLC Media Player bulunamadı! Pencere içi VLC için VLC kurun veya 'Web Oynatıcı' moduna geçin.";
            return;
        }

        // The stop event fires before the new flags are set, so the view tears down the previous
        // player first. IsEmbeddedMuted is not reset on this path.
        EmbeddedStopRequested?.Invoke(this, EventArgs.Empty);

        ActivePlayerChannel = channelName;
        IsEmbeddedWebActive = false;
        IsEmbeddedVlcActive = true;
        IsEmbeddedPlaying = true;

        EmbeddedVlcPlayRequested?.Invoke(this, channelName);

        if (IsEmbeddedChatOpen)
        {
            SyncEmbeddedChat(channelName);
        }
        else if (Config.AutoOpenChat)
        {
            OpenChat(channelName);
        }
    }

    [RelayCommand]
    private void SwitchEmbeddedEngine(string engine)
    {
        if (string.IsNullOrWhiteSpace(engine)) return;

        // The choice is saved immediately, even when nothing is playing.
        Config.PlayerChoice = engine;
        _configService.Save(Config);

        // Prefers the channel currently playing and falls back to the selection. Playback restarts
        // only if embedded playback is active, and any value other than embedded_vlc restarts in
        // the web player.
        var targetChannel = !string.IsNullOrEmpty(ActivePlayerChannel) ? ActivePlayerChannel : SelectedChannel?.ChannelName;
        if (!string.IsNullOrEmpty(targetChannel) && IsEmbeddedPlaying)
        {
            if (engine.Equals("embedded_vlc", StringComparison.OrdinalIgnoreCase))
            {
                PlayEmbeddedVlcPlayer(targetChannel);
            }
            else
            {
                PlayEmbeddedWebPlayer(targetChannel);
            }
            UpdateDetailPlayState();
        }
    }

    [RelayCommand]
    private void ReloadEmbeddedPlayer()
    {
        if (!IsEmbeddedPlaying || string.IsNullOrEmpty(ActivePlayerChannel)) return;

        // VLC is reloaded by starting it again for the same channel. The web player is asked to
        // reload through an event instead.
        if (IsEmbeddedVlcActive)
        {
            PlayEmbeddedVlcPlayer(ActivePlayerChannel);
        }
        else
        {
            EmbeddedReloadRequested?.Invoke(this, EventArgs.Empty);
            StatusMessage = "⟳ " + ActivePlayerChannel.ToUpperInvariant() + " oynatıcısı yenilendi.";
        }
    }

    [RelayCommand]
    private void ToggleEmbeddedMute()
    {
        // Muting applies only to the web player, so in VLC mode the command does nothing.
        if (!IsEmbeddedWebActive) return;
        IsEmbeddedMuted = !IsEmbeddedMuted;
        EmbeddedMuteRequested?.Invoke(this, IsEmbeddedMuted);
    }

    [RelayCommand]
    private void StopEmbedded()
    {
        StopEmbeddedPlayer();
        UpdateDetailPlayState();
        StatusMessage = "⏹ Yayın oynatıcı kapatıldı.";
    }

    [RelayCommand]
    private void ToggleTheaterMode()
    {
        IsTheaterMode = !IsTheaterMode;
        // Leaving theater mode while in full screen also exits full screen, which keeps the rule
        // that full screen implies theater mode.
        if (!IsTheaterMode && IsFullScreen)
        {
            SetFullScreenState(false);
        }
    }

    [RelayCommand]
    private void ToggleFullScreen()
    {
        SetFullScreenState(!IsFullScreen);
    }

    public void SetFullScreenState(bool enable)
    {
        // The early return stops FullScreenChanged from firing when nothing changes, for example
        // when false is requested while already windowed.
        if (IsFullScreen == enable) return;
        IsFullScreen = enable;
        if (enable)
        {
            IsTheaterMode = true;
        }
        FullScreenChanged?.Invoke(this, enable);
    }

    [RelayCommand]
    private void ToggleEmbeddedChat()
    {
        IsEmbeddedChatOpen = !IsEmbeddedChatOpen;
        // The flag is stored in Config at once but reaches disk only with the next Save of the
        // config.
        Config.ShowEmbeddedChat = IsEmbeddedChatOpen;

        if (IsEmbeddedChatOpen)
        {
            // The target is the channel playing in the embedded player, or the selection when
            // nothing plays there.
            var targetChannel = !string.IsNullOrEmpty(ActivePlayerChannel) ? ActivePlayerChannel : SelectedChannel?.ChannelName;
            if (!string.IsNullOrEmpty(targetChannel))
            {
                SyncEmbeddedChat(targetChannel);
            }
        }
        else
        {
            // Closing the panel disconnects the embedded chat without awaiting.
            EmbeddedChat.DisconnectAsync();
        }
    }

    private void SyncEmbeddedChat(string channelName)
    {
        if (!IsEmbeddedChatOpen || string.IsNullOrWhiteSpace(channelName)) return;

        // A connection needs a cached chat room id. Without one only the channel name is set, and
        // ApplyResults retries once a poll has delivered status.
        var st = GetStatus(channelName);
        if (st != null && st.ChatroomId > 0)
        {
            _ = EmbeddedChat.ConnectAsync(channelName, st.ChatroomId);
        }
        else
        {
            EmbeddedChat.ChannelName = channelName;
        }
    }

    [RelayCommand]
    private void SendToMultiStream(string? channelName)
    {
        if (channelName == null) channelName = SelectedChannel?.ChannelName;
        if (string.IsNullOrWhiteSpace(channelName)) return;

        // A channel already active in a slot is not added twice, but the page still switches.
        var alreadyExists = MultiSlots.FirstOrDefault(s => s.IsActive && s.ChannelName.Equals(channelName, StringComparison.OrdinalIgnoreCase));
        if (alreadyExists == null)
        {
            // Uses the first inactive slot. When all four are active, slot 0 is overwritten, so a
            // fifth channel replaces the stream in slot #1.
            var targetSlot = MultiSlots.FirstOrDefault(s => !s.IsActive) ?? MultiSlots[0];
            targetSlot.ChannelName = channelName;
            StartMultiSlot(targetSlot);
        }

        ActivePage = "multistream";
        StatusMessage = "⊞ '" + channelName + "' çoklu yayın ekranına eklendi.";
    }

    [RelayCommand]
    private void AutoFillLiveToMultiStream()
    {
        // Takes up to four live channels in the current list order. If none are live, the first
        // four cards are used instead.
        var liveChannels = Channels
            .Where(c => c.IsLive)
            .Select(c => c.ChannelName)
            .Take(4)
            .ToList();

        if (liveChannels.Count == 0)
        {
            liveChannels = Channels.Select(c => c.ChannelName).Take(4).ToList();
        }

        // Only slots that receive a channel are touched. With two live channels, slots 0 and 1
        // restart (slot 0 with sound) and slots 2–3 keep what they had.
        for (int i = 0; i < MultiSlots.Count; i++)
        {
            if (i < liveChannels.Count)
            {
                MultiSlots[i].ChannelName = liveChannels[i];
                MultiSlots[i].IsMuted = (i != 0);
                StartMultiSlot(MultiSlots[i]);
            }
        }

        StatusMessage = $"⊞ {liveChannels.Count} kanal çoklu yayın ızgarasına yerleştirildi.";
    }

    [RelayCommand]
    private void StartMultiSlot(MultiStreamSlotViewModel slot)
    {
        if (slot == null || string.IsNullOrWhiteSpace(slot.ChannelName)) return;
        // Normalises the name before raising the play event. For example, " @Streamer " becomes
        // "streamer", and it is written back to the slot.
        var ch = slot.ChannelName.Trim().TrimStart('@').ToLowerInvariant();
        slot.ChannelName = ch;
        slot.IsActive = true;

        MultiSlotPlayRequested?.Invoke(this, new MultiSlotPlayEventArgs
        {
            SlotIndex = slot.SlotIndex,
            ChannelName = ch,
            IsMuted = slot.IsMuted
        });
    }

    [RelayCommand]
    private void StopMultiSlot(MultiStreamSlotViewModel slot)
    {
        if (slot == null) return;
        // The stop event carries only the slot index, and the slot's channel name is kept.
        slot.IsActive = false;
        MultiSlotStopRequested?.Invoke(this, slot.SlotIndex);
    }

    [RelayCommand]
    private void SoloAudioMultiSlot(MultiStreamSlotViewModel targetSlot)
    {
        if (targetSlot == null) return;
        foreach (var slot in MultiSlots)
        {
            // Every slot's flag is updated, but only active slots raise an event. For example,
            // soloing slot 2 unmutes it, mutes 0, 1 and 3, and the message shows "#3".
            slot.IsMuted = (slot.SlotIndex != targetSlot.SlotIndex);
            if (slot.IsActive)
            {
                MultiSlotMuteRequested?.Invoke(this, new MultiSlotPlayEventArgs
                {
                    SlotIndex = slot.SlotIndex,
                    ChannelName = slot.ChannelName,
                    IsMuted = slot.IsMuted
                });
            }
        }
        StatusMessage = $"🔊 Yalnızca #{targetSlot.SlotIndex + 1} ({targetSlot.ChannelName}) sesi aktif edildi.";
    }

    [RelayCommand]
    private void ToggleMultiLayout()
    {
        IsQuadLayout = !IsQuadLayout;
    }

    [RelayCommand]
    private void StopAllMultiStream()
    {
        // A stop is raised for every slot, including slots that were already inactive.
        foreach (var slot in MultiSlots)
        {
            slot.IsActive = false;
            MultiSlotStopRequested?.Invoke(this, slot.SlotIndex);
        }
        StatusMessage = "⏹ Tüm çoklu yayın ekranları kapatıldı.";
    }

    [RelayCommand]
    private void PlayPopout(string? channelName)
    {
        if (channelName == null) channelName = SelectedChannel?.ChannelName;
        if (string.IsNullOrEmpty(channelName)) return;

        // The pop-out takes over from embedded playback of the same channel, so the embedded
        // player is stopped first.
        if (IsEmbeddedPlaying && string.Equals(ActivePlayerChannel, channelName, StringComparison.OrdinalIgnoreCase))
        {
            StopEmbeddedPlayer();
            UpdateDetailPlayState();
        }

        // An existing window that is still loaded is restored and focused instead of opening a
        // duplicate.
        if (_openPlayerWindows.TryGetValue(channelName, out var existingWin) && existingWin.IsLoaded)
        {
            if (existingWin.WindowState == WindowState.Minimized) existingWin.WindowState = WindowState.Normal;
            existingWin.Activate();
            return;
        }

        var window = new PlayerWindow(channelName);
        _openPlayerWindows[channelName] = window;
        // The Closed handler removes the entry so the channel can be popped out again later.
        window.Closed += (_, _) => _openPlayerWindows.Remove(channelName);
        window.Show();

        StatusMessage = "⛶ " + channelName.ToUpperInvariant() + " ayrı pencerede açıldı.";
    }

    public void StopEmbeddedPlayer()
    {
        // Full screen is left first, which raises FullScreenChanged(false) before the player is
        // stopped.
        if (IsFullScreen)
        {
            SetFullScreenState(false);
        }

        Streamlink.StopEmbeddedVlc();
        IsEmbeddedPlaying = false;
        IsEmbeddedVlcActive = false;
        IsEmbeddedWebActive = false;
        // Theater mode is cleared too, so stopping always returns to the normal layout.
        IsTheaterMode = false;
        ActivePlayerChannel = string.Empty;
        EmbeddedStopRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private async Task OpenChatAsync(string? channelName)
    {
        // Runs synchronously. Awaiting a completed task only gives the generated command an async
        // signature.
        OpenChat(channelName);
        await Task.CompletedTask;
    }

    private void OpenChat(string? channelName)
    {
        if (channelName == null) channelName = SelectedChannel?.ChannelName;
        if (string.IsNullOrEmpty(channelName)) return;

        if (_openChatWindows.TryGetValue(channelName, out var existingWin) && existingWin.IsLoaded)
        {
            if (existingWin.WindowState == WindowState.Minimized) existingWin.WindowState = WindowState.Normal;
            existingWin.Activate();
            return;
        }

        // A chat window needs a chat room id from a successful poll. A channel not yet polled, or
        // with id 0, only gets a wait message.
        var st = GetStatus(channelName);
        var chatroomId = st?.ChatroomId ?? 0;
        if (chatroomId == 0)
        {
            StatusMessage = "⏳ Sohbet odası bilgisi henüz yüklenmedi, lütfen birkaç saniye bekleyin.";
            return;
        }

        var win = new ChatWindow(channelName, chatroomId, Config.ChatMaxMessages);
        _openChatWindows[channelName] = win;
        win.Closed += (_, _) => _openChatWindows.Remove(channelName);
        win.Show();
    }

    [RelayCommand]
    private void OpenInBrowser(string? channelName)
    {
        if (channelName == null) channelName = SelectedChannel?.ChannelName;
        if (string.IsNullOrEmpty(channelName)) return;

        try
        {
            var url = $"https://kick.com/{channelName}";
            // UseShellExecute hands the URL to the system's default handler. Any failure is
            // reported in StatusMessage rather than thrown.
            var psi = new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            };
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            StatusMessage = "Tarayıcı açılamadı: " + ex.Message;
        }
    }

    [RelayCommand]
    private void NavigateTo(string? page)
    {
        // Switching to any page other than home leaves full screen first.
        if (IsFullScreen && page != "home")
        {
            SetFullScreenState(false);
        }

        ActivePage = page!;
    }

    [RelayCommand]
    private void OpenLogs()
    {
        try
        {
            // Opens the log folder through the shell, and errors are shown in the status bar.
            Process.Start(new ProcessStartInfo
            {
                FileName = LoggingService.Instance.LogDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            StatusMessage = "Log klasörü açılamadı: " + ex.Message;
        }
    }

    [RelayCommand]
    private void TestNotificationSound()
    {
        // Plays the configured sound and shows a test balloon if a notification service is set.
        SoundService.PlayNotification(Config.CustomSoundPath);
        Notifications?.ShowBalloon("🔔 LD KickWatch Bildirim Testi", "Sesli ve görsel bildirimler sorunsuz çalışıyor!");
        StatusMessage = "🔊 Bildirim sesi test edildi.";
    }

    public void ExportFavoritesToFile(string filePath)
    {
        try
        {
            // The format is chosen only by the .csv extension, and any other extension gets JSON.
            var isCsv = filePath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);
            if (isCsv)
            {
                var sb = new StringBuilder();
                // Writes one header row, then one "name,group" row per favorite. For example
                // "streamer,FPS", or "streamer," when the channel has no group.
                sb.AppendLine("ChannelName,GroupName");
                foreach (var ch in Config.Favorites)
                {
                    Config.ChannelGroups.TryGetValue(ch, out var grp);
                    sb.AppendLine($"{ch},{grp ?? string.Empty}");
                }
                File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
            }
            else
            {
                // The JSON holds the export time plus Favorites and ChannelGroups, the two
                // properties that ImportFavoritesFromFile reads back.
                var payload = new
                {
                    ExportedAt = DateTime.Now,
                    Favorites = Config.Favorites,
                    ChannelGroups = Config.ChannelGroups
                };
                var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(filePath, json, Encoding.UTF8);
            }
            // The count shown is the total number of favorites written.
            StatusMessage = $"📤 {Config.Favorites.Count} kanal başarıyla dışa aktarıldı: {Path.GetFileName(filePath)}";
        }
        catch (Exception ex)
        {
            StatusMessage = "⚠ Dışa aktarma hatası: " + ex.Message;
        }
    }

    public void ImportFavoritesFromFile(string filePath)
    {
        try
        {
            int addedCount = 0;
            var isCsv = filePath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);

            if (isCsv)
            {
                // The first line is always skipped as the header, which matches the export layout.
                var lines = File.ReadAllLines(filePath, Encoding.UTF8).Skip(1); // Skip CSV Header
                foreach (var line in lines)
                {
                    // Splitting with a limit of 2 keeps commas inside the group. For example,
                    // "abc, Group, X" gives name "abc" and group "Group, X".
                    var parts = line.Split(',', 2);
                    if (parts.Length >= 1)
                    {
                        // A blank row yields an empty name, which the pattern check in
                        // TryAddImportedChannel rejects.
                        var name = parts[0].Trim().ToLowerInvariant();
                        var group = parts.Length > 1 ? parts[1].Trim() : string.Empty;

                        if (TryAddImportedChannel(name, group))
                            addedCount++;
                    }
                }
            }
            else
            {
                var json = File.ReadAllText(filePath, Encoding.UTF8);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Group keys are matched case-insensitively against the lower-cased favorite
                // names.
                var groupsDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (root.TryGetProperty("ChannelGroups", out var groupsEl) && groupsEl.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in groupsEl.EnumerateObject())
                    {
                        // A non-string value makes GetString throw, which the outer catch turns
                        // into an error message.
                        groupsDict[prop.Name] = prop.Value.GetString() ?? string.Empty;
                    }
                }

                if (root.TryGetProperty("Favorites", out var favsEl) && favsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var fav in favsEl.EnumerateArray())
                    {
                        var name = fav.GetString()?.Trim().ToLowerInvariant();
                        if (string.IsNullOrEmpty(name)) continue;

                        groupsDict.TryGetValue(name, out var group);
                        if (TryAddImportedChannel(name, group ?? string.Empty))
                            addedCount++;
                    }
                }
            }

            // FinalizeImport runs once after all rows, so re-syncing and saving happen a single
            // time per file.
            FinalizeImport(addedCount);
        }
        catch (Exception ex)
        {
            StatusMessage = "⚠ İçe aktarma hatası: " + ex.Message;
        }
    }

    [RelayCommand]
    private void BulkImportChannels()
    {
        if (string.IsNullOrWhiteSpace(BulkImportText)) return;

        // Splits on commas, semicolons, spaces, tabs and line breaks. For example, "a,
        // @b\nkick.com/c" yields a, b and c.
        var names = BulkImportText.Split([',', ';', '\r', '\n', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        int added = 0;
        // Every bulk-added channel gets the same group from the shared group box. Existing
        // channels are regrouped when that box is non-empty.
        var group = AddChannelGroupText.Trim();

        foreach (var raw in names)
        {
            var match = Regex.Match(raw, @"kick\.com/([a-zA-Z0-9_-]+)", RegexOptions.IgnoreCase);
            var name = (match.Success ? match.Groups[1].Value : raw.TrimStart('@').Trim('/')).ToLowerInvariant();

            if (TryAddImportedChannel(name, group))
                added++;
        }

        BulkImportText = string.Empty;
        FinalizeImport(added);
    }

    private bool TryAddImportedChannel(string name, string groupName)
    {
        // Uses the same name rule as AddChannel, and invalid names count as not added.
        if (!Regex.IsMatch(name, @"^[a-z0-9_-]{2,30}$")) return false;

        // An existing channel is not duplicated, but a non-empty imported group overwrites its
        // group in both Config and the card. It still returns false, so it is not counted as
        // added.
        if (Config.Favorites.Any(f => f.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            if (!string.IsNullOrWhiteSpace(groupName))
            {
                Config.ChannelGroups[name] = groupName;
                var existingCard = Channels.FirstOrDefault(c => c.ChannelName.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (existingCard != null) existingCard.GroupName = groupName;
            }
            return false;
        }

        Config.Favorites.Add(name);
        if (!string.IsNullOrWhiteSpace(groupName)) Config.ChannelGroups[name] = groupName;

        // The new card is built with the given group and any fresh cached avatar.
        var card = new ChannelCardViewModel(name, groupName);
        if (_avatarCache.TryGetFreshCachedPath(name, out var cachedPath)) card.AvatarPath = cachedPath;
        Channels.Add(card);
        return true;
    }

    private void FinalizeImport(int addedCount)
    {
        RebuildGroupFilterOptions();
        ApplyFilter();
        UpdateStats();

        _poller.UpdateChannelList(Config.Favorites.ToList());
        _configService.Save(Config);

        StatusMessage = $"📥 {addedCount} yeni kanal başarıyla içe aktarıldı.";
        // An immediate refresh is requested only when something new was added. A regroup-only
        // import just re-syncs and saves.
        if (addedCount > 0)
        {
            _ = _poller.RefreshNowAsync();
        }
    }

    // Filtering & Display Logic
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    /// <summary>
    /// Changes to the search text, the live-only toggle or the group selection each re-run the full
    /// filter.
    /// </summary>
    partial void OnOnlyLiveFilterChanged(bool value) => ApplyFilter();
    partial void OnSelectedGroupFilterChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        var q = SearchText.Trim();
        var selectedGroup = SelectedGroupFilter;
        // The all-groups label or an empty selection disables group filtering.
        var filterByGroup = !string.IsNullOrWhiteSpace(selectedGroup) &&
                            !selectedGroup.Equals(AllGroupsLabel, StringComparison.OrdinalIgnoreCase);
        int count = 0;

        foreach (var ch in Channels)
        {
            // Search is a case-insensitive substring test over name, category, title and group, so
            // "fps" matches a card in group "FPS-Team". Search, live and group conditions must all
            // hold.
            bool matchesSearch = string.IsNullOrEmpty(q) ||
                                 ch.ChannelName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                 ch.Category.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                 ch.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                 ch.GroupName.Contains(q, StringComparison.OrdinalIgnoreCase);

            bool matchesLive = !OnlyLiveFilter || ch.IsLive;
            bool matchesGroup = !filterByGroup || ch.GroupName.Equals(selectedGroup, StringComparison.OrdinalIgnoreCase);

            ch.IsVisible = matchesSearch && matchesLive && matchesGroup;
            if (ch.IsVisible) count++;
        }
        // The visible count is rebuilt from scratch on each pass.
        VisibleChannelCount = count;
    }

    private void ResetDetailPanel()
    {
        HasSelectedChannel = false;
        DetailName = "KANAL SEÇİN";
        DetailTitle = "Detayları görmek ve yayını başlatmak için sol listeden bir kanal seçin.";
        DetailCategory = string.Empty;
        DetailViewers = string.Empty;
        DetailGroupInput = string.Empty;
        DetailIsLive = false;
        DetailVerified = false;
        DetailAvatarPath = null;
        DetailIsPlaying = false;
    }

    partial void OnSelectedChannelChanged(ChannelCardViewModel? value)
    {
        if (value == null)
        {
            ResetDetailPanel();
            return;
        }

        HasSelectedChannel = true;
        // The group box is primed with the card's group, so SaveChannelGroup edits the current
        // value.
        DetailGroupInput = value.GroupName;
        UpdateDetailPanel(value.ChannelName);

        // Dahili yayın oynatılmıyorsa, gömülü sohbeti seçilen kanala göre güncelle
        if (IsEmbeddedChatOpen && !IsEmbeddedPlaying)
        {
            // While embedded playback runs, chat stays on the playing channel. Chat follows the
            // selection only when the embedded player is idle.
            SyncEmbeddedChat(value.ChannelName);
        }
    }

    private void UpdateDetailPanel(string channelName)
    {
        HasSelectedChannel = true;
        DetailName = channelName;

        // Without cached status, because the channel is not yet polled or no fetch has succeeded,
        // the panel shows a loading text.
        var st = GetStatus(channelName);
        if (st == null)
        {
            DetailTitle = "Kanal bilgileri Kick.com üzerinden alınıyor...";
            DetailCategory = string.Empty;
            DetailViewers = string.Empty;
            DetailIsLive = false;
            DetailVerified = false;
        }
        else
        {
            DetailIsLive = st.IsLive;
            DetailVerified = st.Verified;
            DetailTitle = st.IsLive ? (string.IsNullOrWhiteSpace(st.Title) ? "Canlı Yayında" : st.Title) : "Bu kanal şu anda canlı yayında değil.";
            DetailCategory = st.Category;
            // Counts of 1000 or more are shown in thousands with one decimal in the current
            // culture, followed by B. For example 1534 becomes 1.5 while 999 stays 999.
            DetailViewers = st.IsLive ? (st.Viewers >= 1000 ? $"👥 {(st.Viewers / 1000.0):0.0}B anlık izleyici" : $"👥 {st.Viewers} anlık izleyici") : "Çevrimdışı";
        }

        var card = Channels.FirstOrDefault(c => c.ChannelName.Equals(channelName, StringComparison.OrdinalIgnoreCase));
        // The avatar shown is the card's local path, which LoadAvatarAsync fills in.
        DetailAvatarPath = card?.AvatarPath;

        UpdateDetailPlayState();
    }

    private void UpdateDetailPlayState()
    {
        // Both embedded modes track a single active channel. The external mode asks the Streamlink
        // service about each channel separately.
        bool isEmbedded = string.Equals(Config.PlayerChoice, "embedded", StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(Config.PlayerChoice, "embedded_vlc", StringComparison.OrdinalIgnoreCase);

        foreach (var c in Channels)
        {
            // Each card's indicator is recomputed under the same rule as the detail flag below.
            c.IsPlaying = isEmbedded
                ? (IsEmbeddedPlaying && string.Equals(c.ChannelName, ActivePlayerChannel, StringComparison.OrdinalIgnoreCase))
                : Streamlink.IsPlaying(c.ChannelName);
        }

        if (isEmbedded)
        {
            DetailIsPlaying = IsEmbeddedPlaying && SelectedChannel != null &&
                              string.Equals(SelectedChannel.ChannelName, ActivePlayerChannel, StringComparison.OrdinalIgnoreCase);
        }
        else
        {
            DetailIsPlaying = SelectedChannel != null && Streamlink.IsPlaying(SelectedChannel.ChannelName);
        }
    }

    // Polling Algorithm Results Dispatcher
    private void OnResultsReady(object? sender, LiveStatusResultEventArgs e)
    {
        // Invoke blocks the raising thread until the batch has been applied on the UI thread.
        _dispatcher.Invoke(() => ApplyResults(e.Results));
    }

    private void ApplyResults(IReadOnlyDictionary<string, ChannelStatus> results)
    {
        // Keywords come from a comma- or semicolon-separated list, and entries shorter than two
        // characters after trimming are dropped. For example, "gta, x ;speedrun" gives gta and
        // speedrun.
        var alertKeywords = (Config.AlertKeywords ?? string.Empty)
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries)
            .Select(k => k.Trim())
            .Where(k => k.Length >= 2)
            .ToList();

        foreach ((string channel, ChannelStatus st) in results)
        {
            // Failed fetches and channels no longer in Favorites are skipped, so they keep their
            // previous cached status and card state.
            if (!st.FetchSucceeded || !Config.Favorites.Contains(channel, StringComparer.OrdinalIgnoreCase)) continue;

            // Live-start is detected against the previous cached status. On a channel's first
            // successful result there is no entry yet, so a channel already live counts as newly
            // live.
            var wasLive = _statusCache.TryGetValue(channel, out var prev) && prev.IsLive;
            if (st.IsLive && !wasLive && !_notifiedLive.Contains(channel))
            {
                if (Config.NotificationsEnabled)
                {
                    Notifications?.ShowBalloon(
                        "🔴 " + channel.ToUpperInvariant() + " yayına başladı!",
                        string.IsNullOrWhiteSpace(st.Category) ? st.Title : $"{st.Category} • {st.Title}");
                }
                if (Config.SoundNotificationsEnabled)
                {
                    SoundService.PlayNotification(Config.CustomSoundPath);
                }
                // The mark is set even when both notification kinds are off, so turning them on
                // later does not replay this go-live.
                _notifiedLive.Add(channel);
            }
            else if (st.IsLive && wasLive)
            {
                // A category change notifies only while the channel stays live and both categories
                // are non-empty. "Just Chatting" to "GTA V" notifies; empty to "GTA V" does not.
                if (Config.NotifyOnCategoryChange &&
                    prev != null &&
                    !string.IsNullOrWhiteSpace(prev.Category) &&
                    !string.IsNullOrWhiteSpace(st.Category) &&
                    !prev.Category.Equals(st.Category, StringComparison.OrdinalIgnoreCase))
                {
                    if (Config.NotificationsEnabled)
                    {
                        Notifications?.ShowBalloon(
                            "🎮 " + channel.ToUpperInvariant() + " kategori değiştirdi!",
                            $"Yeni Kategori: {st.Category}\n{st.Title}");
                    }

                    if (Config.SoundNotificationsEnabled)
                    {
                        SoundService.PlayNotification(Config.CustomSoundPath, highPriority: true);
                    }
                }
            }
            else if (!st.IsLive)
            {
                // Going offline re-arms the live-start notification.
                _notifiedLive.Remove(channel);
            }

            if (st.IsLive && alertKeywords.Count > 0)
            {
                foreach (var kw in alertKeywords)
                {
                    // The first matching keyword ends the loop, so each channel gets at most one
                    // keyword alert per batch.
                    if (st.Title.Contains(kw, StringComparison.OrdinalIgnoreCase) ||
                        st.Category.Contains(kw, StringComparison.OrdinalIgnoreCase))
                    {
                        // The title is part of the key, so a new title alerts again for the same
                        // keyword. For example, "abc:gta:Night run" and then "abc:gta:Day run".
                        var uniqueKey = $"{channel}:{kw}:{st.Title}";
                        if (_notifiedKeywords.Add(uniqueKey))
                        {
                            if (Config.NotificationsEnabled)
                            {
                                Notifications?.ShowBalloon(
                                    "🔔 Anahtar Kelime Yakalandı (" + kw + ")",
                                    channel.ToUpperInvariant() + ": " + st.Title);
                            }

                            if (Config.SoundNotificationsEnabled)
                            {
                                SoundService.PlayNotification(Config.CustomSoundPath, highPriority: true);
                            }
                        }

                        break;
                    }
                }
            }

            // The cache is updated only after the comparisons above, because they read the
            // previous entry.
            _statusCache[channel] = st;

            var card = Channels.FirstOrDefault(c => c.ChannelName.Equals(channel, StringComparison.OrdinalIgnoreCase));
            card?.ApplyStatus(st);

            // A load starts for every result with a picture URL. LoadAvatarAsync returns early
            // when card is null and uses a fresh cached file before downloading.
            if (!string.IsNullOrWhiteSpace(st.ProfilePicUrl))
            {
                _ = LoadAvatarAsync(channel, st.ProfilePicUrl, card!);
            }
        }

        // Sorting, filtering and the totals run once per batch rather than once per channel.
        SortChannels();
        ApplyFilter();
        UpdateStats();

        // The first card is selected if nothing is. Otherwise the detail panel is redrawn from the
        // new status.
        if (SelectedChannel == null && Channels.Count > 0)
        {
            SelectedChannel = Channels[0];
        }
        else if (SelectedChannel != null)
        {
            UpdateDetailPanel(SelectedChannel.ChannelName);
        }

        // Retries the embedded chat connection that SyncEmbeddedChat could not make before a chat
        // room id was known.
        if (IsEmbeddedChatOpen && !EmbeddedChat.IsConnected)
        {
            var targetChannel = !string.IsNullOrEmpty(ActivePlayerChannel) ? ActivePlayerChannel : SelectedChannel?.ChannelName;
            if (!string.IsNullOrEmpty(targetChannel))
            {
                SyncEmbeddedChat(targetChannel);
            }
        }
    }

    private void SortChannels()
    {
        // Orders live before offline, then more viewers first, then by name. For example, live
        // A(50), live B(200) and offline C give B, A, C.
        var sorted = Channels
            .OrderByDescending(c => c.IsLive)
            .ThenByDescending(c => c.Viewers)
            .ThenBy(c => c.ChannelName)
            .ToList();

        // A reference comparison skips every Move call when the order is unchanged, so the view
        // gets no needless notifications.
        bool alreadySorted = true;
        for (int i = 0; i < sorted.Count; i++)
        {
            if (!ReferenceEquals(Channels[i], sorted[i]))
            {
                alreadySorted = false;
                break;
            }
        }

        if (alreadySorted) return;

        // Moving each target item to index i builds the order in place. Indices before i are
        // already final, so IndexOf finds sorted[i] at i or later.
        for (int i = 0; i < sorted.Count; i++)
        {
            int currentIdx = Channels.IndexOf(sorted[i]);
            if (currentIdx != i)
            {
                Channels.Move(currentIdx, i);
            }
        }
    }

    private void UpdateStats()
    {
        TotalChannels = Channels.Count;
        // Counts come from the status cache rather than the cards, so only channels with a
        // successful fetch contribute.
        LiveCount = _statusCache.Values.Count(s => s.IsLive);
        // Viewers are summed over live channels only, into a long total.
        TotalViewers = _statusCache.Values.Where(s => s.IsLive).Sum(s => s.Viewers);
    }

    private async Task LoadAvatarAsync(string channel, string url, ChannelCardViewModel card)
    {
        if (card == null) return;

        // A fresh cached file short-circuits the download.
        if (_avatarCache.TryGetFreshCachedPath(channel, out var cachedPath))
        {
            _dispatcher.Invoke(() =>
            {
                card.AvatarPath = cachedPath;
                if (SelectedChannel?.ChannelName.Equals(channel, StringComparison.OrdinalIgnoreCase) == true)
                {
                    DetailAvatarPath = cachedPath;
                }
            });
            return;
        }

        // The card and detail updates go through _dispatcher. The detail avatar changes only if
        // the channel is still selected when the path arrives.
        var localPath = await _avatarCache.DownloadAndCacheAsync(channel, url);
        // A null path leaves the card's current avatar unchanged.
        if (localPath != null)
        {
            _dispatcher.Invoke(() =>
            {
                card.AvatarPath = localPath;
                if (SelectedChannel?.ChannelName.Equals(channel, StringComparison.OrdinalIgnoreCase) == true)
                {
                    DetailAvatarPath = localPath;
                }
            });
        }
    }

    public ChannelStatus? GetStatus(string channel)
    {
        // Returns null for any channel without a successful status yet, and the lookup is
        // case-insensitive.
        return _statusCache.TryGetValue(channel, out var st) ? st : null;
    }
}
