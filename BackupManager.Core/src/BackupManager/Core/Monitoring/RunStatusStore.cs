using System.Text.Json;
using BackupManager.Core.Config;

namespace BackupManager.Core.Monitoring;

/// <summary>
/// Live runs in the app database: the runner (service or desktop app) writes its run here and reads
/// the pause/resume/cancel commands that the desktop app sends.
/// </summary>
public class RunStatusStore
{
    private readonly AppDatabase _database;

    public RunStatusStore(AppDatabase database)
    {
        _database = database;
    }

    /// <summary>An active run not written for this long is stale; a runner writes more often, also while paused.</summary>
    public TimeSpan StaleAfter { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>Records a new run as Running.</summary>
    public void Begin(RunSnapshot run)
    {
        run.State = RunState.Running;
        run.StartedUtc = DateTime.UtcNow;
        Write(run, "INSERT INTO Runs (RunId, Active, StartedTicks, UpdatedTicks, Json) VALUES ($id, $active, $started, $updated, $json)");
    }

    /// <summary>Writes the run's current figures (and stamps <see cref="RunSnapshot.UpdatedUtc"/>).</summary>
    public void Update(RunSnapshot run) =>
        Write(run, "UPDATE Runs SET Active = $active, UpdatedTicks = $updated, Json = $json WHERE RunId = $id");

    public void End(RunSnapshot run, RunState state, string? message)
    {
        run.State = state;
        run.Message = message;
        Update(run);
    }

    /// <summary>Active runs, and runs ended (or gone stale) within <paramref name="window"/>; newest first.</summary>
    public IReadOnlyList<RunSnapshot> GetRecent(TimeSpan window)
    {
        var since = DateTime.UtcNow - window;
        return Read("Active = 1 OR UpdatedTicks >= $since", since).Where(r => !r.IsStale || r.UpdatedUtc >= since).ToList();
    }

    /// <summary>Runs going on now; stale ones are left out.</summary>
    public IReadOnlyList<RunSnapshot> GetActiveRuns() =>
        Read("Active = 1", DateTime.UtcNow).Where(r => !r.IsStale).ToList();

    /// <summary>Queues a command for the run's runner; a later one replaces one not yet taken.</summary>
    public void SendCommand(Guid runId, RunCommand command)
    {
        using var connection = _database.Open();
        AppDatabase.Execute(connection, "UPDATE Runs SET Command = $command WHERE RunId = $id", ("$command", (int)command), ("$id", runId.ToString()));
    }

    /// <summary>The runner's read of its pending command; each command is returned once.</summary>
    public RunCommand? TakeCommand(Guid runId)
    {
        using var connection = _database.Open();
        using var transaction = connection.BeginTransaction();
        using var sql = AppDatabase.Command(connection, "SELECT Command FROM Runs WHERE RunId = $id", ("$id", runId.ToString()));
        if (sql.ExecuteScalar() is not long command) return null;
        sql.CommandText = "UPDATE Runs SET Command = NULL WHERE RunId = $id";
        sql.ExecuteNonQuery();
        transaction.Commit();
        return (RunCommand)command;
    }

    private void Write(RunSnapshot run, string statement)
    {
        run.UpdatedUtc = DateTime.UtcNow;
        using var connection = _database.Open();
        AppDatabase.Execute(connection, statement, ("$id", run.RunId.ToString()), ("$active", run.IsActive),
            ("$started", run.StartedUtc.Ticks), ("$updated", run.UpdatedUtc.Ticks), ("$json", JsonSerializer.Serialize(run)));
    }

    private List<RunSnapshot> Read(string where, DateTime since)
    {
        var runs = new List<RunSnapshot>();
        using var connection = _database.Open();
        using var sql = AppDatabase.Command(connection, $"SELECT Json FROM Runs WHERE {where} ORDER BY StartedTicks DESC", ("$since", since.Ticks));
        using var reader = sql.ExecuteReader();
        var staleBefore = DateTime.UtcNow - StaleAfter;
        while (reader.Read())
        {
            var run = JsonSerializer.Deserialize<RunSnapshot>(reader.GetString(0))!;
            run.IsStale = run.IsActive && run.UpdatedUtc < staleBefore;
            runs.Add(run);
        }
        return runs;
    }
}
