/*
 * Code-behind for the main window, turning view-model requests into actions on the embedded web
 * player, the in-window VLC panel, four multi-stream web views, the tray icon and the window's own
 * state. The view model raises events, and each handler marshals its work onto the UI dispatcher
 * before touching a control. All web views share one cached WebView2 environment, and each is set
 * up lazily the first time it has to play, with a flag that the later stop, mute and reload
 * handlers check first. Window bounds are read from the config at construction and written back on
 * closing, and closing then shuts the application down.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using KickStreamHub.ViewModels;
using KickStreamHub.Services;
using KickStreamHub.Models;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;

namespace KickStreamHub.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once in the constructor and set as the DataContext, so bindings and these
        /// handlers act on the same instance.
        /// </summary>
        private readonly MainViewModel _viewModel;
        private readonly NotificationService _notifications;
        /// <summary>
        /// Becomes true only after EmbeddedPlayer's one-time setup succeeds; until then the stop,
        /// mute and reload handlers do nothing.
        /// </summary>
        private bool _isWebViewInitialized = false;
        /// <summary>
        /// Cached by GetOrCreateWebViewEnvAsync and shared by the embedded player and all four
        /// multi-slot views.
        /// </summary>
        private CoreWebView2Environment? _webViewEnv;
        /// <summary>
        /// Captured when full screen starts so the earlier state can be restored when it ends.
        /// </summary>
        private WindowState _stateBeforeFullScreen;
        /// <summary>
        /// One flag per multi-slot view, indexed 0 to 3 to match GetMultiWebView.
        /// </summary>
        private readonly bool[] _isMultiWebViewInitialized = new bool[4];

        public MainWindow()
        {
            InitializeComponent();
            // Dark background for the hosted VLC panel, visible before any video draws into it.
            VlcPanel.BackColor = System.Drawing.Color.FromArgb(4, 9, 15);
            _viewModel = new MainViewModel();
            _notifications = new NotificationService();
            // Shares the tray and notification service with the view model.
            _viewModel.Notifications = _notifications;

            DataContext = _viewModel;

            // Wire embedded player events
            _viewModel.EmbeddedPlayRequested += ViewModel_EmbeddedPlayRequested;
            _viewModel.EmbeddedVlcPlayRequested += ViewModel_EmbeddedVlcPlayRequested;
            _viewModel.EmbeddedStopRequested += ViewModel_EmbeddedStopRequested;
            _viewModel.EmbeddedMuteRequested += ViewModel_EmbeddedMuteRequested;
            _viewModel.EmbeddedReloadRequested += ViewModel_EmbeddedReloadRequested;
            _viewModel.FullScreenChanged += ViewModel_FullScreenChanged;

            // Wire Multi-Slot events
            _viewModel.MultiSlotPlayRequested += ViewModel_MultiSlotPlayRequested;
            _viewModel.MultiSlotStopRequested += ViewModel_MultiSlotStopRequested;
            _viewModel.MultiSlotMuteRequested += ViewModel_MultiSlotMuteRequested;

            // Wire embedded desktop chat scroll
            _viewModel.EmbeddedChat.FilteredMessages.CollectionChanged += EmbeddedChat_CollectionChanged;

            // Tray events
            _notifications.OpenRequested += (_, _) => RestoreAndBringToFront();
            _notifications.ExitRequested += (_, _) => Close();
            // The tray icon is shown even before the window is loaded, so its Open and Exit items
            // work while the window starts hidden.
            _notifications.Show();

            // Start after UI loaded
            Loaded += (_, _) => { _viewModel.Start(); MainWindow_StateChanged(this, EventArgs.Empty); };
            StateChanged += MainWindow_StateChanged;
            Closing += MainWindow_Closing;

            // Watch page switching to close on exit
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;

            // Restore window bounds
            RestoreWindowBounds();

            // Hotkey Focus: Ctrl+F to focus channel search
            var focusCmd = new RelayFocusCommand(this);
            var kb = new KeyBinding(focusCmd, Key.F, ModifierKeys.Control);
            // Ctrl+F is bound on the window itself, so it works wherever focus sits inside the
            // window.
            InputBindings.Add(kb);
        }

        private async Task<CoreWebView2Environment> GetOrCreateWebViewEnvAsync()
        {
            // Only the first call creates an environment. Later calls return the same one, so
            // every web view uses one browser process and one profile folder.
            if (_webViewEnv != null) return _webViewEnv;
            // Profile data goes under the user's local application data folder, so cookies and
            // settings survive restarts.
            var userDataFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalroNor", "WebView2");
            // CreateDirectory does nothing if the folder exists, so it is safe to call on every
            // first run.
            System.IO.Directory.CreateDirectory(userDataFolder);
            _webViewEnv = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            return _webViewEnv;
        }

        private void ViewModel_EmbeddedPlayRequested(object? sender, string channelName)
        {
            // InvokeAsync with an async lambda lets the WebView2 setup be awaited on the UI thread
            // without blocking the event raiser.
            Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    // Setup runs once. Settings and the full-screen handler are attached only
                    // here, so a replay does not add a second handler.
                    if (!_isWebViewInitialized)
                    {
                        var env = await GetOrCreateWebViewEnvAsync();
                        await EmbeddedPlayer.EnsureCoreWebView2Async(env);
                        EmbeddedPlayer.CoreWebView2.Settings.IsStatusBarEnabled = false;
                        EmbeddedPlayer.CoreWebView2.Settings.AreDevToolsEnabled = false;
                        EmbeddedPlayer.CoreWebView2.ContainsFullScreenElementChanged += (_, _) =>
                        {
                            // The player page's own full-screen button flows into the view model,
                            // which raises FullScreenChanged back to this window.
                            _viewModel.SetFullScreenState(EmbeddedPlayer.CoreWebView2.ContainsFullScreenElement);
                        };
                        _isWebViewInitialized = true;
                    }
                    // Playback always starts unmuted; a later mute request changes this.
                    EmbeddedPlayer.CoreWebView2.IsMuted = false;
                    var url = $"https://player.kick.com/{channelName.ToLowerInvariant()}";
                    // The channel name is lowercased before it goes into the player URL, so
                    // "SomeName" and "somename" load the same page.
                    EmbeddedPlayer.Source = new Uri(url);
                }
                catch (Exception ex)
                {
                    // Errors from setup or navigation are shown in the status bar instead of being
                    // thrown.
                    _viewModel.StatusMessage = $"Dahili oynatıcı hatası: {ex.Message}";
                }
            });
        }

        private void ViewModel_EmbeddedVlcPlayRequested(object? sender, string channelName)
        {
            Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // The web player is blanked first so its audio stops before VLC starts in the
                    // same area.
                    if (_isWebViewInitialized)
                    {
                        EmbeddedPlayer.Source = new Uri("about:blank");
                    }
                    // Forces a layout pass so the hosted panel exists and has a size before its
                    // native handle is read and handed to the player.
                    VlcHost.UpdateLayout();
                    IntPtr handle = VlcPanel.Handle;
                    // Paths from the config are passed as hints; the streaming service resolves
                    // the actual executables.
                    string streamlinkPath = _viewModel.Streamlink.FindStreamlink(_viewModel.Config.StreamlinkPath);
                    string? vlcPath = _viewModel.Streamlink.FindPlayer("vlc", _viewModel.Config.PlayerPath);
                    // Without a VLC executable nothing is launched and a status message is set
                    // instead.
                    if (vlcPath == null)
                    {
                        _viewModel.StatusMessage = "⚠ VLC bulunamadı! Lütfen VLC kurun veya Ayarlardan yolunu seçin.";
                        return;
                    }
                    var statusForStream = _viewModel.GetStatus(channelName);
                    // The handle makes VLC render into VlcPanel. A playback URL already known from
                    // the channel's status is passed along when there is one, and the message
                    // comes back either way.
                    var (playSuccess, msg) = _viewModel.Streamlink.PlayEmbeddedVlc(channelName, handle, streamlinkPath, vlcPath, _viewModel.Config.StreamQuality, statusForStream?.PlaybackUrl, _viewModel.Config.ExtraStreamlinkArgs);
                    _viewModel.StatusMessage = msg;
                    if (!playSuccess)
                    {
                        // On failure the view model's stop path runs, so the UI does not stay in a
                        // playing state.
                        _viewModel.StopEmbeddedPlayer();
                    }
                }
                catch (Exception ex)
                {
                    _viewModel.StatusMessage = $"Pencere içi VLC hatası: {ex.Message}";
                }
            });
        }

        private void ViewModel_EmbeddedStopRequested(object? sender, EventArgs e)
        {
            Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    if (_isWebViewInitialized)
                    {
                        // Navigating to a blank page stops playback but keeps the initialized
                        // WebView2 for reuse.
                        EmbeddedPlayer.Source = new Uri("about:blank");
                    }
                }
                catch { }
            });
        }

        private void ViewModel_EmbeddedMuteRequested(object? sender, bool isMuted)
        {
            Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // Mute is applied only after setup; before that there is no CoreWebView2 to
                    // set it on.
                    if (_isWebViewInitialized && EmbeddedPlayer.CoreWebView2 != null)
                    {
                        EmbeddedPlayer.CoreWebView2.IsMuted = isMuted;
                    }
                }
                catch { }
            });
        }

        private void ViewModel_EmbeddedReloadRequested(object? sender, EventArgs e)
        {
            Dispatcher.InvokeAsync(() =>
            {
                // Reload re-fetches the current player page, so it is skipped before any page has
                // loaded.
                try { if (_isWebViewInitialized) EmbeddedPlayer.Reload(); } catch { }
            });
        }

        private void ViewModel_FullScreenChanged(object? sender, bool enable)
        {
            // Invoke is synchronous, so the style and state changes finish before the raiser
            // continues.
            Dispatcher.Invoke(() =>
            {
                if (enable)
                {
                    // Saved before any change, because the assignments below overwrite
                    // WindowState.
                    _stateBeforeFullScreen = WindowState;
                    WindowStyle = WindowStyle.None;
                    ResizeMode = ResizeMode.NoResize;
                    // Going to Normal and then Maximized makes the window maximize again under the
                    // borderless style, even if it was already maximized.
                    WindowState = WindowState.Normal;
                    WindowState = WindowState.Maximized;
                }
                else
                {
                    WindowStyle = WindowStyle.SingleBorderWindow;
                    ResizeMode = ResizeMode.CanResize;
                    // A saved Minimized state comes back as Normal, so leaving full screen never
                    // hides the window.
                    WindowState = _stateBeforeFullScreen == WindowState.Minimized ? WindowState.Normal : _stateBeforeFullScreen;
                }
            });
        }

        /// <summary>
        /// Double-clicking the VLC panel toggles full screen through the same command the UI uses.
        /// </summary>
        private void VlcPanel_DoubleClick(object? sender, EventArgs e)
        {
            _viewModel.ToggleFullScreenCommand.Execute(null);
        }

        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape is handled only in full screen; at other times the key passes on to other
            // handlers.
            if (e.Key == Key.Escape && _viewModel.IsFullScreen)
            {
                _viewModel.SetFullScreenState(false);
                e.Handled = true;
            }
        }

        // ==================== MULTI-SLOT HANDLERS ====================

        private WebView2? GetMultiWebView(int index) => index switch
        {
            0 => MultiWebView0, 1 => MultiWebView1, 2 => MultiWebView2, 3 => MultiWebView3, _ => null
        };

        /// <summary>
        /// Invalid slot indexes return before the flag array is read. The first play of a slot sets
        /// it up as the main player is set up, but starts it with the requested mute state.
        /// </summary>
        private void ViewModel_MultiSlotPlayRequested(object? sender, MultiSlotPlayEventArgs e)
        {
            Dispatcher.InvokeAsync(async () =>
            {
                var wv = GetMultiWebView(e.SlotIndex);
                if (wv == null) return;
                try
                {
                    if (!_isMultiWebViewInitialized[e.SlotIndex])
                    {
                        var env = await GetOrCreateWebViewEnvAsync();
                        await wv.EnsureCoreWebView2Async(env);
                        wv.CoreWebView2.Settings.IsStatusBarEnabled = false;
                        wv.CoreWebView2.Settings.AreDevToolsEnabled = false;
                        wv.CoreWebView2.ContainsFullScreenElementChanged += (_, _) =>
                        {
                            // Any slot's page entering full screen puts the whole window into full
                            // screen.
                            _viewModel.SetFullScreenState(wv.CoreWebView2.ContainsFullScreenElement);
                        };
                        _isMultiWebViewInitialized[e.SlotIndex] = true;
                    }
                    wv.CoreWebView2.IsMuted = e.IsMuted;
                    var url = $"https://player.kick.com/{e.ChannelName.ToLowerInvariant()}";
                    wv.Source = new Uri(url);
                }
                catch (Exception ex)
                {
                    // Slot numbers in the message count from 1, so slot index 2 shows as #3.
                    _viewModel.StatusMessage = $"Çoklu yayın #{e.SlotIndex + 1} hatası: {ex.Message}";
                }
            });
        }

        private void ViewModel_MultiSlotStopRequested(object? sender, int slotIndex)
        {
            Dispatcher.InvokeAsync(() =>
            {
                var wv = GetMultiWebView(slotIndex);
                // The null check comes first and short-circuits, so an out-of-range index never
                // reaches the flag array.
                if (wv == null || !_isMultiWebViewInitialized[slotIndex]) return;
                try { wv.Source = new Uri("about:blank"); } catch { }
            });
        }

        private void ViewModel_MultiSlotMuteRequested(object? sender, MultiSlotPlayEventArgs e)
        {
            Dispatcher.InvokeAsync(() =>
            {
                var wv = GetMultiWebView(e.SlotIndex);
                if (wv == null || !_isMultiWebViewInitialized[e.SlotIndex]) return;
                // Mute on a slot that has never played is ignored, not queued.
                try { if (wv.CoreWebView2 != null) wv.CoreWebView2.IsMuted = e.IsMuted; } catch { }
            });
        }

        /// <summary>Auto-scrolls the embedded ListBox to the latest chat message.</summary>
        private void EmbeddedChat_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // While the chat is paused the list keeps its scroll position so the reader is not
            // moved.
            if (_viewModel.EmbeddedChat.IsPaused) return;
            // Only appended or fully reset lists scroll; removals and moves leave the view where
            // it is.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add ||
                e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                if (EmbeddedChatListBox.Items.Count > 0)
                {
                    var items = EmbeddedChatListBox.Items;
                    // Scrolls to the last item as the ListBox shows it, which is the newest
                    // message.
                    EmbeddedChatListBox.ScrollIntoView(items[items.Count - 1]);
                }
            }
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Selecting the "exit" page is treated as a request to close the window, which runs
            // the normal closing path.
            if (e.PropertyName == nameof(MainViewModel.ActivePage) && _viewModel.ActivePage == "exit")
            {
                Close();
            }
        }

        private void ChannelList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Prevent double-click from triggering playback if user double-clicked the hover action buttons
            var source = e.OriginalSource as System.Windows.DependencyObject;
            if (source != null)
            {
                var parent = source;
                // Walks up the visual tree from the clicked element and stops at the row's
                // ListBoxItem. A button met before that row means the click came from a row
                // action, so playback is not started.
                while (parent != null && parent is not System.Windows.Controls.ListBoxItem)
                {
                    if (parent is System.Windows.Controls.Primitives.ButtonBase)
                    {
                        return;
                    }
                    parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
                }
            }

            // A double-click with no selected channel does nothing.
            if (_viewModel.SelectedChannel != null)
            {
                _viewModel.PlayChannelCommand.Execute(_viewModel.SelectedChannel.ChannelName);
            }
        }

        private void RestoreWindowBounds()
        {
            var cfg = _viewModel.Config;
            // The saved position is used only when it is non-negative and its rectangle overlaps
            // some screen's working area. Size is floored at 100 for this test, so Left 200, Top
            // 150, Width 50 is checked as 200,150 with width 100.
            if (cfg.WindowLeft >= 0 && cfg.WindowTop >= 0 &&
                System.Windows.Forms.Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(
                    new System.Drawing.Rectangle((int)cfg.WindowLeft, (int)cfg.WindowTop,
                        (int)Math.Max(100, cfg.WindowWidth), (int)Math.Max(100, cfg.WindowHeight)))))
            {
                Left = cfg.WindowLeft;
                Top = cfg.WindowTop;
            }
            // A saved size smaller than the XAML minimum is ignored and the default stays.
            if (cfg.WindowWidth >= MinWidth) Width = cfg.WindowWidth;
            if (cfg.WindowHeight >= MinHeight) Height = cfg.WindowHeight;

            if (cfg.StartMinimized)
            {
                WindowState = WindowState.Minimized;
                // Hiding drops the taskbar button, leaving only the tray icon to bring the window
                // back.
                if (cfg.MinimizeToTray) Hide();
            }
        }

        private void MainWindow_StateChanged(object? sender, EventArgs e)
        {
            // With MinimizeToTray on, a minimized window is hidden and can only be reached through
            // the tray.
            if (WindowState == WindowState.Minimized && _viewModel.Config.MinimizeToTray)
            {
                Hide();
            }
        }

        public void RestoreAndBringToFront()
        {
            // Show comes first because a hidden window cannot be restored or activated.
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
            // Setting Topmost on and then off lifts the window above others without keeping it
            // always on top.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Save window bounds
            var bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;
            // Empty or zero-sized bounds are not saved, so a bad value never overwrites good saved
            // bounds.
            if (!bounds.IsEmpty && bounds.Width > 0 && bounds.Height > 0)
            {
                _viewModel.Config.WindowLeft = bounds.Left;
                _viewModel.Config.WindowTop = bounds.Top;
                _viewModel.Config.WindowWidth = bounds.Width;
                _viewModel.Config.WindowHeight = bounds.Height;
            }
            // The view model stops before the web views and VLC host are disposed.
            _viewModel.Stop();
            _notifications.Dispose();
            
            // Dispose the web views and the hosted player window
            try { EmbeddedPlayer.Dispose(); } catch { }
            try { MultiWebView0.Dispose(); } catch { }
            try { MultiWebView1.Dispose(); } catch { }
            try { MultiWebView2.Dispose(); } catch { }
            try { MultiWebView3.Dispose(); } catch { }
            try { VlcHost.Dispose(); } catch { }

            // Ends the application explicitly rather than waiting for the last window to close.
            Application.Current.Shutdown();
        }

        // ==================== EVENT HANDLERS ====================

        private void BrowseStreamlink_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Streamlink|streamlink.exe|Tüm Dosyalar|*.*",
                Title = "Streamlink Yolunu Seçin"
            };
            if (dlg.ShowDialog() == true)
            {
                // Only the config value changes here; SaveSettings_Click persists it.
                _viewModel.Config.StreamlinkPath = dlg.FileName;
            }
        }

        private void BrowsePlayer_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Oynatıcı Yürütülebilir Dosyası|*.exe|Tüm Dosyalar|*.*",
                Title = "Oynatıcı (VLC/MPV) Yolunu Seçin"
            };
            if (dlg.ShowDialog() == true)
            {
                _viewModel.Config.PlayerPath = dlg.FileName;
            }
        }

        private void BrowseSound_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "WAV Ses Dosyası|*.wav|Tüm Dosyalar|*.*",
                Title = "Bildirim Ses Dosyasını (.wav) Seçin"
            };
            if (dlg.ShowDialog() == true)
            {
                _viewModel.Config.CustomSoundPath = dlg.FileName;
            }
        }

        private void ExportFavorites_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "JSON Yedek Dosyası (*.json)|*.json|CSV Tablo Dosyası (*.csv)|*.csv",
                FileName = $"TalroNor_Favoriler_{DateTime.Now:yyyyMMdd}.json",
                Title = "Favori Kanalları Dışa Aktar"
            };
            if (dlg.ShowDialog() == true)
            {
                _viewModel.ExportFavoritesToFile(dlg.FileName);
            }
        }

        private void ImportFavorites_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Desteklenen Dosyalar (*.json;*.csv)|*.json;*.csv|JSON (*.json)|*.json|CSV (*.csv)|*.csv",
                Title = "Favori Kanalları İçe Aktar"
            };
            if (dlg.ShowDialog() == true)
            {
                // Reading and merging the chosen file, JSON or CSV, is left to the view model.
                _viewModel.ImportFavoritesFromFile(dlg.FileName);
            }
        }

        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // Saves the config, confirms in the status bar and returns to the home page.
            _viewModel.SaveConfig();
            _viewModel.StatusMessage = "✔ Ayarlar kaydedildi ve uygulandı.";
            _viewModel.ActivePage = "home";
        }

        /// <summary>Hotkey command class to focus search box.</summary>
        private class RelayFocusCommand : System.Windows.Input.ICommand
        {
            private readonly MainWindow _win;
            public RelayFocusCommand(MainWindow win) => _win = win;
            /// <summary>
            /// Always executable, so the event below never needs raising and its accessors are
            /// empty.
            /// </summary>
            public bool CanExecute(object? parameter) => true;
            public void Execute(object? parameter)
            {
                // Switches to the home page first so the search box is on the visible page before
                // it takes focus.
                _win._viewModel.ActivePage = "home";
                // The box is looked up by name at run time; if none is found, only the page switch
                // happens.
                if (_win.FindName("SearchBox") is System.Windows.Controls.TextBox sb)
                {
                    sb.Focus();
                    sb.SelectAll();
                }
            }
            public event EventHandler? CanExecuteChanged
            {
                add { }
                remove { }
            }
        }
    }
}
