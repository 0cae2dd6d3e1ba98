using BackupManager.Core.Localization;
using BackupManager.Core.Models;
using BackupManager.Core.Sql;
using BackupManager.Licensing;

namespace BackupManager.Core.Licensing;

/// <summary>
/// The licence rules. Each caller decides what a missing licence means for it and passes a licence
/// only when it has one; a refusal's reason is shown to the user.
/// </summary>
public static class LicenseEnforcement
{
    /// <summary><paramref name="currentJobCount"/> is the number of jobs before the new one.</summary>
    public static bool CanCreateJob(LicenseInfo license, int currentJobCount, out string? message) =>
        Check(currentJobCount < license.MaxJobs, Loc.F("licensing.max_jobs", license.MaxJobs), out message);

    public static bool IsJobTypeAllowed(LicenseInfo license, JobType type) =>
        license.AllowedJobTypes.HasFlag(type == JobType.Database ? LicensedJobTypes.Database : LicensedJobTypes.File);

    public static bool IsSqlBackupTypeAllowed(LicenseInfo license, SqlBackupType type) => license.AllowedSqlBackupTypes.HasFlag(type switch
    {
        SqlBackupType.Full => LicensedSqlBackupTypes.Full,
        SqlBackupType.Differential => LicensedSqlBackupTypes.Differential,
        _ => LicensedSqlBackupTypes.Log,
    });

    /// <summary>A restore to the end of the chain is always allowed; one to a point in time needs that feature.</summary>
    public static bool CanRestore(LicenseInfo license, RestorePlan plan, out string? reason) =>
        Check(plan.StopAt is null || license.PointInTimeRestoreEnabled, Loc.T("licensing.pitr_not_allowed"), out reason);

    /// <summary>VM backup needs a licence that includes it.</summary>
    public static bool CanUseVmBackup(LicenseInfo? license, out string? message) =>
        Check(license?.VmBackupEnabled == true, Loc.T(license is null ? "licensing.status_notactivated" : "licensing.vm_not_allowed"), out message);

    /// <summary><paramref name="activeUserCount"/> is the number of active accounts before the one being activated.</summary>
    public static bool CanActivateUser(LicenseInfo license, int activeUserCount, out string? reason) =>
        Check(activeUserCount < license.MaxUsers, Loc.F("licensing.max_users", license.MaxUsers), out reason);

    /// <summary>Runs-per-day and per-month limits; null or 0 and below is no limit.</summary>
    public static bool CanRunJob(LicenseInfo license, int runsToday, int runsThisMonth, out string? reason)
    {
        var day = license.MaxJobRunsPerDay ?? 0;
        var month = license.MaxJobRunsPerMonth ?? 0;
        if (day > 0 && runsToday >= day) return Check(false, Loc.F("licensing.runs_per_day", day), out reason);
        return Check(month <= 0 || runsThisMonth < month, Loc.F("licensing.runs_per_month", month), out reason);
    }

    /// <summary>The upload destinations switched on in the settings (FTP counts as SFTP when set so).</summary>
    public static IReadOnlyList<RemoteDestination> GetEnabledDestinations(AppSettings settings)
    {
        var list = new List<RemoteDestination>();
        if (settings.Ftp.Enabled) list.Add(settings.Ftp.UseSftp ? RemoteDestination.Sftp : RemoteDestination.Ftp);
        if (settings.Share.Enabled) list.Add(RemoteDestination.Share);
        if (settings.CompanyCloudUpload.Enabled) list.Add(RemoteDestination.CompanyCloud);
        if (settings.PrivateCloud?.Enabled == true) list.Add(RemoteDestination.PrivateCloud);
        if (settings.GoogleDrive?.Enabled == true) list.Add(RemoteDestination.GoogleDrive);
        return list;
    }

    /// <summary>
    /// FTP, SFTP and the share need their flag, the company cloud its cloud-upload right; the
    /// retention copy goes to the FTP server by FTP or SFTP. Private cloud and Google Drive carry
    /// no flag and count only towards the number of destinations.
    /// </summary>
    public static bool IsDestinationAllowed(LicenseInfo license, RemoteDestination destination)
    {
        var allowed = license.AllowedDestinationTypes;
        return destination switch
        {
            RemoteDestination.Ftp => allowed.HasFlag(LicensedDestinationTypes.Ftp),
            RemoteDestination.Sftp => allowed.HasFlag(LicensedDestinationTypes.Sftp),
            RemoteDestination.FtpRetention => (allowed & (LicensedDestinationTypes.Ftp | LicensedDestinationTypes.Sftp)) != 0,
            RemoteDestination.Share => allowed.HasFlag(LicensedDestinationTypes.NetworkShare),
            RemoteDestination.CompanyCloud => license.CloudUploadEnabled,
            _ => true,
        };
    }

    /// <summary>Checks the destinations a settings candidate switches on against the licence.</summary>
    public static bool ValidateDestinations(LicenseInfo license, AppSettings settings, out string? message)
    {
        var enabled = GetEnabledDestinations(settings);
        foreach (var destination in enabled.Where(d => !IsDestinationAllowed(license, d)))
            return Check(false, Loc.F("licensing.dest_not_allowed", Loc.T("licensing.dest_" + destination.ToString().ToLowerInvariant())), out message);
        return Check(enabled.Count <= license.MaxBackupDestinations, Loc.F("licensing.max_destinations", license.MaxBackupDestinations), out message);
    }

    private static bool Check(bool allowed, string refusal, out string? reason)
    {
        reason = allowed ? null : refusal;
        return allowed;
    }
}
