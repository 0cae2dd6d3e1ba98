/*
 * Builds the service host over a per-test database and checks that its background worker picks up
 * due folder jobs and reads settings saved while it runs. Each test seeds settings and jobs
 * through the stores and starts the host. It then polls the job store until the first job returned
 * records a LastRun or about thirty seconds pass. Last, it stops the host and shuts the event log
 * before asserting on schedule, history and the zip files written.
 */
using BackupManager.Core.Config;
using BackupManager.Core.DependencyInjection;
using BackupManager.Core.Engine;
using BackupManager.Core.History;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BackupManager.Tests;

/// <summary>Shares the process-wide event log with SealedLogTests, so the two do not run at once.</summary>
[Collection("AppLog")]
public class ServiceTests
{
    [Fact]
    public async Task The_service_host_runs_a_due_folder_job_and_moves_its_next_run()
    {
        var dir = Directory.CreateTempSubdirectory("bm-service-").FullName;
        var db = TestData.NewDatabase();
        new SettingsStore(db).SaveStrict(new AppSettings { BackupPath = Path.Combine(dir, "backups") });
        var source = Directory.CreateDirectory(Path.Combine(dir, "src")).FullName;
        File.WriteAllText(Path.Combine(source, "a.txt"), "hello");
        var jobs = new JobStore(db);
        // The job's NextRun is one minute in the past, so the worker treats it as due on its first
        // check.
        var due = new BackupJob { Name = "Nightly", SourceFolder = source, ScheduleType = ScheduleType.Interval, IntervalMinutes = 60, NextRun = DateTime.Now.AddMinutes(-1) };
        await jobs.AddAsync(due);
        // The disabled job has the same overdue NextRun, so only its Enabled flag can keep it from
        // running.
        await jobs.AddAsync(new BackupJob { Name = "Off", Enabled = false, SourceFolder = source, ScheduleType = ScheduleType.Interval, NextRun = due.NextRun });

        using var host = ServiceHost(db);

        await host.StartAsync();
        // Up to 300 polls of 100 ms give the worker about 30 seconds; after that the assertions
        // run anyway and report the failure.
        for (var i = 0; i < 300 && (await jobs.GetAllAsync()).First().LastRun is null; i++) await Task.Delay(100);
        await host.StopAsync();
        AppLog.Shutdown();

        var job = (await jobs.GetAllAsync()).First();
        // A 60-minute interval puts NextRun about an hour after the run, so anything beyond 55
        // minutes from now shows it was moved forward and not left overdue.
        Assert.True(job.NextRun > DateTime.Now.AddMinutes(55));
        // A single history entry, for Nightly, shows that the disabled job with the same overdue
        // NextRun was not run.
        Assert.True(Assert.Single(new HistoryStore(db).GetLatest(10)).JobName == "Nightly");
        Assert.Single(Directory.GetFiles(Path.Combine(dir, "backups"), "Nightly_*.zip"));
    }

    [Fact]
    public async Task A_settings_save_reaches_the_running_service_s_next_run()
    {
        var dir = Directory.CreateTempSubdirectory("bm-service-").FullName;
        var db = TestData.NewDatabase();
        var store = new SettingsStore(db);
        store.SaveStrict(new AppSettings { BackupPath = Path.Combine(dir, "old") });
        var source = Directory.CreateDirectory(Path.Combine(dir, "src")).FullName;
        File.WriteAllText(Path.Combine(source, "a.txt"), "hello");
        using var host = ServiceHost(db);
        // The shorter poll is set before StartAsync, so the worker uses it from its first check.
        host.Services.GetRequiredService<JobHost>().PollInterval = TimeSpan.FromMilliseconds(200);
        await host.StartAsync();

        // The new path is saved after the host has started, so the worker must take the backup
        // path at run time and not keep the value it had at startup.
        store.SaveStrict(new AppSettings { BackupPath = Path.Combine(dir, "new") });
        await Task.Delay(500); // the job comes after the checks that began before the save
        var jobs = new JobStore(db);
        await jobs.AddAsync(new BackupJob { Name = "Nightly", SourceFolder = source, ScheduleType = ScheduleType.Interval, IntervalMinutes = 60, NextRun = DateTime.Now.AddMinutes(-1) });
        for (var i = 0; i < 300 && (await jobs.GetAllAsync()).First().LastRun is null; i++) await Task.Delay(100);
        await host.StopAsync();
        AppLog.Shutdown();

        Assert.Single(Directory.GetFiles(Path.Combine(dir, "new"), "Nightly_*.zip"));
        // The old folder never being created shows that nothing was written with the stale path.
        Assert.False(Directory.Exists(Path.Combine(dir, "old")));
    }

    /// <summary>The host as Program.Main builds it, with the test's database.</summary>
    private static IHost ServiceHost(AppDatabase db)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddWindowsService(options => options.ServiceName = "BackupManagerService");
        builder.Services.AddBackupManager(DesktopLogSource.BackupService);
        // The test's own database instance is registered as a singleton, so the host's services
        // and the test's stores work on the same database.
        builder.Services.AddSingleton(db);
        builder.Services.AddHostedService<BackupWorker>();
        return builder.Build();
    }
}
