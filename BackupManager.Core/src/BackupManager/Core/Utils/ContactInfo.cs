namespace BackupManager.Core.Utils;

/// <summary>Support contacts shown on the sign-in window. Placeholder addresses; a release sets its own.</summary>
public static class ContactInfo
{
    public const string SupportBaleUrl = "https://support.example/bale";
    public const string BaleBotUrl = "https://support.example/bale-bot";
    public const string SupportEmailUrl = "mailto:";
    public const string SupportEmail = "support@support.example";
}
