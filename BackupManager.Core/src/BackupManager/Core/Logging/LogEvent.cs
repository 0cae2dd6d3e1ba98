namespace BackupManager.Core.Logging;

/// <summary>One structured log event; each is one JSON line in a sealed *.bmlog file.</summary>
public class LogEvent
{
    public DateTime OccurredUtc { get; set; }
    /// <summary>"Information", "Warning" or "Critical".</summary>
    public string Level { get; set; } = "";
    /// <summary>Developer English.</summary>
    public string Message { get; set; } = "";
    public string? MessageFa { get; set; }
    public string Source { get; set; } = "";
    public string EventCode { get; set; } = "";
}
