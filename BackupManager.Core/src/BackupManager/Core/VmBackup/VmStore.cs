/*
 * Keeps records of one type as serialized JSON in one table keyed by Id, with a Sort column filled
 * by a function the caller passes in. GetAll orders by Sort descending and breaks ties by rowid.
 * Without a sort function every row gets 0, so rows come back in rowid order. Each call opens and
 * disposes its own connection.
 */
using System.Text.Json;
using BackupManager.Core.Config;

namespace BackupManager.Core.VmBackup;

/// <summary>VM hosts, jobs or operations as JSON rows of one app-database table; operations come newest first.</summary>
public class VmStore<T> where T : class, IVmRecord
{
    private readonly AppDatabase _database;
    private readonly string _table;
    private readonly Func<T, long> _sort;

    public VmStore(AppDatabase database, string table, Func<T, long>? sort = null)
    {
        _database = database;
        _table = table;
        _sort = sort ?? (_ => 0);
    }

    public IReadOnlyList<T> GetAll()
    {
        var items = new List<T>();
        using var connection = _database.Open();
        using var command = AppDatabase.Command(connection, $"SELECT Json FROM {_table} ORDER BY Sort DESC, rowid");
        using var reader = command.ExecuteReader();
        while (reader.Read()) items.Add(JsonSerializer.Deserialize<T>(reader.GetString(0))!);
        return items;
    }

    public T? Get(string id)
    {
        using var connection = _database.Open();
        // When no row matches, the scalar is not a string, and null is returned.
        return AppDatabase.Scalar(connection, $"SELECT Json FROM {_table} WHERE Id = $id", ("$id", id)) is string json
            ? JsonSerializer.Deserialize<T>(json) : null;
    }

    /// <summary>Adds or replaces the item; one without an id gets a new one.</summary>
    public void Save(T item)
    {
        // A new id is a GUID written as 32 hex digits with no hyphens. The id is set on the
        // caller's object, so the caller can read it back.
        if (string.IsNullOrEmpty(item.Id)) item.Id = Guid.NewGuid().ToString("N");
        using var connection = _database.Open();
        // Upsert: an existing Id keeps its row and rowid, so only Sort and Json change, and its
        // place among equal Sort values stays the same.
        AppDatabase.Execute(connection, $"INSERT INTO {_table} (Id, Sort, Json) VALUES ($id, $sort, $json) " +
            "ON CONFLICT (Id) DO UPDATE SET Sort = excluded.Sort, Json = excluded.Json",
            ("$id", item.Id), ("$sort", _sort(item)), ("$json", JsonSerializer.Serialize(item)));
    }

    public void Delete(string id)
    {
        using var connection = _database.Open();
        // Deleting an id that is not there does nothing.
        AppDatabase.Execute(connection, $"DELETE FROM {_table} WHERE Id = $id", ("$id", id));
    }
}
