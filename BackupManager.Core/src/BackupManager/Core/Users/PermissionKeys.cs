using BackupManager.Core.Localization;

namespace BackupManager.Core.Users;

public record PermissionInfo(string Key, string Category, string DisplayName);

/// <summary>Every permission the console checks, grouped by page.</summary>
public static class PermissionKeys
{
    private static readonly string[] Keys =
    {
        "Dashboard.View",
        "Jobs.View", "Jobs.Create", "Jobs.Edit", "Jobs.Delete", "Jobs.RunNow", "Jobs.ToggleEnabled",
        "History.View",
        "Restore.View", "Restore.Execute",
        "Service.View", "Service.Manage",
        "Settings.View", "Settings.Edit",
        "License.View", "License.Activate",
        "Users.Manage",
    };

    /// <summary>Category and name in the current language, e.g. "perm.cat_jobs" and "perm.jobs_create".</summary>
    public static IReadOnlyList<PermissionInfo> Catalog => Keys
        .Select(k => new PermissionInfo(
            k,
            Loc.T("perm.cat_" + k.Split('.')[0].ToLowerInvariant()),
            Loc.T("perm." + k.Replace('.', '_').ToLowerInvariant())))
        .ToList();
}
