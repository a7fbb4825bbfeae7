/*
 * Gives each window its own chat view model. The model connects when the window loads and is
 * disposed when the window closes. The list scrolls to the newest item as filtered messages
 * change, except while the model is paused.
 */
using System.Windows;
using KickStreamHub.Services;
using KickStreamHub.ViewModels;

namespace KickStreamHub.Views
{
    public partial class ChatWindow : Window
    {
        private readonly ViewModels.ChatViewModel _vm;
        public ChatWindow(string channelName, long chatroomId, int maxMessages = 500)
        {
            InitializeComponent();
            _vm = new ViewModels.ChatViewModel { MaxMessages = maxMessages };
            DataContext = _vm;
            Loaded += async (_, _) => await _vm.ConnectAsync(channelName, chatroomId);
            Closed += async (_, _) => await _vm.DisposeAsync();

            // auto-scroll when new message added
            _vm.FilteredMessages.CollectionChanged += AutoScrollToBottom;
        }

        private void AutoScrollToBottom(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // While paused, the user's scroll position is left alone.
            if (_vm.IsPaused)
                return;
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add ||
                e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                // A Reset can leave the list empty, so the count check prevents indexing at -1.
                if (ChatListBox.Items.Count > 0)
                    ChatListBox.ScrollIntoView(ChatListBox.Items[ChatListBox.Items.Count - 1]);
            }
        }
    }
}
