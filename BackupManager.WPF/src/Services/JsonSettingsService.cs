/*
 * Implements ISettingsService over a SettingsStore built on the app database: Get loads a new copy
 * from the store on each call, and every save path ends by calling LoadInto on the live
 * AppSettings instance passed to the constructor.
 */
using System.Threading.Tasks;
using BackupManager.Core.Config;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Models;
using BackupManager.Core.Users;

namespace BackupManager.WPF.Services;

public class JsonSettingsService : ISettingsService
{
    private readonly SettingsStore _store;
    private readonly AppSettings _live;

    /// <summary>Each save is loaded back into the live copy that the Core services read.</summary>
    public JsonSettingsService(AppDatabase database, AppSettings live)
    {
        _store = new SettingsStore(database);
        _live = live;
    }

    public AppSettings Get() => _store.Load();

    public void Save(AppSettings settings)
    {
        _store.Save(settings);
        // Runs only after the store write returns, so a throwing Save leaves the live copy
        // untouched.
        _store.LoadInto(_live);
    }

    public void SaveStrict(AppSettings settings)
    {
        _store.SaveStrict(settings);
        _store.LoadInto(_live);
    }

    /// <summary>
    /// Runs synchronously on the caller's thread and returns an already completed task, so a
    /// failure throws from this call itself rather than through the task.
    /// </summary>
    public Task SaveAsync(AppSettings settings)
    {
        Save(settings);
        return Task.CompletedTask;
    }
}
