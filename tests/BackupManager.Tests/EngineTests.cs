using System.IO.Compression;
using BackupManager.Core.Compression;
using BackupManager.Core.Config;
using BackupManager.Core.DependencyInjection;
using BackupManager.Core.Engine;
using BackupManager.Core.History;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Monitoring;
using BackupManager.Core.Sql;
using BackupManager.SqlServerStandIn;
using BackupManager.StandIns;
using Microsoft.Extensions.DependencyInjection;

namespace BackupManager.Tests;

public class EngineTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory("bm-engine-").FullName;
    private readonly AppSettings _settings;
    private readonly ServiceProvider _services;

    public EngineTests()
    {
        SqlServerHelper.Factory = StandInSqlFactory.Instance;
        _settings = new AppSettings { BackupPath = Path.Combine(_dir, "backups") };
        // _settings is registered as the instance itself, so a test's later change to Security,
        // Compression or Share is what the engine reads.
        _services = new ServiceCollection().AddBackupManager(DesktopLogSource.Desktop)
            .AddSingleton(TestData.NewDatabase()).AddSingleton(_settings).BuildServiceProvider();
    }

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    private string Source()
    {
        // Creating src/sub also creates src, and src is returned. That makes src the archive root,
        // which is why the entries read src/a.txt and src/sub/b.bin.
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "src", "sub")).Parent!.FullName;
        File.WriteAllText(Path.Combine(folder, "a.txt"), "hello");
        File.WriteAllBytes(Path.Combine(folder, "sub", "b.bin"), new byte[5000]);
        return folder;
    }

    private static async Task<SqlConnectionSettings> NewSqlDatabaseAsync()
    {
        var db = new SqlConnectionSettings { Server = "srv-" + Guid.NewGuid().ToString("N"), Database = "Sales" };
        await new SqlServerHelper(db).ExecuteAsync("master", "CREATE DATABASE [Sales]", default);
        await new SqlServerHelper(db).ExecuteAsync(null, "INSERT INTO Orders VALUES (N'first')", default);
        return db;
    }

    private static async Task WaitFor(Func<bool> condition)
    {
        // Polls every 100 ms for at most 600 rounds, about a minute. It then asserts once more, so
        // a timeout fails the test instead of hanging it.
        for (var i = 0; i < 600 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact]
    public async Task A_folder_job_archives_into_the_backup_path_records_its_run_and_applies_retention()
    {
        Directory.CreateDirectory(_settings.BackupPath);
        // Two Docs archives and one from another job are seeded. The Other archive must survive,
        // because retention acts only on this job's files.
        foreach (var old in new[] { "Docs_20200101_000000.zip", "Docs_20200102_000000.zip", "Other_20200101_000000.zip" })
            File.WriteAllText(Path.Combine(_settings.BackupPath, old), "x");
        // KeepLastFiles = 2 over the two old Docs archives plus the new one removes only
        // Docs_20200101_000000.zip. That one deletion is the 1 in RetentionDeletedFiles below.
        var job = new BackupJob { Name = "Docs", SourceFolder = Source(), Retention = { Enabled = true, KeepLastFiles = 2 } };

        var result = await Get<JobRunner>().RunAsync(job);

        Assert.True(result.Success, result.Message);
        var left = Directory.GetFiles(_settings.BackupPath).Select(Path.GetFileName).Order().ToList();
        // Filtering on 2020 separates the seeded names from the new archive, whose name carries
        // the current timestamp.
        Assert.Equal(new[] { "Docs_20200102_000000.zip", "Other_20200101_000000.zip" }, left.Where(f => f!.Contains("2020")));
        var archive = Path.Combine(_settings.BackupPath, left.Single(f => !f!.Contains("2020"))!);
        using (var zip = ZipFile.OpenRead(archive))
            Assert.Equal(new[] { "src/a.txt", "src/sub/b.bin" }, zip.Entries.Select(e => e.FullName).Order());
        var record = Assert.Single(Get<HistoryStore>().GetLatest(10));
        Assert.True(record.Success && record.CompressionSuccess);
        Assert.Equal((archive, 1), (record.FilePath, record.RetentionDeletedFiles));
        Assert.Equal(RunState.Succeeded, Assert.Single(Get<RunStatusStore>().GetRecent(TimeSpan.FromHours(1))).State);
    }

    [Fact]
    public async Task A_database_job_backs_up_through_the_stand_in_and_its_encrypted_archive_reads_back()
    {
        var db = await NewSqlDatabaseAsync();
        Assert.False((await new SqlServerHelper(new SqlConnectionSettings { Server = db.Server, Database = "Nope" }).TestConnectionDetailedAsync()).ok);
        Assert.True((await new SqlServerHelper(db).TestConnectionDetailedAsync()).ok);
        // Encryption makes the archive end in .zip.enc. DeleteBakAfterZip below leaves that
        // archive as the only file in the backup path.
        _settings.Security = new SecuritySettings { EncryptEnabled = true, Password = "s3cret" };
        var job = new BackupJob
        {
            Name = "Sales db", JobType = JobType.Database, Database = db, ShrinkLogBeforeBackup = true, Retention = { DeleteBakAfterZip = true },
            BeforeScript = new SqlScript { Enabled = true, CommandText = "INSERT INTO Orders VALUES (N'before')" },
        };

        var result = await Get<JobRunner>().RunAsync(job);

        Assert.True(result.Success, result.Message);
        var file = Assert.Single(Directory.GetFiles(_settings.BackupPath));
        Assert.EndsWith("_Full.zip.enc", file);
        var bak = Assert.Single(await Get<ArchiveService>().ExtractAsync(new[] { file }, null, Path.Combine(_dir, "out"), default));
        await using var connection = await new SqlServerHelper(db).OpenAsync("master", default);
        await using var command = connection.CreateCommand();
        command.CommandText = $"RESTORE HEADERONLY FROM DISK = N'{bak}'";
        await using var reader = await command.ExecuteReaderAsync();
        Assert.True(await reader.ReadAsync());
        // In RESTORE HEADERONLY output, BackupType 1 is a full database backup.
        Assert.Equal(("Sales", 1, 2m), (reader["DatabaseName"], reader["BackupType"], reader["LastLSN"]));
    }

    [Fact]
    public async Task A_password_protected_7z_archive_is_split_into_parts_that_read_back_only_with_the_password()
    {
        _settings.Compression = new CompressionSettings { Format = "7z", Level = 1, PasswordProtected = true, Password = "pw", SplitEnabled = true, SplitThresholdMb = 1, SplitPartSizeMb = 1 };
        var source = Path.Combine(_dir, "big.bin");
        // 2,500,000 random bytes over all 256 values barely compress. Above the 1 MB threshold,
        // the 7z output therefore spills into three 1 MB volumes, .001 to .003.
        File.WriteAllBytes(source, Random.Shared.GetItems<byte>(Enumerable.Range(0, 256).Select(i => (byte)i).ToArray(), 2_500_000));
        var archive = Get<ArchiveService>();

        var parts = await archive.CreateAsync(source, Path.Combine(_dir, "arc"), "big", null, default);

        Assert.Equal(new[] { "big.7z.001", "big.7z.002", "big.7z.003" }, parts.Select(Path.GetFileName));
        await Assert.ThrowsAsync<IOException>(() => archive.ExtractAsync(parts, "wrong", Path.Combine(_dir, "bad"), default));
        var files = await archive.ExtractAsync(parts, "pw", Path.Combine(_dir, "good"), default);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Assert.Single(files)));
    }

    [Fact]
    public async Task A_cancel_command_ends_a_run_as_cancelled()
    {
        // The five-minute WAITFOR in the before-script keeps the run active long enough to be seen
        // and cancelled.
        var job = new BackupJob
        {
            Name = "Slow", JobType = JobType.Database, Database = await NewSqlDatabaseAsync(),
            BeforeScript = new SqlScript { Enabled = true, CommandText = "WAITFOR DELAY '00:05:00'" },
        };
        var runs = Get<RunStatusStore>();
        // Task.Run lets the test poll the run-status store while the job is still blocked in its
        // script.
        var running = Task.Run(() => Get<JobRunner>().RunAsync(job));
        await WaitFor(() => runs.GetActiveRuns().Count == 1);
        runs.SendCommand(runs.GetActiveRuns()[0].RunId, RunCommand.Cancel);

        // The 60-second bound turns an ignored cancel into a TimeoutException instead of a
        // five-minute wait.
        var result = await running.WaitAsync(TimeSpan.FromSeconds(60));

        Assert.Equal((false, "CANCELLED"), (result.Success, result.ErrorStage));
        Assert.Equal(RunState.Cancelled, Assert.Single(runs.GetRecent(TimeSpan.FromHours(1))).State);
        Assert.Equal("CANCELLED", Assert.Single(Get<HistoryStore>().GetLatest(10)).ErrorStage);
    }

    [Fact]
    public async Task A_failing_step_is_retried_then_recorded_as_failed_with_its_stage()
    {
        var runner = Get<JobRunner>();
        // With a one-second delay, three attempts on a missing folder give two waits, which the
        // Duration check below relies on.
        runner.RetryDelay = TimeSpan.FromSeconds(1);
        var missing = Path.Combine(_dir, "missing");
        var job = new BackupJob { Name = "Gone", SourceFolder = missing, RetryOnFailure = true, MaxRetryAttempts = 3 };

        var result = await runner.RunAsync(job);

        Assert.Equal((false, "BACKUP"), (result.Success, result.ErrorStage));
        var record = Assert.Single(Get<HistoryStore>().GetLatest(10));
        Assert.Equal(("BACKUP", false), (record.ErrorStage, record.Success));
        Assert.Contains(missing, record.Message);
        Assert.True(record.Duration > TimeSpan.FromSeconds(1.5), "two waits of a second between three attempts");
    }

    [Fact]
    public async Task A_run_uploads_its_archive_to_the_share_and_reports_the_backup_and_the_upload()
    {
        await using var hook = StandInServer.Start("webhook");
        var share = Directory.CreateDirectory(Path.Combine(_dir, "share")).FullName;
        _settings.Share = new ShareSettings { Enabled = true, Path = share };
        _settings.Notifications.Enabled = true;
        _settings.Notifications.Webhook = new() { Enabled = true, Url = hook.BaseUrl + "/hooks/backup" };
        // The settings are also written to the app database, not only held in the registered
        // instance.
        new SettingsStore(Get<AppDatabase>()).SaveStrict(_settings);
        var job = new BackupJob { Name = "Docs", SourceFolder = Source(), UploadAfterBackup = true, DeleteLocalAfterUpload = true };

        var result = await Get<JobRunner>().RunAsync(job);

        Assert.True(result.Success, result.Message);
        Assert.Single(Directory.GetFiles(Path.Combine(share, "Docs"), "Docs_*.zip"));
        // DeleteLocalAfterUpload leaves the local backup folder empty once the upload succeeds.
        Assert.Empty(Directory.GetFiles(_settings.BackupPath));
        var record = Assert.Single(Get<HistoryStore>().GetLatest(10));
        Assert.True(record.Uploaded && record.UploadSuccess);
        // Two posts are expected: one report for the backup and one for the upload.
        Assert.Equal(2, Directory.GetFiles(hook.DataDir, "*.json").Length);
    }

    [Fact]
    public async Task Remote_retention_keeps_every_part_of_the_newest_split_set()
    {
        var share = Directory.CreateDirectory(Path.Combine(_dir, "share")).FullName;
        _settings.Share = new ShareSettings { Enabled = true, Path = share };
        _settings.Compression = new CompressionSettings { SplitEnabled = true, SplitThresholdMb = 1, SplitPartSizeMb = 1 };
        var source = Directory.CreateDirectory(Path.Combine(_dir, "big")).FullName;
        // 3,000,000 random bytes over the 1 MB threshold give three parts per run.
        File.WriteAllBytes(Path.Combine(source, "big.bin"), Random.Shared.GetItems<byte>(Enumerable.Range(0, 256).Select(i => (byte)i).ToArray(), 3_000_000));
        var job = new BackupJob { Name = "Big", SourceFolder = source, UploadAfterBackup = true, RemoteRetention = { Enabled = true, KeepLastFiles = 1 } };

        Assert.True((await Get<JobRunner>().RunAsync(job)).Success);
        // The pause of over a second makes the second run's timestamped name differ from the
        // first's, since names are stamped to the second.
        await Task.Delay(1100);
        var result = await Get<JobRunner>().RunAsync(job);

        Assert.True(result.Success, result.Message);
        // The stem is the archive name up to its first dot, which every part of the newest set
        // shares.
        var stem = Path.GetFileName(Get<HistoryStore>().GetLatest(1)[0].FilePath!).Split('.')[0];
        var parts = Directory.GetFiles(_settings.BackupPath, stem + ".*").Select(Path.GetFileName).Order().ToList();
        Assert.Equal(3, parts.Count);
        // KeepLastFiles = 1 on the share must remove the whole first set and keep all three parts
        // of the second, not just its last part.
        Assert.Equal(parts, Directory.GetFiles(Path.Combine(share, "Big")).Select(Path.GetFileName).Order());
    }
}
