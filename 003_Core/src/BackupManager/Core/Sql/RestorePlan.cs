namespace BackupManager.Core.Sql;

/// <summary>A chain of backups to restore. The restore issue completes it.</summary>
public class RestorePlan
{
    /// <summary>The point in time to stop at; null restores to the end of the chain.</summary>
    public DateTime? StopAt { get; set; }
}
