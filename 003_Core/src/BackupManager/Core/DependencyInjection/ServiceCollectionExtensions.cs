using BackupManager.Core.Config;
using BackupManager.Core.History;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Licensing;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Monitoring;
using BackupManager.Core.Panel;
using BackupManager.Core.Storage;
using BackupManager.Core.Transfer;
using BackupManager.Core.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BackupManager.Core.DependencyInjection;

public static class ServiceCollectionExtensions
{
    /// <summary>Registers the Core services that the service and the desktop app share.</summary>
    public static IServiceCollection AddBackupManager(this IServiceCollection services, DesktopLogSource source)
    {
        AppLog.Source = source;
        services.AddSingleton<AppDatabase>();
        // The live settings: loaded once at start, kept in step by the services that save them.
        services.AddSingleton(sp =>
        {
            var settings = new SettingsStore(sp.GetRequiredService<AppDatabase>()).Load();
            AppLogger.Configure(settings.EnableLogging, settings.LogLevel);
            return settings;
        });
        services.AddSingleton<LicenseService>();
        services.AddSingleton<UserService>();
        services.AddSingleton<CurrentUserContext>();
        services.AddSingleton<IJobStore, JobStore>();
        services.AddSingleton<HistoryStore>();
        services.AddSingleton<RunStatusStore>();
        services.TryAddSingleton<PanelApiClient>();
        services.AddSingleton<StorageInfoService>();
        services.AddSingleton<RemoteUploadService>();
        return services;
    }
}
