namespace BackupManager.Core.Notifications;

/// <summary>
/// The central bot config the panel sends for this centre, as JSON, e.g.
/// <c>{"centerCode":"C1","centerName":"Main","enabled":true,"botUsername":"bm_bot","botToken":"...","apiBaseUrl":"https://tapi.bale.ai"}</c>.
/// Bale reports go through this bot.
/// </summary>
public class NotificationBotConfig
{
    public string? CenterCode { get; set; }
    public string? CenterName { get; set; }
    public bool Enabled { get; set; }
    public string? BotUsername { get; set; }
    public string? BotToken { get; set; }
    /// <summary>The Bale Bot API base; Bale's own when the panel names none.</summary>
    public string? ApiBaseUrl { get; set; }

    /// <summary>On for this centre and carrying a bot token.</summary>
    public bool IsUsable => Enabled && !string.IsNullOrWhiteSpace(BotToken);
}
