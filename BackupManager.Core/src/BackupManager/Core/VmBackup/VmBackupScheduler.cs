using BackupManager.Core.Logging;

namespace BackupManager.Core.VmBackup;

/// <summary>Runs enabled VM jobs when their schedule comes due; a job first seen (or rescheduled) waits for its next time.</summary>
public sealed class VmBackupScheduler
{
    private readonly VmBackupService _service;
    private readonly Dictionary<string, (string Schedule, DateTime Next)> _next = new();
    private readonly VmLoop _loop;

    public VmBackupScheduler(VmBackupService service)
    {
        _service = service;
        _loop = new VmLoop(TimeSpan.FromSeconds(30), () => RunDue(DateTime.Now));
    }

    public void Start() => _loop.Start();

    public void Stop() => _loop.Stop();

    /// <summary>Runs the jobs due at <paramref name="now"/> (local time), one after another; returns how many ran.</summary>
    public int RunDue(DateTime now)
    {
        var ran = 0;
        foreach (var job in _service.Jobs.GetAll().Where(j => j.Enabled && j.Schedule.Kind != VmScheduleKind.Manual))
        {
            var s = job.Schedule;
            // Any change to the schedule fields changes the key, so a rescheduled job is treated
            // as newly seen.
            var key = $"{s.Kind}|{s.Hour}|{s.Minute}|{s.DayOfWeek}|{s.DayOfMonth}";
            var known = _next.TryGetValue(job.Id, out var entry) && entry.Schedule == key;
            if (known && now < entry.Next) continue;
            // The next time is set before the backup runs, so a long backup is not repeated on the
            // following ticks.
            _next[job.Id] = (key, NextAfter(s, now));
            // A first sighting only fixes the next time; starting the scheduler never runs a job
            // by itself.
            if (!known) continue;
            var result = _service.Backup(job);
            AppLogger.Info($"Scheduled VM backup '{job.Name}': " + (result.Success ? "succeeded" : result.Error));
            ran++;
        }
        return ran;
    }

    private static DateTime NextAfter(VmSchedule s, DateTime now)
    {
        // Out-of-range hours and minutes are clamped rather than rejected.
        var time = new TimeSpan(Math.Clamp(s.Hour, 0, 23), Math.Clamp(s.Minute, 0, 59), 0);
        switch (s.Kind)
        {
            case VmScheduleKind.Weekly:
                // Saturday 10:00 with a Monday 02:00 schedule gives (1 - 6 + 7) % 7 = 2 days, so
                // Monday 02:00.
                var week = now.Date.AddDays(((int)s.DayOfWeek - (int)now.DayOfWeek + 7) % 7) + time;
                return week > now ? week : week.AddDays(7);
            case VmScheduleKind.Monthly:
                // The day is capped at 28 so every month has it.
                var month = new DateTime(now.Year, now.Month, Math.Clamp(s.DayOfMonth, 1, 28)) + time;
                return month > now ? month : month.AddMonths(1);
            default:
                var day = now.Date + time;
                return day > now ? day : day.AddDays(1);
        }
    }
}
