/*
 * Carries one backup job through a run and records the outcome. RunAsync checks the license
 * limits, publishes a RunSnapshot, and calls RunOnceAsync up to the allowed number of attempts.
 * Each attempt backs up a database to a .bak file or scans a folder, archives it through
 * ArchiveService, uploads it and applies retention. RunControl sits between the steps and the
 * status store: it publishes progress, blocks while paused, and turns a Cancel command into
 * cancellation of the token. Afterwards the history entry is saved, the run closed in the store
 * and notifications sent.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using BackupManager.Core.Compression;
using BackupManager.Core.History;
using BackupManager.Core.Licensing;
using BackupManager.Core.Localization;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Monitoring;
using BackupManager.Core.Notifications;
using BackupManager.Core.Sql;
using BackupManager.Core.Transfer;

namespace BackupManager.Core.Engine;

/// <summary>How a run ended; <see cref="ErrorStage"/> is "CANCELLED" for a cancelled run.</summary>
public record JobRunResult(bool Success, string? ErrorStage, string Message);

/// <summary>Runs one backup job: back up, compress, upload, apply retention, record and report.</summary>
public class JobRunner
{
    /// <summary>
    /// The ErrorStage RunAsync records for a cancelled run; it also tells a cancel from a failure
    /// when the run's final state is chosen.
    /// </summary>
    public const string Cancelled = "CANCELLED";
    private readonly AppSettings _settings;
    private readonly HistoryStore _history;
    private readonly RunStatusStore _runs;
    private readonly LicenseService _license;
    private readonly ArchiveService _archive;
    private readonly RemoteUploadService _uploads;
    private readonly NotificationService _notifications;

    public JobRunner(AppSettings settings, HistoryStore history, RunStatusStore runs, LicenseService license,
        ArchiveService archive, RemoteUploadService uploads, NotificationService notifications)
    {
        (_settings, _history, _runs, _license, _archive, _uploads, _notifications) = (settings, history, runs, license, archive, uploads, notifications);
    }

    /// <summary>The wait between a failed attempt and the next when the job retries.</summary>
    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(30);

    public async Task<JobRunResult> RunAsync(BackupJob job, CancellationToken ct = default)
    {
        var status = _license.GetStatus();
        // Limits apply only with a valid license. Without one, license stays null, no check is
        // made here, and every destination is allowed later.
        var license = status.IsValid ? status.License : null;
        // The checks run in order and stop at the first that fails, whose text becomes the reason:
        // run limits for today and this month, then job type, then, for database jobs only, the
        // SQL backup type.
        if (license is not null && !(LicenseEnforcement.CanRunJob(license, _history.RunsToday(), _history.RunsThisMonth(), out var reason)
            && Check(LicenseEnforcement.IsJobTypeAllowed(license, job.JobType), "jobs.type_not_licensed", out reason)
            && Check(job.JobType != JobType.Database || LicenseEnforcement.IsSqlBackupTypeAllowed(license, job.BackupType), "jobs.sql_type_not_licensed", out reason)))
        {
            AppLogger.Info($"Job '{job.Name}' not run: {reason}");
            return new JobRunResult(false, "LICENSE", reason ?? "");
        }

        var database = job.JobType == JobType.Database;
        var target = job.EffectiveBackupPath(_settings.BackupPath);
        // The plan lists the phases the run will show. A folder job with upload shows Preparing,
        // Scanning, Compressing, Copying, Cleanup; a database job shows BackingUp in place of
        // Scanning, and there is no Copying without upload.
        var run = new RunSnapshot
        {
            JobId = job.Id, JobName = job.Name, JobType = job.JobType, Target = target, CanPause = true,
            Plan = new List<RunPhase> { RunPhase.Preparing, database ? RunPhase.BackingUp : RunPhase.Scanning, RunPhase.Compressing }
                .Concat(job.UploadAfterBackup ? new[] { RunPhase.Copying } : Array.Empty<RunPhase>()).Append(RunPhase.Cleanup).ToList(),
        };
        _runs.Begin(run);
        var record = new BackupHistory { JobName = job.Name, DatabaseName = database ? job.Database.Database : job.SourceFolder, StartTime = DateTime.Now };
        var attempt = new Attempt();
        // Counts include the first try: MaxRetryAttempts 3 gives up to three tries, RetryDelay
        // apart, and 0 or less still gives one.
        var attempts = job.RetryOnFailure ? Math.Max(1, job.MaxRetryAttempts) : 1;
        using (var control = new RunControl(_runs, run, ct))
        {
            for (var n = 1; ; n++)
            {
                attempt = new Attempt();
                try
                {
                    await RunOnceAsync(job, target, license, record, control, attempt);
                    (record.Success, record.ErrorStage, record.Message) = (true, null, Loc.F("engine.done", record.FilePath));
                    break;
                }
                catch (Exception ex)
                {
                    // Files the failed attempt registered and that still exist, such as a .bak not
                    // yet archived, are removed so a retry starts clean.
                    foreach (var file in attempt.Created.Where(File.Exists)) File.Delete(file);
                    // Checked on the linked token, so both the caller's cancellation and a Cancel
                    // command stop retrying and record the run as cancelled rather than failed.
                    if (control.Token.IsCancellationRequested) { (record.ErrorStage, record.Message) = (Cancelled, Loc.T("engine.cancelled")); break; }
                    AppLogger.Error($"Job '{job.Name}' failed at {attempt.Stage} (attempt {n} of {attempts})", ex);
                    (record.ErrorStage, record.Message) = (attempt.Stage, n > 1 ? Loc.F("engine.failed_attempts", n, ex.Message) : ex.Message);
                    // After the last attempt, that attempt's stage and message are what is
                    // recorded.
                    if (n >= attempts) break;
                    run.Detail = Loc.F("engine.retrying", n + 1, attempts);
                    try { await Task.Delay(RetryDelay, control.Token); }
                    catch (OperationCanceledException) { (record.ErrorStage, record.Message) = (Cancelled, Loc.T("engine.cancelled")); break; }
                }
            }
        }
        record.EndTime = DateTime.Now;
        _history.Add(record);
        // Success, then the Cancelled stage, decide the final state; any other error stage ends as
        // Failed.
        _runs.End(run, record.Success ? RunState.Succeeded : record.ErrorStage == Cancelled ? RunState.Cancelled : RunState.Failed, record.Message);
        AppLogger.Info($"Job '{job.Name}' ended: {(record.Success ? "success" : record.ErrorStage)}");
        // Reports go out after the history is saved, and a send failure is only logged. attempt is
        // the last one made, so the upload report covers the final attempt's uploads.
        if (_settings.Notifications.Enabled)
        {
            await Report(() => _notifications.SendBackupReportAsync(record));
            if (attempt.Uploads is { } uploads) await Report(() => _notifications.SendUploadReportAsync(record, uploads));
        }
        return new JobRunResult(record.Success, record.ErrorStage, record.Message ?? "");
    }

    private async Task RunOnceAsync(BackupJob job, string target, Licensing.LicenseInfo? license, BackupHistory record, RunControl control, Attempt attempt)
    {
        var ct = control.Token;
        (record.CompressionSuccess, record.Uploaded, record.UploadSuccess, record.FilePath, record.FileSize) = (false, false, false, null, 0);
        control.Phase(RunPhase.Preparing);
        // The stem names every file of this run and must fit the pattern ApplyRetention looks for:
        // safe job name, "_", local time as yyyyMMdd_HHmmss, and for database jobs "_" plus the
        // backup type.
        var stem = $"{Safe(job.Name)}_{DateTime.Now:yyyyMMdd_HHmmss}" + (job.JobType == JobType.Database ? "_" + job.BackupType : "");
        // The connection to the target share stays open for the whole attempt and is released when
        // it ends.
        using var share = NetworkPath.Connect(target, SaveCredentials(job));
        Directory.CreateDirectory(target);

        string source;
        string? bak = null;
        if (job.JobType == JobType.Database)
        {
            // A database backup cannot be paused, so this phase turns pausing off.
            control.Phase(RunPhase.BackingUp, canPause: false);
            var sql = new SqlServerHelper(job.Database);
            attempt.Stage = "SCRIPT_BEFORE";
            await sql.RunScriptAsync(job.BeforeScript, ct);
            if (job.ShrinkLogBeforeBackup)
            {
                attempt.Stage = "SHRINK_LOG";
                await sql.ShrinkLogAsync(ct);
            }
            attempt.Stage = "BACKUP";
            source = bak = Path.Combine(target, stem + ".bak");
            // Registered before the backup starts, so a partial .bak from a failed backup gets
            // deleted.
            attempt.Created.Add(bak);
            await sql.BackupAsync(job.BackupType, bak, ct);
            attempt.Stage = "SCRIPT_AFTER";
            await sql.RunScriptAsync(job.AfterScript, ct);
        }
        else
        {
            attempt.Stage = "BACKUP";
            control.Phase(RunPhase.Scanning);
            source = job.SourceFolder;
            if (!Directory.Exists(source)) throw new DirectoryNotFoundException(Loc.F("engine.source_missing", source));
            var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
            control.Run.ItemsTotal = files.Length;
            control.Run.BytesTotal = files.Sum(f => new FileInfo(f).Length);
        }
        // For database jobs the byte total is the .bak size, which RunControl.Report scales the
        // compression fraction by.
        if (bak is not null) control.Run.BytesTotal = new FileInfo(bak).Length;

        attempt.Stage = "COMPRESS";
        // 7z runs as a separate process that cannot be held part-way, so pausing is offered only
        // for the in-process zip writer.
        control.Phase(RunPhase.Compressing, canPause: !_archive.UsesSevenZip(source));
        var archive = await _archive.CreateAsync(source, target, stem, control, ct);
        // Once the archive exists, the attempt's files are no longer deleted on failure, so a
        // later upload or retention failure leaves the local backup.
        attempt.Created.Clear();
        // With compression and encryption off, CreateAsync returns the .bak itself, so it is
        // deleted only when it is not among the outputs.
        if (bak is not null && job.Retention.DeleteBakAfterZip && !archive.Contains(bak) && File.Exists(bak)) File.Delete(bak);
        record.CompressionSuccess = true;
        // FilePath names the first part; FileSize adds up every part.
        record.FilePath = archive[0];
        record.FileSize = archive.Sum(f => new FileInfo(f).Length);
        control.Run.ItemsAreParts = archive.Count > 1;

        // The job's own destination list is used when set, otherwise every enabled destination;
        // with a license, those it does not allow are then removed.
        var destinations = job.UploadAfterBackup
            ? (job.AllowedUploadDestinations ?? LicenseEnforcement.GetEnabledDestinations(_settings).ToList())
                .Where(d => license is null || LicenseEnforcement.IsDestinationAllowed(license, d)).ToList()
            : new List<RemoteDestination>();
        if (destinations.Count > 0)
        {
            attempt.Stage = "UPLOAD";
            control.Phase(RunPhase.Copying);
            control.Run.DestinationCount = destinations.Count;
            // The destination index shown is 1-based: the second destination in the list shows as
            // 2.
            var progress = new Reporter<UploadProgress>(p =>
            {
                (control.Run.DestinationIndex, control.Run.Detail) = (destinations.IndexOf(p.Destination) + 1, Path.GetFileName(p.File));
                control.Bytes(p.BytesSent, p.TotalBytes);
            });
            var results = await _uploads.UploadAsync(archive, Safe(job.Name), destinations, job.RemoteRetention.Enabled ? job.RemoteRetention : null, progress, ct);
            attempt.Uploads = results;
            (record.Uploaded, record.UploadSuccess) = (true, results.All(r => r.Success));
            // One failed destination fails the whole attempt, so a retry repeats the run from the
            // start. The results stay on the attempt for the upload report.
            if (!record.UploadSuccess)
                throw new IOException(Loc.F("engine.upload_failed", string.Join("; ", results.Where(r => !r.Success).Select(r => $"{r.Destination}: {r.Message}"))));
            // bak is null for folder jobs and OfType drops it; only files still present are
            // deleted.
            if (job.DeleteLocalAfterUpload)
                foreach (var file in archive.Append(bak).OfType<string>().Where(File.Exists)) File.Delete(file);
        }

        attempt.Stage = "RETENTION";
        control.Phase(RunPhase.Cleanup);
        (record.RetentionDeletedFiles, record.RetentionFreedBytes) = job.Retention.Enabled ? ApplyRetention(job, target, stem) : (0, 0);
    }

    /// <summary>Deletes this job's older backup sets (a set is every file of one run) as the retention settings say.</summary>
    private static (int Files, long Bytes) ApplyRetention(BackupJob job, string folder, string current)
    {
        // Matches only stems this class writes for the job: its safe name, then an underscore
        // followed directly by eight digits, so another job named "Job_2" is not matched as part
        // of "Job". The optional letter suffix is the database backup type.
        var name = new Regex("^" + Regex.Escape(Safe(job.Name)) + @"_(\d{8}_\d{6})(_[A-Za-z]+)?$");
        // Files are grouped by the name before their first dot, so "X.7z.001", "X.7z.002" and
        // their ".enc" copies form one set per run. Sets are sorted newest first by the time in
        // their name, not the file date.
        var sets = Directory.GetFiles(folder).Select(f => new FileInfo(f))
            .GroupBy(f => f.Name.Split('.')[0]).Select(g => (Stem: g.Key, Match: name.Match(g.Key), Files: g.ToList()))
            .Where(s => s.Match.Success)
            .Select(s => (s.Stem, s.Files, Time: DateTime.ParseExact(s.Match.Groups[1].Value, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture), Size: s.Files.Sum(f => f.Length)))
            .OrderByDescending(s => s.Time).ToList();
        var r = job.Retention;
        // i is the set's place in newest-first order: with KeepLastFiles 3 and five sets, the two
        // oldest go. KeepDays 7 also removes sets named more than seven days ago. The current
        // run's set is never picked.
        var doomed = sets.Where((s, i) => s.Stem != current &&
            ((r.KeepLastFiles > 0 && i >= r.KeepLastFiles) || (r.KeepDays > 0 && s.Time < DateTime.Now.AddDays(-r.KeepDays)))).ToList();
        var kept = sets.Except(doomed).ToList();
        // The oldest kept sets then go one at a time while the rest exceed MaxFolderSizeGB (1 GB
        // is 1,073,741,824 bytes). It stops when the oldest one left is the current run's set.
        while (r.MaxFolderSizeGB > 0 && kept.Sum(s => s.Size) > r.MaxFolderSizeGB * 1024L * 1024 * 1024 && kept[^1].Stem != current)
        {
            doomed.Add(kept[^1]);
            kept.RemoveAt(kept.Count - 1);
        }
        foreach (var file in doomed.SelectMany(s => s.Files)) file.Delete();
        return (doomed.Sum(s => s.Files.Count), doomed.Sum(s => s.Size));
    }

    private (string? User, string? Password) SaveCredentials(BackupJob job)
    {
        // A saved credential profile chosen by id wins; next the job's own alternate credentials
        // when enabled; otherwise no user or password is passed.
        if (job.SaveCredentialId is { } id && _settings.NetworkUsers?.FirstOrDefault(u => u.Id == id) is { } profile)
            return (profile.Username, profile.Password);
        return job.UseAlternateSaveCredentials ? (job.SaveUsername, job.SavePassword) : (null, null);
    }

    /// <summary>
    /// Invalid file-name characters become "_", then each run of spaces or dots becomes one "_":
    /// "My.Job  A" gives "My_Job_A".
    /// </summary>
    private static string Safe(string name) =>
        Regex.Replace(string.Concat(name.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)), @"[\s.]+", "_");

    private static bool Check(bool allowed, string key, out string? reason)
    {
        reason = allowed ? null : Loc.T(key);
        return allowed;
    }

    private static async Task Report(Func<Task> send)
    {
        try { await send(); }
        catch (Exception ex) { AppLogger.Error("Report not sent", ex); }
    }

    private sealed class Attempt
    {
        /// <summary>
        /// Starts as "PREPARE", so a failure before the first named stage is recorded under it.
        /// </summary>
        public string Stage { get; set; } = "PREPARE";
        public List<string> Created { get; } = new();
        public IReadOnlyList<UploadResult>? Uploads { get; set; }
    }

    /// <summary>
    /// Calls the action at once on the reporting thread, unlike Progress&lt;T&gt;, which may post
    /// to a synchronization context.
    /// </summary>
    private sealed class Reporter<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>Publishes the run to the status store and takes its pause, resume and cancel commands.</summary>
    private sealed class RunControl : IProgress<double>, IDisposable
    {
        private readonly RunStatusStore _store;
        private readonly CancellationTokenSource _cancel;
        private readonly CancellationTokenSource _stop = new();
        private readonly ManualResetEventSlim _resume = new(true);
        private readonly Stopwatch _phaseClock = new();
        private readonly Task _poller;

        public RunControl(RunStatusStore store, RunSnapshot run, CancellationToken ct)
        {
            (_store, Run) = (store, run);
            // Linked to the caller's token, so either the caller or a Cancel command can cancel
            // the attempt.
            _cancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _poller = Task.Run(PollAsync);
        }

        public RunSnapshot Run { get; }
        public CancellationToken Token => _cancel.Token;

        public void Phase(RunPhase phase, bool canPause = true)
        {
            (Run.Phase, Run.CanPause, Run.Percent, Run.BytesDone, Run.SpeedBytesPerSec, Run.EtaSeconds) = (phase, canPause, -1, 0, 0, null);
            // Speed and ETA are measured from the start of each phase.
            _phaseClock.Restart();
            // Phase changes are also points where a paused run stops.
            WaitIfPaused();
        }

        /// <summary>Fraction done of the current phase; blocks here while the run is paused.</summary>
        public void Report(double value) => Bytes((long)(value * Run.BytesTotal), Run.BytesTotal, value);

        /// <summary>
        /// 100 MB done after 10 seconds gives 10 MB/s, and with 400 MB total the ETA is 30 seconds.
        /// A fraction passed by Report sets Percent directly: 0.25 gives 25.
        /// </summary>
        public void Bytes(long done, long total, double? fraction = null)
        {
            (Run.BytesDone, Run.BytesTotal) = (done, total);
            Run.Percent = Math.Clamp(100 * (fraction ?? (total > 0 ? (double)done / total : 0)), 0, 100);
            var seconds = _phaseClock.Elapsed.TotalSeconds;
            Run.SpeedBytesPerSec = seconds > 0 ? done / seconds : 0;
            Run.EtaSeconds = Run.SpeedBytesPerSec > 0 ? (total - done) / Run.SpeedBytesPerSec : null;
            WaitIfPaused();
        }

        /// <summary>
        /// Blocks the calling thread while paused; cancelling the token releases it with
        /// OperationCanceledException.
        /// </summary>
        private void WaitIfPaused() => _resume.Wait(Token);

        private async Task PollAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                // Commands are picked up every 400 ms, and the snapshot is written on each pass
                // whether or not a command arrived.
                try { await Task.Delay(400, _stop.Token); }
                catch (OperationCanceledException) { break; }
                try
                {
                    switch (_store.TakeCommand(Run.RunId))
                    {
                        // Pause is applied only in a pausable phase; otherwise the command is
                        // dropped.
                        case RunCommand.Pause when Run.State == RunState.Running && Run.CanPause:
                            Run.State = RunState.Paused;
                            _resume.Reset();
                            break;
                        case RunCommand.Resume when Run.State == RunState.Paused:
                            Run.State = RunState.Running;
                            _resume.Set();
                            break;
                        // Cancel applies in any state, including paused, because the cancelled
                        // token also releases WaitIfPaused.
                        case RunCommand.Cancel:
                            Run.State = RunState.Cancelling;
                            _cancel.Cancel();
                            break;
                    }
                    _store.Update(Run);
                }
                catch (Exception ex) { AppLogger.Error("Run status not written", ex); }
            }
        }

        public void Dispose()
        {
            // The poller is stopped and awaited before the token source is disposed, so it cannot
            // cancel a disposed source.
            _stop.Cancel();
            _poller.Wait();
            _cancel.Dispose();
        }
    }
}
