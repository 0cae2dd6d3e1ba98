using BackupManager.Core.Models;

namespace BackupManager.Core.VmBackup;

public enum HypervisorType
{
    Vmware,
    HyperV
}

/// <summary>How a VM is exported: straight from the running VM, or from a checkpoint (snapshot) taken for the export.</summary>
public enum VmBackupMode
{
    ExportOnly,
    CheckpointExport
}

/// <summary>The Hyper-V checkpoint type set before a checkpoint export (Hyper-V's own CheckpointType names).</summary>
public enum HyperVCheckpointMode
{
    Production,
    ProductionOnly,
    Standard
}

public enum VmScheduleKind
{
    Manual,
    Daily,
    Weekly,
    Monthly
}

public enum VmOperationKind
{
    Backup,
    Restore
}

/// <summary>A row of a VM store: kept as JSON under its id.</summary>
public interface IVmRecord
{
    string Id { get; set; }
}

/// <summary>A Hyper-V or VMware host; an empty <see cref="Host"/> on Hyper-V is this machine.</summary>
public class VmHost : IVmRecord
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public HypervisorType Type { get; set; }
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Username { get; set; } = "";
    public string PasswordEncrypted { get; set; } = "";
    public bool IgnoreSslErrors { get; set; }
    public bool? LastTestOk { get; set; }
    public string? LastError { get; set; }

    public string HostOrLocal => string.IsNullOrWhiteSpace(Host) ? "local" : Host;

    public bool IsLocalHyperV => Type == HypervisorType.HyperV && (string.IsNullOrWhiteSpace(Host) ||
        Host is "." or "localhost" or "127.0.0.1" || Host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase));
}

/// <summary>A VM as its host lists it.</summary>
public class VmInfo
{
    public string Id { get; set; } = "";
    public string HostId { get; set; } = "";
    public string Name { get; set; } = "";
    public HypervisorType Type { get; set; }
    public string PowerState { get; set; } = "";
    public bool IsPoweredOn { get; set; }
    public string GuestOs { get; set; } = "";
    public long DisksBytes { get; set; }
    public DateTime? LastBackupUtc { get; set; }
}

/// <summary>When a VM job runs, in local time.</summary>
public class VmSchedule
{
    public VmScheduleKind Kind { get; set; }
    public int Hour { get; set; }
    public int Minute { get; set; }
    public DayOfWeek DayOfWeek { get; set; }
    public int DayOfMonth { get; set; } = 1;
}

public class VmBackupJob : IVmRecord
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string HostId { get; set; } = "";
    public string VmId { get; set; } = "";
    public string VmName { get; set; } = "";
    public HypervisorType Type { get; set; }
    /// <summary>Null: the settings' backup folder, under "VM".</summary>
    public string? DestinationPath { get; set; }
    public int RetentionCount { get; set; } = 3;
    public bool VerifyAfterBackup { get; set; }
    public bool Quiesce { get; set; }
    public bool PreferProductionCheckpoint { get; set; } = true;
    public bool IncludeMemory { get; set; }
    public VmBackupMode Mode { get; set; }
    public HyperVCheckpointMode CheckpointMode { get; set; }
    public VmSchedule Schedule { get; set; } = new();
    public bool ArchiveAfterExport { get; set; }
    public bool DeleteExportAfterArchive { get; set; }
    /// <summary>Null: every enabled destination; empty: archive only.</summary>
    public List<RemoteDestination>? UploadTargets { get; set; }
    public bool Enabled { get; set; } = true;
    public DateTime? LastRunUtc { get; set; }
    public string? LastResult { get; set; }
}

public class VmRestoreRequest
{
    public string HostId { get; set; } = "";
    /// <summary>Null: the host the backup came from.</summary>
    public string? TargetHostId { get; set; }
    public string BackupPath { get; set; } = "";
    public string? NewName { get; set; }
    public string? Datastore { get; set; }
    public string? VmPath { get; set; }
    public bool OverwriteExisting { get; set; }
    public bool GenerateNewId { get; set; }
    public bool PowerOnAfterRestore { get; set; }
}

/// <summary>One backup or restore as the history shows it; <see cref="Status"/> is Running, Succeeded, Failed or Interrupted.</summary>
public class VmOperation : IVmRecord
{
    public string Id { get; set; } = "";
    public Guid RunId { get; set; }
    public string HostId { get; set; } = "";
    public string? JobId { get; set; }
    public string VmName { get; set; } = "";
    public VmOperationKind Kind { get; set; }
    public HypervisorType Type { get; set; }
    public DateTime StartTime { get; set; }
    public TimeSpan? Duration { get; set; }
    public long Bytes { get; set; }
    public double SpeedMBps { get; set; }
    public string Status { get; set; } = "Running";
    public string? Error { get; set; }
    public string? BackupPath { get; set; }
}

public record VmResult(bool Success, string? Error, string? BackupPath = null);
