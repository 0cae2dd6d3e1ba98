using System.Globalization;
using BackupManager.Core.Utils;

namespace BackupManager.Core.Logging;

/// <summary>Plain-text diagnostic log, one file a day under <see cref="AppPaths.Logs"/>.</summary>
public static class AppLogger
{
    private static readonly string[] Levels = { "Debug", "Info", "Warning", "Error" };
    private static readonly object Gate = new();
    private static bool _enabled = true;
    private static int _minLevel = 1;

    /// <summary>Turns the log on or off and sets the lowest level written ("Debug", "Info", "Warning", "Error").</summary>
    public static void Configure(bool enabled, string level)
    {
        _enabled = enabled;
        var index = Array.FindIndex(Levels, l => string.Equals(l, level, StringComparison.OrdinalIgnoreCase));
        _minLevel = index < 0 ? 1 : index;
    }

    public static void Info(string message) => Write(1, message, null);

    public static void Error(string message, Exception? ex = null) => Write(3, message, ex);

    private static void Write(int level, string message, Exception? ex)
    {
        if (!_enabled || level < _minLevel) return;
        try
        {
            var line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}{4}",
                DateTime.Now, Levels[level], message, ex is null ? "" : Environment.NewLine, ex);
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.Logs);
                File.AppendAllText(Path.Combine(AppPaths.Logs, $"app-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
            }
        }
        catch
        {
            // Logging never breaks the caller.
        }
    }
}
