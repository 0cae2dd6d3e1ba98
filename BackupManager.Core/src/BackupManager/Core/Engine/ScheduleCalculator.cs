using BackupManager.Core.Models;

namespace BackupManager.Core.Engine;

/// <summary>When a job runs next (local time).</summary>
public static class ScheduleCalculator
{
    /// <summary>The next run after <paramref name="now"/> (default: the current time); null for Manual.</summary>
    public static DateTime? CalculateNextRun(BackupJob job, DateTime? now = null)
    {
        var at = now ?? DateTime.Now;
        var time = job.DailyTime ?? TimeSpan.Zero;
        switch (job.ScheduleType)
        {
            case ScheduleType.Interval:
                return at.AddMinutes(Math.Max(1, job.IntervalMinutes));
            case ScheduleType.Daily:
                var today = at.Date + time;
                return today > at ? today : today.AddDays(1);
            case ScheduleType.Weekly:
                var day = job.WeeklyDay ?? at.DayOfWeek;
                var next = at.Date.AddDays(((int)day - (int)at.DayOfWeek + 7) % 7) + time;
                return next > at ? next : next.AddDays(7);
            default:
                return null;
        }
    }

    /// <summary>
    /// The next run of a job being enabled again: a stored next run still ahead is kept, and one
    /// missed while the job was off is not made up.
    /// </summary>
    public static DateTime? NextRunOnEnable(BackupJob job, DateTime? now = null)
    {
        var at = now ?? DateTime.Now;
        if (job.ScheduleType == ScheduleType.Manual) return null;
        return job.NextRun > at ? job.NextRun : CalculateNextRun(job, at);
    }
}
