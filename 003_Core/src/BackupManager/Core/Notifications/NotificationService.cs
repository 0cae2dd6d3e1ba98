using BackupManager.Core.Models;
using BackupManager.Core.Transfer;

namespace BackupManager.Core.Notifications;

/// <summary>Sends the backup and upload reports to every enabled channel.</summary>
public class NotificationService
{
    /// <summary>After a backup run; does nothing when notifications are off.</summary>
    public Task SendBackupReportAsync(BackupHistory run, CancellationToken ct = default) => throw new NotImplementedException();

    /// <summary>After the uploads of a run; does nothing when notifications are off.</summary>
    public Task SendUploadReportAsync(BackupHistory run, IReadOnlyList<UploadResult> uploads, CancellationToken ct = default) =>
        throw new NotImplementedException();
}
