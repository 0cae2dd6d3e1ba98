/*
 * Tests restore planning from backup headers, then a full backup-and-restore round trip.
 * RestorePlannerTests give RestorePlanner.Build a made-up chain of full, differential and log
 * files with LSN ranges and finish times relative to T. They check which files are chosen for the
 * latest point, for points in time and for broken chains. SqlRestoreServiceTests set the static
 * SqlServerHelper.Factory to StandInSqlFactory.Instance and have JobRunner write a full and a log
 * backup as encrypted split 7z archives. The test then scans them back, plans a restore, and
 * restores under a new name and over the original.
 */
using BackupManager.Core.DependencyInjection;
using BackupManager.Core.Engine;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Sql;
using BackupManager.SqlServerStandIn;
using Microsoft.Extensions.DependencyInjection;

namespace BackupManager.Tests;

public class RestorePlannerTests
{
    private static readonly DateTime T = new(2025, 3, 1, 8, 0, 0);

    /// <summary>
    /// Names starting with "other" belong to database "Other", the rest to "Sales". The checkpoint
    /// equals the last LSN, and the finish time is T plus the given hours.
    /// </summary>
    private static RestoreBackupFile F(string name, RestoreFileKind kind, decimal first, decimal last, double hours, decimal diffBase = 0) => new()
    {
        FileName = name, FilePath = name, DatabaseName = name.StartsWith("other") ? "Other" : "Sales", Kind = kind,
        FirstLsn = first, LastLsn = last, CheckpointLsn = last, DifferentialBaseLsn = diffBase, FinishDate = T.AddHours(hours),
    };

    /// <summary>
    /// full0 ends at LSN 5 with diff0 based on it. full1 ends at 10 with diff1 based on it. Logs
    /// run 0–12, 12–18 and 18–20, and one full belongs to another database.
    /// </summary>
    private static List<RestoreBackupFile> Chain() => new()
    {
        F("full0", RestoreFileKind.Full, 0, 5, -2),
        F("diff0", RestoreFileKind.Differential, 0, 8, -1, diffBase: 5),
        F("full1", RestoreFileKind.Full, 0, 10, 0),
        F("log1", RestoreFileKind.Log, 0, 12, 1),
        F("diff1", RestoreFileKind.Differential, 0, 15, 2, diffBase: 10),
        F("log2", RestoreFileKind.Log, 12, 18, 3),
        F("log3", RestoreFileKind.Log, 18, 20, 4),
        F("other-full", RestoreFileKind.Full, 0, 30, 5),
    };

    private static string[] Names(RestorePlan plan) => plan.Steps.Select(s => s.FileName).ToArray();

    [Fact]
    public void The_latest_plan_takes_the_last_full_its_last_differential_and_the_logs_after_it()
    {
        // Takes the latest full (full1) and the latest differential based on it (diff1, LSN 15).
        // Then come the logs that reach past 15: log1 ends at 12 and is skipped, log2 spans 12–18,
        // and log3 follows. The lowercase "sales" still matches. RestorableUntil is log3's finish
        // time, T+4.
        var plan = RestorePlanner.Build(Chain(), "sales", null);
        Assert.True(plan.IsValid, plan.Message);
        Assert.Equal(new[] { "full1", "diff1", "log2", "log3" }, Names(plan));
        Assert.Equal(T.AddHours(4), plan.RestorableUntil);
        Assert.Null(plan.StopAt);
    }

    [Fact]
    public void A_point_in_time_stops_in_the_log_that_covers_it()
    {
        // T+3.5 falls inside log3, so the same four files are used. At T+1.5, diff1 finished later
        // (T+2) and is skipped, so full1 is followed by log1 and then log2, which covers the time.
        Assert.Equal(new[] { "full1", "diff1", "log2", "log3" }, Names(RestorePlanner.Build(Chain(), "Sales", T.AddHours(3.5))));
        var early = RestorePlanner.Build(Chain(), "Sales", T.AddHours(1.5));
        Assert.Equal(new[] { "full1", "log1", "log2" }, Names(early));
        Assert.Equal(T.AddHours(1.5), early.StopAt);
        // At T-0.5, full1 (finished at T) is too late, so full0 and diff0 are used. log1 spans LSN
        // 0–12 and covers diff0's end at 8.
        Assert.Equal(new[] { "full0", "diff0", "log1" }, Names(RestorePlanner.Build(Chain(), "Sales", T.AddHours(-0.5))));
    }

    [Fact]
    public void A_gap_in_the_log_chain_a_stop_beyond_the_backups_or_no_full_backup_makes_the_plan_invalid()
    {
        // Without log2, nothing covers LSNs 15 to 18 before log3 starts, so the plan is refused
        // with no steps and log3 named.
        var files = Chain().Where(f => f.FileName != "log2").ToList();
        var gap = RestorePlanner.Build(files, "Sales", null);
        Assert.False(gap.IsValid);
        Assert.Contains("log3", gap.Message);
        Assert.Empty(gap.Steps);
        // A stop at diff1's finish needs no logs, so the gap does not matter.
        Assert.Equal(new[] { "full1", "diff1" }, Names(RestorePlanner.Build(files, "Sales", T.AddHours(2))));

        // T+9 is later than the last Sales backup (T+4); the other database's full at T+5 does not
        // count. T-3 comes before the first full, at T-2.
        Assert.False(RestorePlanner.Build(Chain(), "Sales", T.AddHours(9)).IsValid);
        var none = RestorePlanner.Build(Chain(), "Sales", T.AddHours(-3));
        Assert.False(none.IsValid);
        Assert.False(string.IsNullOrWhiteSpace(none.Message));
    }
}

public class SqlRestoreServiceTests
{
    private static async Task<int> Rows(string server, string database) =>
        Convert.ToInt32(await new SqlServerHelper(new SqlConnectionSettings { Server = server, Database = database }).ExecuteAsync(null, "SELECT COUNT(*) FROM Orders", default));

    [Fact]
    public async Task An_engine_backup_is_scanned_from_its_encrypted_split_7z_and_restored_as_a_new_database_and_over_the_old_one()
    {
        // Replaces the static factory, which every SqlServerHelper created afterwards uses.
        SqlServerHelper.Factory = StandInSqlFactory.Instance;
        var folder = Path.Combine(Directory.CreateTempSubdirectory("bm-restore-").FullName, "backups");
        // A split threshold of 0 with 1 MB parts splits every archive. Archive password "pw" and
        // encryption password "s3cret" give files ending in .7z.001.enc.
        var settings = new AppSettings
        {
            BackupPath = folder,
            Compression = new CompressionSettings { Format = "7z", PasswordProtected = true, Password = "pw", SplitEnabled = true, SplitThresholdMb = 0, SplitPartSizeMb = 1 },
            Security = new SecuritySettings { EncryptEnabled = true, Password = "s3cret" },
        };
        using var services = new ServiceCollection().AddBackupManager(DesktopLogSource.Desktop)
            .AddSingleton(TestData.NewDatabase()).AddSingleton(settings).BuildServiceProvider();
        // A unique server name keeps this test's databases apart from any other run.
        var db = new SqlConnectionSettings { Server = "srv-" + Guid.NewGuid().ToString("N"), Database = "Sales" };
        var sql = new SqlServerHelper(db);
        await sql.ExecuteAsync("master", "CREATE DATABASE [Sales]", default);
        var job = new BackupJob { Name = "Sales", JobType = JobType.Database, Database = db, Retention = { DeleteBakAfterZip = true } };
        // One row goes in before each backup, so the log backup covers 2 rows. The "after" row is
        // in no backup.
        foreach (var type in new[] { SqlBackupType.Full, SqlBackupType.Log })
        {
            await sql.ExecuteAsync(null, "INSERT INTO Orders VALUES (N'x')", default);
            job.BackupType = type;
            var run = await services.GetRequiredService<JobRunner>().RunAsync(job);
            Assert.True(run.Success, run.Message);
        }
        await sql.ExecuteAsync(null, "INSERT INTO Orders VALUES (N'after')", default);
        Assert.All(Directory.GetFiles(folder), f => Assert.EndsWith(".7z.001.enc", f));

        var service = services.GetRequiredService<SqlRestoreService>();
        var progress = new Progress<string>();
        // The wrong archive password yields no files. ClearCache then drops the cache folder that
        // scanning keeps inside the backup folder, so the next scan starts afresh.
        Assert.Empty(await service.ScanFolderAsync(db, folder, "wrong", progress, default));
        SqlRestoreService.ClearCache(folder);
        var files = (await service.ScanFolderAsync(db, folder, "pw", progress, default)).ToList();
        Assert.Equal(new[] { RestoreFileKind.Full, RestoreFileKind.Log }, files.Select(f => f.Kind));
        var plan = RestorePlanner.Build(files, "Sales", null);
        Assert.True(plan.IsValid, plan.Message);

        // Restoring under a new name works once. The repeat fails because Sales_restored now
        // exists and overwrite is false.
        var asNew = await service.RestoreAsync(db, plan, "Sales_restored", false, null, progress, default);
        Assert.True(asNew.Success, asNew.Message);
        Assert.Equal(2, await Rows(db.Server, "Sales_restored"));
        Assert.False((await service.RestoreAsync(db, plan, "Sales_restored", false, null, progress, default)).Success);

        var safetyFolder = Path.Combine(folder, "_pre_restore");
        // Overwriting with a safety folder first backs up the current Sales. That copy has 3 rows,
        // including "after", and it scans without a password and restores as Sales_safety.
        var over = await service.RestoreAsync(db, plan, "Sales", true, safetyFolder, progress, default);
        Assert.True(over.Success, over.Message);
        Assert.Equal(2, await Rows(db.Server, "Sales"));
        var safetyPlan = RestorePlanner.Build(await service.ScanFolderAsync(db, safetyFolder, null, progress, default), "Sales", null);
        Assert.True((await service.RestoreAsync(db, safetyPlan, "Sales_safety", false, null, progress, default)).Success);
        Assert.Equal(3, await Rows(db.Server, "Sales_safety"));

        SqlRestoreService.ClearCache(folder);
        Assert.False(Directory.Exists(Path.Combine(folder, SqlRestoreService.CacheFolderName)));
    }
}
