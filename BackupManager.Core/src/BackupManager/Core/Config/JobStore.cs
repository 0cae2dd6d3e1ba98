/*
 * Keeps backup jobs in the Jobs table, one row per job: its Id as text and the whole job as JSON.
 * Each method opens its own connection and runs the synchronous SQLite calls on the thread pool
 * through Task.Run.
 */
using System.Text.Json;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Models;

namespace BackupManager.Core.Config;

/// <summary>Keeps each backup job as one JSON row of the app database.</summary>
public class JobStore : IJobStore
{
    private readonly AppDatabase _database;

    public JobStore(AppDatabase database)
    {
        _database = database;
    }

    public Task<IEnumerable<BackupJob>> GetAllAsync() => Task.Run(() =>
    {
        var jobs = new List<BackupJob>();
        using var connection = _database.Open();
        // rowid order is insertion order, so jobs come back in the order they were added; an
        // update keeps a row's place.
        using var command = AppDatabase.Command(connection, "SELECT Json FROM Jobs ORDER BY rowid");
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            jobs.Add(JsonSerializer.Deserialize<BackupJob>(reader.GetString(0))!);
        }
        return (IEnumerable<BackupJob>)jobs;
    });

    public Task AddAsync(BackupJob job) =>
        Execute("INSERT INTO Jobs (Id, Json) VALUES ($id, $json)", job.Id, JsonSerializer.Serialize(job));

    public Task UpdateAsync(BackupJob job) =>
        Execute("UPDATE Jobs SET Json = $json WHERE Id = $id", job.Id, JsonSerializer.Serialize(job));

    /// <summary>
    /// The DELETE has no $json placeholder; the null value is bound but not used.
    /// </summary>
    public Task DeleteAsync(Guid id) => Execute("DELETE FROM Jobs WHERE Id = $id", id, null);

    private Task Execute(string sql, Guid id, string? json) => Task.Run(() =>
    {
        using var connection = _database.Open();
        // The Guid is stored in its string form, which the Id column and the WHERE clauses compare
        // as text.
        AppDatabase.Execute(connection, sql, ("$id", id.ToString()), ("$json", json));
    });
}
