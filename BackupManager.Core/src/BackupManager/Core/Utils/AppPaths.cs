namespace BackupManager.Core.Utils;

/// <summary>
/// Where the app and the service keep their data. Both use the same folder, so the desktop app sees
/// what the service writes. BACKUPMANAGER_DATA points it elsewhere (tests, a try on another machine).
/// </summary>
public static class AppPaths
{
    public static string DataFolder
    {
        get
        {
            var custom = Environment.GetEnvironmentVariable("BACKUPMANAGER_DATA");
            var folder = string.IsNullOrWhiteSpace(custom)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BackupManager")
                : custom;
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    public static string DatabaseFile => Path.Combine(DataFolder, "backupmanager.db");

    public static string Logs => Path.Combine(DataFolder, "Logs");
}
