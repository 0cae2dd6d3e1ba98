/*
 * Runs scheduled backup jobs in the background. Start launches one loop, and each pass reloads the
 * settings into the shared AppSettings and lists the jobs. It gives a next run time to enabled
 * non-manual jobs lacking one and starts those whose time has passed. Each started run waits for a
 * concurrency slot, runs through JobRunner, then writes the job's last and next run back. Claimed
 * job ids keep a job from starting again while its previous run is still going. Stop cancels
 * everything and waits for the loop and its runs.
 */
using BackupManager.Core.Config;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;

namespace BackupManager.Core.Engine;

/// <summary>The service's scheduler: runs the enabled jobs whose next run is due and moves their next run on.</summary>
public class JobHost
{
    private readonly IJobStore _jobs;
    private readonly JobRunner _runner;
    private readonly AppSettings _settings;
    private readonly SettingsStore _store;
    /// <summary>
    /// Ids of jobs with a run in progress, shared by the loop and the runs; Claim locks it.
    /// </summary>
    private readonly HashSet<Guid> _running = new();
    private CancellationTokenSource? _stop;
    private Task? _loop;

    public JobHost(IJobStore jobs, JobRunner runner, AppSettings settings, AppDatabase database)
    {
        (_jobs, _runner, _settings, _store) = (jobs, runner, settings, new SettingsStore(database));
    }

    /// <summary>How often the jobs are checked; null: every <see cref="AppSettings.SchedulerIntervalMinutes"/>.</summary>
    public TimeSpan? PollInterval { get; set; }

    public void Start()
    {
        // A second Start while the loop exists does nothing.
        if (_loop is not null) return;
        _stop = new CancellationTokenSource();
        _loop = Task.Run(() => LoopAsync(_stop.Token));
    }

    /// <summary>Stops checking and cancels the runs going on, waiting for them to end.</summary>
    public void Stop()
    {
        _stop?.Cancel();
        // Blocks the caller until the loop and every run it started have ended.
        _loop?.Wait();
        _loop = null;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        // The slot count is read once when the loop starts, so a later change to MaxConcurrentJobs
        // applies only after Stop and Start. Zero or less still allows one run.
        using var slots = new SemaphoreSlim(Math.Max(1, _settings.MaxConcurrentJobs));
        var runs = new List<Task>();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                _store.LoadInto(_settings);
                var now = DateTime.Now;
                foreach (var job in (await _jobs.GetAllAsync()).Where(j => j.Enabled && j.ScheduleType != ScheduleType.Manual))
                {
                    // A job with no next run only gets one calculated and saved here; it is not
                    // run in this pass.
                    if (job.NextRun is null)
                    {
                        job.NextRun = ScheduleCalculator.CalculateNextRun(job, now);
                        await _jobs.UpdateAsync(job);
                    }
                    else if (job.NextRun <= now && Claim(job.Id, true)) runs.Add(RunAsync(job, slots, ct));
                }
                // Finished runs are dropped, so the list keeps only the runs the loop must still
                // wait for at exit.
                runs.RemoveAll(t => t.IsCompleted);
            }
            catch (Exception ex) { AppLogger.Error("Scheduler check failed", ex); }
            // The interval is read again each pass and is never under one minute unless
            // PollInterval is set.
            try { await Task.Delay(PollInterval ?? TimeSpan.FromMinutes(Math.Max(1, _settings.SchedulerIntervalMinutes)), ct); }
            catch (OperationCanceledException) { break; }
        }
        // Runs already started share the cancelled token, so this waits for them to stop.
        await Task.WhenAll(runs);
    }

    private async Task RunAsync(BackupJob job, SemaphoreSlim slots, CancellationToken ct)
    {
        try
        {
            // Waiting for a slot can be cancelled; the OperationCanceledException it throws is
            // caught and ignored below.
            await slots.WaitAsync(ct);
            try { await _runner.RunAsync(job, ct); }
            finally { slots.Release(); }
            // The job is read again so edits saved during the run are kept, and only LastRun and
            // NextRun change. A job deleted in the meantime is not written back.
            var stored = (await _jobs.GetAllAsync()).FirstOrDefault(j => j.Id == job.Id);
            if (stored is null) return;
            stored.LastRun = DateTime.Now;
            stored.NextRun = ScheduleCalculator.CalculateNextRun(stored);
            await _jobs.UpdateAsync(stored);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLogger.Error($"Scheduled run of '{job.Name}' failed", ex); }
        finally { Claim(job.Id, false); }
    }

    private bool Claim(Guid id, bool take)
    {
        // Add and Remove report whether the set changed, so taking an id already held returns
        // false and the due job is skipped.
        lock (_running) return take ? _running.Add(id) : _running.Remove(id);
    }
}
