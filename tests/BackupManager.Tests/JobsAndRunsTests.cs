/*
 * Checks job scheduling, job storage, live-run tracking and run history. Each test works on a
 * fresh database from TestData.NewDatabase. ScheduleCalculator is tested with a fixed clock.
 * JobStore gets a full add, update, read and delete round trip. RunStatusStore is tested for its
 * recency window, its staleness timeout and its read-once command mailbox, and HistoryStore for
 * its ordering and its day and month counts. The run-store tests depend on real elapsed time
 * through Thread.Sleep, so each window sits well clear of the sleep on either side.
 */
using BackupManager.Core.Config;
using BackupManager.Core.Engine;
using BackupManager.Core.History;
using BackupManager.Core.Models;
using BackupManager.Core.Monitoring;

namespace BackupManager.Tests;

public class ScheduleCalculatorTests
{
    [Fact]
    public void Next_run_follows_each_schedule_type_and_re_enabling_skips_a_missed_run()
    {
        var now = new DateTime(2025, 3, 5, 10, 0, 0); // a Wednesday
        // Builds a job with a 90-minute interval and the given hour and weekday, then asks for its
        // next run after the fixed Wednesday 10:00. Each schedule type reads only the fields it
        // needs.
        DateTime? Next(ScheduleType type, int hour = 0, DayOfWeek? day = null) => ScheduleCalculator.CalculateNextRun(
            new BackupJob { ScheduleType = type, IntervalMinutes = 90, DailyTime = TimeSpan.FromHours(hour), WeeklyDay = day }, now);

        Assert.Null(Next(ScheduleType.Manual));
        Assert.Equal(now.AddMinutes(90), Next(ScheduleType.Interval));
        // 22:00 is still ahead of 10:00, so the run stays on 5 March. 09:00 has already passed, so
        // it moves to 6 March.
        Assert.Equal(new DateTime(2025, 3, 5, 22, 0, 0), Next(ScheduleType.Daily, 22));
        Assert.Equal(new DateTime(2025, 3, 6, 9, 0, 0), Next(ScheduleType.Daily, 9));
        // Friday is two days after Wednesday, which gives 7 March. The same weekday at an hour
        // already passed skips a full week, to 12 March.
        Assert.Equal(new DateTime(2025, 3, 7, 9, 0, 0), Next(ScheduleType.Weekly, 9, DayOfWeek.Friday));
        Assert.Equal(new DateTime(2025, 3, 12, 9, 0, 0), Next(ScheduleType.Weekly, 9, DayOfWeek.Wednesday));

        // A NextRun two days in the past is dropped when the job is re-enabled. The next run is
        // counted from now instead, giving now plus 30 minutes.
        var job = new BackupJob { ScheduleType = ScheduleType.Interval, IntervalMinutes = 30, NextRun = now.AddDays(-2) };
        Assert.Equal(now.AddMinutes(30), ScheduleCalculator.NextRunOnEnable(job, now));
        // A NextRun still in the future is kept as it is.
        job.NextRun = now.AddMinutes(5);
        Assert.Equal(now.AddMinutes(5), ScheduleCalculator.NextRunOnEnable(job, now));
    }
}

public class JobStoreTests
{
    [Fact]
    public async Task A_job_survives_the_store_with_its_sub_objects()
    {
        var store = new JobStore(TestData.NewDatabase());
        var job = new BackupJob
        {
            Name = "Sales", JobType = JobType.Database, ScheduleType = ScheduleType.Weekly, WeeklyDay = DayOfWeek.Friday,
            DailyTime = new TimeSpan(23, 30, 0), AllowedUploadDestinations = new() { RemoteDestination.Ftp },
            BeforeScript = new SqlScript { Enabled = true, Name = "BeforeBackup", CommandText = "SELECT 1" },
        };
        job.Database.Server = "sql1";
        job.Retention.MaxFolderSizeGB = 5;
        job.RemoteRetention.KeepLastFiles = 4;
        await store.AddAsync(job);
        // The second job makes the read pick the first by Id, and the delete must then leave
        // exactly this one behind.
        await store.AddAsync(new BackupJob { Name = "Docs" });
        // This change is made after AddAsync, so it comes back only if UpdateAsync writes the
        // nested Database object.
        job.Database.Database = "SalesDb";
        await store.UpdateAsync(job);

        var loaded = (await store.GetAllAsync()).Single(j => j.Id == job.Id);
        // The 5L literal is needed because MaxFolderSizeGB compares as a long inside the tuple.
        Assert.Equal(("sql1", "SalesDb", 5L, 4), (loaded.Database.Server, loaded.Database.Database, loaded.Retention.MaxFolderSizeGB, loaded.RemoteRetention.KeepLastFiles));
        Assert.Equal((DayOfWeek.Friday, new TimeSpan(23, 30, 0)), (loaded.WeeklyDay!.Value, loaded.DailyTime!.Value));
        Assert.Equal("SELECT 1", loaded.BeforeScript!.CommandText);
        // AfterScript was never set, so it must come back as null rather than as an empty script.
        Assert.Null(loaded.AfterScript);
        Assert.Equal(new[] { RemoteDestination.Ftp }, loaded.AllowedUploadDestinations);

        await store.DeleteAsync(job.Id);
        Assert.Equal("Docs", Assert.Single(await store.GetAllAsync()).Name);
    }
}

public class RunStatusStoreTests
{
    /// <summary>
    /// Registers a run with a two-phase plan and returns the snapshot, so the caller can later End
    /// or Update that same run.
    /// </summary>
    private static RunSnapshot Begin(RunStatusStore store, string name)
    {
        var run = new RunSnapshot { JobName = name, Plan = new() { RunPhase.BackingUp, RunPhase.Copying } };
        store.Begin(run);
        return run;
    }

    [Fact]
    public void Recent_runs_are_the_active_ones_and_those_ended_within_the_window()
    {
        var store = new RunStatusStore(TestData.NewDatabase());
        Begin(store, "active");
        store.End(Begin(store, "old"), RunState.Succeeded, "done");
        // After 300 ms, the end of "old" falls outside the 200 ms window. "fresh" ends just before
        // the query.
        Thread.Sleep(300);
        store.End(Begin(store, "fresh"), RunState.Failed, "disk full");

        var recent = store.GetRecent(TimeSpan.FromMilliseconds(200));
        // "active" began before the sleep and is still listed, so a run that has not ended counts
        // whatever its age. Order() is used because the store's return order is not part of the
        // check.
        Assert.Equal(new[] { "active", "fresh" }, recent.Select(r => r.JobName).Order());
        var fresh = recent.Single(r => r.JobName == "fresh");
        Assert.Equal((false, "disk full", 2), (fresh.IsActive, fresh.Message, fresh.Plan!.Count));
        // A one-minute window covers all three runs, ended or not.
        Assert.Equal(3, store.GetRecent(TimeSpan.FromMinutes(1)).Count);
        Assert.Equal("active", Assert.Single(store.GetActiveRuns()).JobName);
    }

    [Fact]
    public void A_run_that_stops_updating_turns_stale_and_leaves_the_active_list()
    {
        // StaleAfter is cut to 200 ms so that the 300 ms sleep below makes the run stale.
        var store = new RunStatusStore(TestData.NewDatabase()) { StaleAfter = TimeSpan.FromMilliseconds(200) };
        var run = Begin(store, "job");
        Thread.Sleep(300);

        // A stale run is still reported, flagged IsStale, when the window is wide enough. It drops
        // out of the active list and out of a 100 ms window.
        Assert.True(Assert.Single(store.GetRecent(TimeSpan.FromMinutes(1))).IsStale);
        Assert.Empty(store.GetActiveRuns());
        Assert.Empty(store.GetRecent(TimeSpan.FromMilliseconds(100)));

        // Update refreshes the run, so it becomes active and not stale again.
        store.Update(run);
        Assert.False(Assert.Single(store.GetActiveRuns()).IsStale);
    }

    [Fact]
    public void A_command_sent_for_a_run_is_read_once_by_its_runner()
    {
        var store = new RunStatusStore(TestData.NewDatabase());
        var run = Begin(store, "job");
        var other = Begin(store, "other");
        Assert.Null(store.TakeCommand(run.RunId));

        store.SendCommand(run.RunId, RunCommand.Pause);
        // The Update between sending and taking shows that saving the runner's snapshot does not
        // wipe out a pending command.
        store.Update(run);
        Assert.Equal(RunCommand.Pause, store.TakeCommand(run.RunId));
        // The command is consumed by the first take, and it was sent only for run.RunId, so the
        // other run never sees it.
        Assert.Null(store.TakeCommand(run.RunId));
        Assert.Null(store.TakeCommand(other.RunId));
    }
}

public class HistoryStoreTests
{
    [Fact]
    public void History_comes_newest_first_and_counts_todays_and_this_months_runs()
    {
        var store = new HistoryStore(TestData.NewDatabase());
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        // Four start times: yesterday, midnight today, one tick before the first of this month (so
        // last month), and one minute past midnight.
        var starts = new[] { today.AddDays(-1), today, monthStart.AddTicks(-1), today.AddMinutes(1) };
        foreach (var start in starts)
        {
            // The ISO timestamp used as JobName keeps each entry distinct. Success is false only
            // for the midnight entry, which the counts ignore.
            store.Add(new BackupHistory { JobName = start.ToString("O"), StartTime = start, EndTime = start.AddMinutes(2), Success = start != today });
        }

        // Newest first, so the entry at 00:01 comes ahead of the one at midnight.
        Assert.Equal(new[] { today.AddMinutes(1), today }, store.GetLatest(2).Select(h => h.StartTime));
        Assert.Equal(TimeSpan.FromMinutes(2), store.GetLatest(1)[0].Duration);
        // Both of today's entries count. Yesterday falls in this month only when today is not the
        // 1st, and the last-month entry never counts. On the 1st this gives 2, otherwise 3.
        Assert.Equal(2, store.RunsToday());
        Assert.Equal(today.Day > 1 ? 3 : 2, store.RunsThisMonth());
    }
}
