namespace BackupManager.Core.Models;

/// <summary>Capacity of one storage target, or why it could not be read.</summary>
public class StorageStatusInfo
{
    public bool IsError { get; set; }
    public string? ErrorMessage { get; set; }
    public bool HasCapacity { get; set; }
    public long TotalBytes { get; set; }
    public long UsedBytes { get; set; }
    public long FreeBytes { get; set; }
    public double UsedPercent { get; set; }
    public string? Note { get; set; }
}

public enum StorageTargetKind
{
    Ftp,
    Share,
    PrivateCloud,
    GoogleDrive
}
