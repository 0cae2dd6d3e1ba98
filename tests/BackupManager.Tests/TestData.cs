using System.Runtime.CompilerServices;
using BackupManager.Core.Config;

namespace BackupManager.Tests;

/// <summary>Gives the test run a data folder of its own and each test a database of its own.</summary>
public static class TestData
{
    [ModuleInitializer]
    public static void UseOwnDataFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "bm-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("BACKUPMANAGER_DATA", folder);
    }

    public static AppDatabase NewDatabase() =>
        new(Path.Combine(Environment.GetEnvironmentVariable("BACKUPMANAGER_DATA")!, Guid.NewGuid().ToString("N") + ".db"));
}
