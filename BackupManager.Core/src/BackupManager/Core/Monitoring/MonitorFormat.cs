using BackupManager.Core.Utils;

namespace BackupManager.Core.Monitoring;

/// <summary>The figures of a run card as text.</summary>
public static class MonitorFormat
{
    /// <summary>"mm:ss", or "h:mm:ss" from one hour on.</summary>
    public static string Duration(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        return span.TotalHours >= 1 ? $"{(int)span.TotalHours}:{span:mm\\:ss}" : span.ToString(@"mm\:ss");
    }

    public static string Size(long bytes) => FileSizeFormatter.Format(bytes);

    public static string Speed(double bytesPerSec) =>
        bytesPerSec > 0 ? FileSizeFormatter.Format((long)bytesPerSec) + "/s" : "—";

    public static string Eta(double? seconds) =>
        seconds is >= 0 and < 1e9 ? Duration(TimeSpan.FromSeconds(seconds.Value)) : "—";
}
