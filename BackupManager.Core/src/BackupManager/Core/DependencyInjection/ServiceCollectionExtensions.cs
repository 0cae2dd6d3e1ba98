/*
 * Registers the shared Core services as singletons, so each container holds one instance of every
 * store, engine and scheduler. The log source is set at once. The settings are loaded from the
 * database only when first requested, and that one AppSettings object is then injected into every
 * service that takes it, so a reload into it is seen by all of them.
 */
using BackupManager.Core.Compression;
using BackupManager.Core.Config;
using BackupManager.Core.Engine;
using BackupManager.Core.History;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Licensing;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Monitoring;
using BackupManager.Core.Notifications;
using BackupManager.Core.Panel;
using BackupManager.Core.Sql;
using BackupManager.Core.Storage;
using BackupManager.Core.Transfer;
using BackupManager.Core.Users;
using BackupManager.Core.VmBackup;
using Microsoft.Extensions.DependencyInjection;

namespace BackupManager.Core.DependencyInjection;

public static class ServiceCollectionExtensions
{
    /// <summary>Registers the Core services that the service and the desktop app share.</summary>
    public static IServiceCollection AddBackupManager(this IServiceCollection services, DesktopLogSource source)
    {
        // Set while registering, before any service is built, so lines logged during construction
        // already carry the caller's source.
        AppLog.Source = source;
        services.AddSingleton<AppDatabase>();
        // The live settings: loaded at start; the service's JobHost reloads them into this copy at each check,
        // and the desktop's settings service after each save.
        services.AddSingleton(sp =>
        {
            // Runs on first resolve. AppDatabase is resolved first, so its first Open creates the
            // schema before settings are read. Logging is configured from the loaded values before
            // any service receives them.
            var settings = new SettingsStore(sp.GetRequiredService<AppDatabase>()).Load();
            AppLogger.Configure(settings.EnableLogging, settings.LogLevel);
            return settings;
        });
        services.AddSingleton<LicenseService>();
        services.AddSingleton<UserService>();
        services.AddSingleton<CurrentUserContext>();
        // JobHost asks for IJobStore and receives this JobStore.
        services.AddSingleton<IJobStore, JobStore>();
        services.AddSingleton<HistoryStore>();
        services.AddSingleton<RunStatusStore>();
        services.AddSingleton<PanelApiClient>();
        services.AddSingleton<NotificationConfigService>();
        services.AddSingleton<NotificationService>();
        services.AddSingleton<ArchiveService>();
        services.AddSingleton<SqlRestoreService>();
        services.AddSingleton<JobRunner>();
        services.AddSingleton<JobHost>();
        services.AddSingleton<StorageInfoService>();
        services.AddSingleton<RemoteUploadService>();
        services.AddSingleton<VmBackupRunner>();
        services.AddSingleton<VmBackupService>();
        services.AddSingleton<VmInventoryStore>();
        services.AddSingleton<VmBackupScheduler>();
        services.AddSingleton<VmInventoryRefresher>();
        return services;
    }
}
