using System.Text.Json;
using BackupManager.Core.Config;
using BackupManager.Core.Models;

namespace BackupManager.Core.History;

/// <summary>The record of every finished run, kept in the app database.</summary>
public class HistoryStore
{
    private readonly AppDatabase _database;

    public HistoryStore(AppDatabase database)
    {
        _database = database;
    }

    public void Add(BackupHistory record)
    {
        using var connection = _database.Open();
        AppDatabase.Execute(connection, "INSERT INTO History (StartTicks, Json) VALUES ($start, $json)",
            ("$start", record.StartTime.Ticks), ("$json", JsonSerializer.Serialize(record)));
    }

    /// <summary>The newest <paramref name="count"/> runs, newest first.</summary>
    public List<BackupHistory> GetLatest(int count)
    {
        var list = new List<BackupHistory>();
        using var connection = _database.Open();
        using var command = AppDatabase.Command(connection, "SELECT Json FROM History ORDER BY StartTicks DESC, Id DESC LIMIT $count", ("$count", count));
        using var reader = command.ExecuteReader();
        while (reader.Read()) list.Add(JsonSerializer.Deserialize<BackupHistory>(reader.GetString(0))!);
        return list;
    }

    /// <summary>Runs started today (local calendar), successful or not.</summary>
    public int RunsToday() => CountSince(DateTime.Today);

    /// <summary>Runs started since the first of this month (local calendar), successful or not.</summary>
    public int RunsThisMonth() => CountSince(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));

    private int CountSince(DateTime localStart)
    {
        using var connection = _database.Open();
        return Convert.ToInt32(AppDatabase.Scalar(connection, "SELECT COUNT(*) FROM History WHERE StartTicks >= $since", ("$since", localStart.Ticks)));
    }
}
