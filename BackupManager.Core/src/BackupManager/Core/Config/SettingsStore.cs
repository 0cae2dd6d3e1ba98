using System.Text.Json;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;

namespace BackupManager.Core.Config;

/// <summary>Loads and saves <see cref="AppSettings"/> as one JSON document in the app database.</summary>
public class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    private readonly AppDatabase _database;

    public SettingsStore(AppDatabase database)
    {
        _database = database;
    }

    /// <summary>The stored settings, or the defaults when none are stored or they cannot be read.</summary>
    public AppSettings Load()
    {
        try
        {
            using var connection = _database.Open();
            if (AppDatabase.Scalar(connection, "SELECT Json FROM Settings WHERE Id = 1") is string json)
            {
                return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("Settings could not be loaded; defaults are used", ex);
        }
        return new AppSettings();
    }

    /// <summary>Sets each writable property of the live copy from <see cref="Load"/>, so its readers follow a save.</summary>
    public void LoadInto(AppSettings live)
    {
        var stored = Load();
        foreach (var property in typeof(AppSettings).GetProperties().Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
        {
            property.SetValue(live, property.GetValue(stored));
        }
    }

    /// <summary>Saves; a failed write is logged and not thrown.</summary>
    public void Save(AppSettings settings)
    {
        try
        {
            SaveStrict(settings);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Settings could not be saved", ex);
        }
    }

    /// <summary>Saves and throws when the write fails.</summary>
    public void SaveStrict(AppSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        using var connection = _database.Open();
        AppDatabase.Execute(connection,
            "INSERT INTO Settings (Id, Json, UpdatedUtc) VALUES (1, $json, $updated) " +
            "ON CONFLICT(Id) DO UPDATE SET Json = excluded.Json, UpdatedUtc = excluded.UpdatedUtc",
            ("$json", json), ("$updated", DateTime.UtcNow.ToString("O")));
    }
}
