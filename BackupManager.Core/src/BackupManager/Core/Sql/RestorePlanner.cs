/*
 * Builds a restore chain for one database from scanned backups: the latest full, then the latest
 * differential based on it, then logs joined by LSN until the end of the chain or the stop point.
 * On failure the plan comes back with IsValid false, no steps and a localized reason.
 */
using BackupManager.Core.Localization;

namespace BackupManager.Core.Sql;

/// <summary>Picks the backups that restore a database to its latest point or to a point in time.</summary>
public static class RestorePlanner
{
    public static RestorePlan Build(IEnumerable<RestoreBackupFile> files, string databaseName, DateTime? stopAt)
    {
        var plan = new RestorePlan { DatabaseName = databaseName, StopAt = stopAt };
        // With a stop point, fulls and differentials must finish by it. Logs are kept whatever
        // their finish date, because the log that reaches the stop point finishes after it.
        var mine = files.Where(f => string.Equals(f.DatabaseName, databaseName, StringComparison.OrdinalIgnoreCase)
            && (stopAt is null || f.Kind == RestoreFileKind.Log || f.FinishDate <= stopAt)).ToList();
        var full = Last(mine.Where(f => f.Kind == RestoreFileKind.Full));
        if (full is null)
            return Invalid(plan, stopAt is null ? Loc.F("restore.plan_no_full", databaseName) : Loc.F("restore.plan_no_full_before", databaseName, stopAt));
        var steps = new List<RestoreBackupFile> { full };
        // A differential can follow this full only if it is based on the full's checkpoint and
        // reaches at least the full's last LSN.
        var diff = Last(mine.Where(f => f.Kind == RestoreFileKind.Differential && f.DifferentialBaseLsn == full.CheckpointLsn && f.LastLsn >= full.LastLsn));
        if (diff is not null) steps.Add(diff);

        var lsn = steps[^1].LastLsn;
        var reached = stopAt is null || stopAt <= steps[^1].FinishDate;
        foreach (var log in mine.Where(f => f.Kind == RestoreFileKind.Log && f.LastLsn > lsn).OrderBy(f => f.FirstLsn).ThenBy(f => f.LastLsn))
        {
            // Once the stop point is covered, no more logs are added.
            if (stopAt is not null && reached) break;
            if (log.LastLsn <= lsn) continue;
            // Logs are sorted by first LSN, so once one starts after the chain's last LSN, every
            // later log does too and the gap cannot be closed.
            if (log.FirstLsn > lsn)
                return Invalid(plan, Loc.F("restore.plan_log_gap", steps[^1].FileName, log.FileName));
            steps.Add(log);
            lsn = log.LastLsn;
            reached = stopAt is null || stopAt <= log.FinishDate;
        }
        if (!reached)
            return Invalid(plan, Loc.F("restore.plan_stop_beyond", steps[^1].FinishDate));
        plan.IsValid = true;
        plan.Steps = steps.Select(f => new RestorePlanStep(f)).ToList();
        plan.RestorableUntil = steps[^1].FinishDate;
        return plan;
    }

    private static RestoreBackupFile? Last(IEnumerable<RestoreBackupFile> files) =>
        files.OrderBy(f => f.FinishDate).ThenBy(f => f.LastLsn).LastOrDefault();

    private static RestorePlan Invalid(RestorePlan plan, string message)
    {
        plan.Message = message;
        return plan;
    }
}
