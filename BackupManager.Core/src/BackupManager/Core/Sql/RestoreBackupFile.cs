namespace BackupManager.Core.Sql;

public enum RestoreFileKind
{
    Full,
    Differential,
    Log,
}

/// <summary>One backup found by a scan, with the header fields the planner chains by.</summary>
public class RestoreBackupFile
{
    /// <summary>The .bak the server reads (extracted into the scan cache when it came from an archive).</summary>
    public string FilePath { get; set; } = "";
    /// <summary>The file as found in the folder (the archive's name for an extracted backup).</summary>
    public string FileName { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public RestoreFileKind Kind { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime FinishDate { get; set; }
    public decimal FirstLsn { get; set; }
    public decimal LastLsn { get; set; }
    public decimal CheckpointLsn { get; set; }
    public decimal DifferentialBaseLsn { get; set; }
}
