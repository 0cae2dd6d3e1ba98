using BackupManager.Core.Logging;
using BackupManager.Core.Utils;
using Renci.SshNet;

namespace BackupManager.Core.Transfer;

/// <summary>Trust on first use: remembers each SFTP server's host key and refuses a changed one.</summary>
public static class SftpHostKeyVerifier
{
    private static readonly object Gate = new();

    private static string StoreFile => Path.Combine(AppPaths.DataFolder, "sftp_known_hosts");

    /// <summary>Hooks the check into <paramref name="client"/>; call it before Connect.</summary>
    public static void Attach(SftpClient client, string host, int port)
    {
        var id = "[" + host.Trim().ToLowerInvariant() + "]:" + port;
        client.HostKeyReceived += (_, e) =>
        {
            var key = e.HostKeyName + " " + e.FingerPrintSHA256;
            lock (Gate)
            {
                var lines = File.Exists(StoreFile) ? File.ReadAllLines(StoreFile) : [];
                var known = lines.FirstOrDefault(l => l.StartsWith(id + " ", StringComparison.Ordinal));
                if (known is null)
                {
                    File.AppendAllLines(StoreFile, [id + " " + key]);
                    e.CanTrust = true;
                    return;
                }
                e.CanTrust = known == id + " " + key;
                if (!e.CanTrust)
                    AppLogger.Error("SFTP host key of " + id + " changed: expected " + known[(id.Length + 1)..] + ", got " + key + "; connection refused.");
            }
        };
    }
}
