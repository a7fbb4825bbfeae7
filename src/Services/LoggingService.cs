/*
 * Appends timestamped lines to one log file per local day under local application data, shared
 * through the static Instance. A lock keeps writers from interleaving, and any write failure is
 * swallowed.
 */
using System.IO;
using System.Text;

namespace KickStreamHub.Services;

/// <summary>%LOCALAPPDATA%\TalroNor\Logs altına günlük log dosyası yazar.</summary>
public class LoggingService
{
    public static LoggingService Instance { get; } = new();

    private readonly object _lock = new();

    public string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalroNor", "Logs");

    public void Info(string message) => Write("INFO", message);

    /// <summary>
    /// The exception's ToString, including its stack trace, follows the message on a new line under
    /// the level HATA.
    /// </summary>
    public void Error(string message, Exception? ex) => Write("HATA", ex == null ? message : message + Environment.NewLine + ex);

    private void Write(string level, string message)
    {
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(LogDirectory);
                var file = Path.Combine(LogDirectory, $"talronor_{DateTime.Now:yyyyMMdd}.log");
                File.AppendAllText(file, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {level}: {message}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch
        {
            // Log yazılamazsa uygulama yine de çalışmaya devam eder
        }
    }
}
