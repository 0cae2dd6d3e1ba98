using System.Text.Json;
using BackupManager.Core.Config;
using BackupManager.Core.Licensing;
using BackupManager.Core.Logging;
using BackupManager.Core.Panel;

namespace BackupManager.Core.Notifications;

/// <summary>Fetches the central bot config from the panel and keeps the last one in the app database.</summary>
public class NotificationConfigService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly AppDatabase _database;
    private readonly PanelApiClient _panel;
    private readonly LicenseService _license;

    public NotificationConfigService(AppDatabase database, PanelApiClient panel, LicenseService license)
    {
        _database = database;
        _panel = panel;
        _license = license;
    }

    /// <summary>The stored config, or null when none was received or it cannot be read.</summary>
    public NotificationBotConfig? Load()
    {
        try
        {
            using var connection = _database.Open();
            return AppDatabase.Scalar(connection, "SELECT Json FROM BotConfig WHERE Id = 1") is string json
                ? JsonSerializer.Deserialize<NotificationBotConfig>(json, Json)
                : null;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Bot config could not be loaded", ex);
            return null;
        }
    }

    /// <summary>Downloads the config and stores it; false when the panel gave none or it is not a config.</summary>
    public async Task<bool> RefreshAsync(CancellationToken ct)
    {
        try
        {
            var json = await _panel.GetBotConfigJsonAsync(new SettingsStore(_database).Load().PanelApi,
                _license.GetStatus().License?.LicenseKey ?? "", _license.CurrentHardwareId, ct);
            if (string.IsNullOrWhiteSpace(json) || JsonSerializer.Deserialize<NotificationBotConfig>(json, Json) is null) return false;
            using var connection = _database.Open();
            AppDatabase.Execute(connection,
                "INSERT INTO BotConfig (Id, Json, UpdatedUtc) VALUES (1, $json, $updated) " +
                "ON CONFLICT(Id) DO UPDATE SET Json = excluded.Json, UpdatedUtc = excluded.UpdatedUtc",
                ("$json", json), ("$updated", DateTime.UtcNow.ToString("O")));
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLogger.Error("Bot config refresh failed", ex);
            return false;
        }
    }
}
