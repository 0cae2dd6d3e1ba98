using BackupManager.Core.Models;

namespace BackupManager.Core.Interfaces;

public interface ISettingsService
{
    /// <summary>A freshly loaded copy that the caller may edit.</summary>
    AppSettings Get();

    /// <summary>Saves; a failed write is logged, not thrown.</summary>
    void Save(AppSettings settings);

    /// <summary>Saves and throws when the write fails.</summary>
    void SaveStrict(AppSettings settings);

    Task SaveAsync(AppSettings settings);
}
