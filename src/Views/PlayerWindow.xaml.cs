/*
 * Shows a channel's live player page in a WebView2 control inside a WPF window. On load it creates
 * a WebView2 environment with its own user data folder, initialises the control, then navigates to
 * the channel's player page; any failure there shows an error box. Full-screen state lives in one
 * flag and is toggled from a button, the F and Escape keys, and the page's own full-screen
 * requests, all routed through SetFullScreen. Closing the window disposes the control.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;

namespace KickStreamHub.Views;

public partial class PlayerWindow : Window
{
    private readonly string _channelName;
    private bool _isFullScreen;
    private WindowState _previousState;

    public PlayerWindow(string channelName)
    {
        InitializeComponent();
        _channelName = channelName;
        Title = channelName.ToUpperInvariant() + " — Canlı Yayın (LD KickWatch)";
        ChannelTitleText.Text = channelName.ToUpperInvariant() + " — LD KickWatch Oynatıcı";
        Loaded += PlayerWindow_Loaded;
    }

    /// <summary>
    /// Runs on Loaded as an async void handler, so the whole setup sits in one try and reports
    /// errors in a message box rather than letting them escape.
    /// </summary>
    private async void PlayerWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // WebView2 kullanıcı verisini yazabilmek için bir klasör gerekir.
            // Bunu WebView'in tamamen oluşmasından önce veriyoruz.
            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LDKickWatch", "WebView2");
            Directory.CreateDirectory(userDataFolder);

            var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await WebView.EnsureCoreWebView2Async(env);

            // CoreWebView2 is null until the awaits above complete, so settings and the event
            // hookup must come after them.
            WebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            WebView.CoreWebView2.Settings.AreDevToolsEnabled = false;

            // Tarayıcı kendi tam ekran düğmesine basarsa çerçevesiz moda geç.
            WebView.CoreWebView2.ContainsFullScreenElementChanged += (_, _) =>
                SetFullScreen(WebView.CoreWebView2.ContainsFullScreenElement);

            // The channel name is lower-cased for the path, so a channel named Foo loads the page
            // for foo.
            string url = "https://player.kick.com/" + _channelName.ToLowerInvariant();
            WebView.Source = new Uri(url);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Oynatıcı başlatılamadı: " + ex.Message, "Hata",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SetFullScreen(bool enable)
    {
        // Returning when the state is unchanged stops a second enable call from overwriting
        // _previousState with Maximized.
        if (_isFullScreen == enable) return;
        _isFullScreen = enable;

        if (enable)
        {
            _previousState = WindowState;
            TopBar.Visibility = Visibility.Collapsed;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Resetting to Normal first forces a fresh maximise with the borderless style, even
            // when the window was already maximised.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
        else
        {
            TopBar.Visibility = Visibility.Visible;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            // Only a maximised previous state is restored as maximised; a minimised one comes back
            // as Normal.
            WindowState = _previousState == WindowState.Maximized
                ? WindowState.Maximized : WindowState.Normal;
        }
    }

    private void FullScreenBtn_Click(object sender, RoutedEventArgs e) => SetFullScreen(!_isFullScreen);

    private void ReloadBtn_Click(object sender, RoutedEventArgs e)
    {
        try { WebView.Reload(); } catch { }
    }

    private void MuteBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clicks before initialisation finishes do nothing, and the button label is updated
            // from the resulting mute state.
            if (WebView.CoreWebView2 != null)
            {
                WebView.CoreWebView2.IsMuted = !WebView.CoreWebView2.IsMuted;
                MuteBtn.Content = WebView.CoreWebView2.IsMuted ? "🔇 Sesi Aç" : "🔊 Sesi Kapat";
            }
        }
        catch { }
    }

    private void TopMostCheck_Changed(object sender, RoutedEventArgs e) =>
        Topmost = TopMostCheck.IsChecked ?? false;

    private void PlayerWindow_KeyDown(object sender, KeyEventArgs e)
    {
        // F toggles full screen in both directions, while Escape only leaves it and is ignored
        // otherwise.
        if (e.Key == Key.F) { SetFullScreen(!_isFullScreen); e.Handled = true; }
        else if (e.Key == Key.Escape && _isFullScreen) { SetFullScreen(false); e.Handled = true; }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Disposing the control when the window closes releases its browser resources; any error
        // during disposal is ignored.
        try { WebView.Dispose(); } catch { }
        base.OnClosed(e);
    }
}
