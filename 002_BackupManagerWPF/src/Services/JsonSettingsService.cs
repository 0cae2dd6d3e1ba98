using System.Threading.Tasks;
using BackupManager.Core.Config;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Models;
using BackupManager.Core.Users;

namespace BackupManager.WPF.Services;

public class JsonSettingsService : ISettingsService
{
    private readonly SettingsStore _store;

    public JsonSettingsService(AppDatabase database)
    {
        _store = new SettingsStore(database);
    }

    public AppSettings Get() => _store.Load();
    public void Save(AppSettings settings) => _store.Save(settings);
    public void SaveStrict(AppSettings settings) => _store.SaveStrict(settings);

    /// <summary>
    /// This saves synchronously on the caller's thread. A save error is thrown directly, not
    /// through the returned task.
    /// </summary>
    public Task SaveAsync(AppSettings settings)
    {
        _store.Save(settings);
        return Task.CompletedTask;
    }
}
