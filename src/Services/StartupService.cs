/*
 * Turns starting with Windows on or off through a value in the current user's Run key, which holds
 * the quoted path of the running executable. Both reading and writing log errors instead of
 * throwing.
 */
using Microsoft.Win32;

namespace KickStreamHub.Services;

/// <summary>Windows açılışında çalıştırma kaydını (HKCU Run) yönetir.</summary>
public static class StartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "TalroNor";

    public static bool IsRunOnStartup()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            return key?.GetValue(ValueName) != null;
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Error("Başlangıç kaydı okunamadı.", ex);
            return false;
        }
    }

    public static void SetRunOnStartup(bool enable)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (enable)
                key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
            else
                key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Error("Başlangıç kaydı güncellenemedi.", ex);
        }
    }
}
