using BackupManager.Core.Models;

namespace BackupManager.Core.Interfaces;

/// <summary>The backup jobs, shared by the desktop app and the service.</summary>
public interface IJobStore
{
    Task<IEnumerable<BackupJob>> GetAllAsync();
    Task AddAsync(BackupJob job);
    Task UpdateAsync(BackupJob job);
    Task DeleteAsync(Guid id);
}
