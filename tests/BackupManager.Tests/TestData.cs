using System.Net;
using System.Net.Sockets;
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

    /// <summary>A TCP port on 127.0.0.1 that is free now, for a server a test starts.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
