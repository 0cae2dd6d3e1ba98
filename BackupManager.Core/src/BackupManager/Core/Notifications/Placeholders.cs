using BackupManager.Core.Localization;

namespace BackupManager.Core.Notifications;

/// <summary>One placeholder of a report template; <see cref="Token"/> is what the template editor inserts.</summary>
public record PlaceholderInfo(string Token, string Description);

/// <summary>The placeholders each kind of report fills.</summary>
public static class NotificationPlaceholders
{
    internal static readonly string[] BackupNames =
        { "CenterCode", "CenterName", "JobName", "Database", "Status", "Date", "StartTime", "EndTime", "Duration", "FileName", "FileSize", "ErrorStage", "Error" };

    internal static readonly string[] UploadNames =
        { "CenterCode", "CenterName", "JobName", "Database", "Status", "Date", "FileName", "FileSize", "Destinations", "Succeeded", "Failed", "Details" };

    public static IReadOnlyList<PlaceholderInfo> Backup => BackupNames.Select(Info).ToList();

    public static IReadOnlyList<PlaceholderInfo> Upload => UploadNames.Select(Info).ToList();

    internal static string Label(string name) => Loc.T("report.ph_" + name.ToLowerInvariant());

    private static PlaceholderInfo Info(string name) => new("{" + name + "}", Label(name));
}

/// <summary>The built-in templates, in the current language; an empty template in the settings means these.</summary>
public static class DefaultTemplates
{
    public static string BackupSuccess => Loc.T("report.tpl_backup_success");
    public static string BackupFailed => Loc.T("report.tpl_backup_failed");
    public static string UploadSuccess => Loc.T("report.tpl_upload_success");
    public static string UploadFailed => Loc.T("report.tpl_upload_failed");
}
