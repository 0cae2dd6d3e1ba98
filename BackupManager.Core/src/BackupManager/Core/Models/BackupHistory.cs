namespace BackupManager.Core.Models;

/// <summary>The record of one finished backup run. Times are local.</summary>
public class BackupHistory
{
    public string? JobName { get; set; }
    /// <summary>The database, or the folder of a folder job.</summary>
    public string? DatabaseName { get; set; }
    public bool Success { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public TimeSpan Duration => EndTime - StartTime;
    public string? FilePath { get; set; }
    public long FileSize { get; set; }
    public bool CompressionSuccess { get; set; }
    public bool Uploaded { get; set; }
    public bool UploadSuccess { get; set; }
    public int RetentionDeletedFiles { get; set; }
    public long RetentionFreedBytes { get; set; }
    public string? ErrorStage { get; set; }
    public string? Message { get; set; }
}
