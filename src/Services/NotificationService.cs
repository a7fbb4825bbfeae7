/*
 * Owns the tray icon, its two-item menu and its balloon tips. Menu clicks and a double-click on
 * the icon become OpenRequested and ExitRequested events for the window to handle. The icon stays
 * hidden until Show is called, and Dispose hides it before releasing it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace KickStreamHub.Services;

/// <summary>Sistem tepsisi simgesi ve balon bildirimleri.</summary>
public class NotificationService : IDisposable
{
    private readonly NotifyIcon _notifyIcon;

    public event EventHandler? OpenRequested;
    public event EventHandler? ExitRequested;

    public NotificationService()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Aç", null, (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty));
        menu.Items.Add("Çıkış", null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));

        _notifyIcon = new NotifyIcon
        {
            Icon = LoadIcon(),
            Text = "TalroNor",
            ContextMenuStrip = menu
        };
        _notifyIcon.DoubleClick += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    private static Icon LoadIcon()
    {
        try
        {
            // Uses the icon embedded in the running executable and falls back to the generic
            // application icon when the path is unknown or extraction fails.
            if (Environment.ProcessPath != null && Icon.ExtractAssociatedIcon(Environment.ProcessPath) is { } icon)
                return icon;
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Error("Uygulama simgesi yüklenemedi.", ex);
        }
        return SystemIcons.Application;
    }

    public void Show() => _notifyIcon.Visible = true;

    public void ShowBalloon(string title, string text)
    {
        // Blank text becomes a single space because ShowBalloonTip rejects empty tip text. The tip
        // is requested for 5000 ms.
        _notifyIcon.ShowBalloonTip(5000, title, string.IsNullOrWhiteSpace(text) ? " " : text, ToolTipIcon.Info);
    }

    public void Dispose()
    {
        _notifyIcon.Visible = false;
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.Dispose();
    }
}
