/*
 * Keeps a capped live chat log that a WPF view can bind to. PusherChatService raises message
 * events, possibly off the UI thread. Each one becomes a ChatMessageItem, and the dispatcher
 * captured at construction adds it to the full history and, unless chat is paused or the item is
 * filtered out, to the filtered list. Resuming or changing the filter text rebuilds the filtered
 * list from the history so the two stay consistent.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using KickStreamHub.Services;

namespace KickStreamHub.ViewModels;

public partial class ChatViewModel : ObservableObject, IAsyncDisposable
{
    private readonly PusherChatService _chatService = new();
    private readonly Dispatcher _dispatcher;

    public ObservableCollection<ChatMessageItem> Messages { get; } = new();
    public ObservableCollection<ChatMessageItem> FilteredMessages { get; } = new();

    [ObservableProperty]
    private long _chatroomId;

    [ObservableProperty]
    private string _channelName = string.Empty;

    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private bool _isPaused;

    [ObservableProperty]
    private string _filterText = string.Empty;

    [ObservableProperty]
    private double _fontSize = 13;

    [ObservableProperty]
    private double _backgroundOpacity = 1.0;

    [ObservableProperty]
    private bool _isTopMost;

    [ObservableProperty]
    private int _messageCount;

    public int MaxMessages { get; set; } = 500;

    public ChatViewModel()
    {
        // Captures the dispatcher of the thread that creates the view model, so it must be
        // constructed on the UI thread for collection updates to land there.
        _dispatcher = Dispatcher.CurrentDispatcher;
        _chatService.MessageReceived += OnMessageReceived;
        _chatService.ConnectionStateChanged += (_, connected) =>
            _dispatcher.BeginInvoke(() => IsConnected = connected);
    }

    public async Task ConnectAsync(string channelName, long chatroomId)
    {
        // Skips reconnecting only when already connected to the same room with the same channel
        // name, compared case-insensitively; any other call clears the history first.
        if (IsConnected && ChatroomId == chatroomId && string.Equals(ChannelName, channelName, StringComparison.OrdinalIgnoreCase))
            return;

        ChannelName = channelName;
        ChatroomId  = chatroomId;
        Messages.Clear();
        FilteredMessages.Clear();
        MessageCount = 0;

        if (chatroomId > 0)
            await _chatService.ConnectAsync(chatroomId);
    }

    public async Task DisconnectAsync()
    {
        await _chatService.DisconnectAsync();
        IsConnected = false;
    }

    private void OnMessageReceived(object? sender, ChatMessageEventArgs e)
    {
        var item = new ChatMessageItem
        {
            Username   = e.Username,
            Message    = e.Message,
            RawMessage = string.IsNullOrEmpty(e.RawMessage) ? e.Message : e.RawMessage,
            ColorHex   = e.ColorHex
        };

        // Bound ObservableCollection changes must run on the dispatcher thread, and BeginInvoke
        // queues this work without blocking the service's event.
        _dispatcher.BeginInvoke(() =>
        {
            Messages.Add(item);
            // Drops the oldest entries first, so with MaxMessages at 500 the 501st message removes
            // index 0.
            while (Messages.Count > MaxMessages)
                Messages.RemoveAt(0);
            MessageCount = Messages.Count;

            // While paused, new messages still enter Messages and appear in the filtered list once
            // resuming triggers a rebuild.
            if (!IsPaused && MatchesFilter(item))
            {
                FilteredMessages.Add(item);
                while (FilteredMessages.Count > MaxMessages)
                    FilteredMessages.RemoveAt(0);
            }
        });
    }

    /// <summary>
    /// An empty or whitespace filter matches everything.
    /// </summary>
    private bool MatchesFilter(ChatMessageItem item)
        => string.IsNullOrWhiteSpace(FilterText)
           || item.Username.Contains(FilterText.Trim(), StringComparison.OrdinalIgnoreCase)
           || item.Message.Contains(FilterText.Trim(), StringComparison.OrdinalIgnoreCase);

    private void RebuildFilteredMessages()
    {
        FilteredMessages.Clear();
        foreach (var msg in Messages)
        {
            if (MatchesFilter(msg))
                FilteredMessages.Add(msg);
        }
    }

    partial void OnIsPausedChanged(bool value)
    {
        if (!value)
        {
            RebuildFilteredMessages();
        }
    }

    partial void OnFilterTextChanged(string value)
    {
        RebuildFilteredMessages();
    }

    [RelayCommand]
    private void TogglePause() => IsPaused = !IsPaused;

    [RelayCommand]
    private void ClearMessages()
    {
        Messages.Clear();
        FilteredMessages.Clear();
        MessageCount = 0;
    }

    public async ValueTask DisposeAsync()
        => await _chatService.DisposeAsync();
}
