using BackupManager.Licensing;

namespace BackupManager.Core.Licensing;

public enum LicenseStatus
{
    NotActivated,
    Valid,
    Expired,
    HardwareMismatch,
    Invalid,
    Suspended,
    HeartbeatRequired
}

/// <summary>
/// The signed licence document: what the vendor issued for one machine, with its limits and
/// features. It is read only from an activation code whose signature checks out.
/// </summary>
public class LicenseInfo
{
    public string? LicenseKey { get; set; }
    public string? CustomerName { get; set; }
    public string? Edition { get; set; }
    /// <summary>The <see cref="LicenseService.CurrentHardwareId"/> of the machine it was issued for.</summary>
    public string? HardwareId { get; set; }
    public DateTime IssuedUtc { get; set; }
    /// <summary>Null for a lifetime licence.</summary>
    public DateTime? ExpiryUtc { get; set; }
    /// <summary>Set on a reissued document that suspends the licence.</summary>
    public bool Suspended { get; set; }
    /// <summary>When set, a document older than this many days must be replaced by a newer one from the panel.</summary>
    public int? HeartbeatDays { get; set; }
    public int MaxUsers { get; set; }
    public int MaxJobs { get; set; }
    public int MaxBackupDestinations { get; set; }
    /// <summary>Null or 0 and below: no limit.</summary>
    public int? MaxJobRunsPerDay { get; set; }
    public int? MaxJobRunsPerMonth { get; set; }
    public bool CloudUploadEnabled { get; set; }
    public int? CloudQuotaGB { get; set; }
    public LicensedJobTypes AllowedJobTypes { get; set; }
    public LicensedSqlBackupTypes AllowedSqlBackupTypes { get; set; }
    public LicensedDestinationTypes AllowedDestinationTypes { get; set; }
    public bool PointInTimeRestoreEnabled { get; set; }
    public bool VmBackupEnabled { get; set; }

    public bool IsLifetime => ExpiryUtc is null;

    /// <summary>Whole days left until expiry (0 once expired); null for a lifetime licence.</summary>
    public int? DaysRemaining => ExpiryUtc is { } e ? Math.Max(0, (int)Math.Ceiling((e - DateTime.UtcNow).TotalDays)) : null;
}

/// <summary>The licence state: <see cref="License"/> is null when nothing (trustworthy) is stored.</summary>
public class LicenseStatusInfo
{
    public LicenseStatus Status { get; set; }
    public bool IsValid { get; set; }
    public string Message { get; set; } = string.Empty;
    public LicenseInfo? License { get; set; }
}
