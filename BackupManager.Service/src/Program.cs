/*
 * Builds the generic host and registers it as a Windows service named BackupManagerService. It
 * adds the shared BackupManager services and BackupWorker, applies the configured UI language, and
 * runs until shutdown, shutting down the app log afterwards.
 */
using BackupManager.Core;
using BackupManager.Core.DependencyInjection;
using BackupManager.Core.Localization;
using BackupManager.Core.Models;
using BackupManager.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

public class Program
{
    static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);

        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "BackupManagerService";
        });

        builder.Services.AddBackupManager(BackupManager.Core.Logging.DesktopLogSource.BackupService);

        // 主サービスを登録
        builder.Services.AddHostedService<BackupWorker>();

        var host = builder.Build();

        // Any failure while resolving AppSettings or applying its language is swallowed, so a bad
        // language setting never stops the service from starting.
        try { Loc.SetLanguage(host.Services.GetRequiredService<AppSettings>().Language); } catch { }

        try
        {
            host.Run();
        }
        finally
        {
            BackupManager.Core.Logging.AppLog.Shutdown();
        }
    }
}
