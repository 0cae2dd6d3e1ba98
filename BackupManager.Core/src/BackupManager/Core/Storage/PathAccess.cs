using System.Runtime.InteropServices;
using BackupManager.Core.Localization;

namespace BackupManager.Core.Storage;

/// <summary>Checks and opens local or UNC folders; on Windows a share is connected with the given account.</summary>
public static class PathAccess
{
    /// <summary>Whether <paramref name="path"/> can be reached and written with those credentials (made when missing).</summary>
    public static Task<(bool ok, string message)> TestAsync(string path, string? username, string? password) => Task.Run(() =>
    {
        try
        {
            Connect(path, username, password);
            Directory.CreateDirectory(path);
            var probe = Path.Combine(path, ".bm-write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return (true, Loc.T("path_access.ok"));
        }
        catch (Exception ex)
        {
            return (false, Loc.F("path_access.failed", ex.Message));
        }
    });

    /// <summary>
    /// On Windows, connects a UNC path's share with the account when one is given and returns the share;
    /// elsewhere, for a local path or with no account, nothing to do (null).
    /// </summary>
    public static string? Connect(string path, string? username, string? password)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(username) || !path.StartsWith(@"\\", StringComparison.Ordinal))
            return null;
        var parts = path.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) throw new IOException(Loc.F("path_access.failed", path));
        var share = @"\\" + parts[0] + @"\" + parts[1];
        var rc = WNetAddConnection2(new NetResource { Type = 1, RemoteName = share }, password, username, 0);
        // 1219: already connected to that server with this account or another; the open connection is used.
        if (rc != 0 && rc != 1219)
            throw new IOException(Loc.F("engine.share_connect_failed", share, new System.ComponentModel.Win32Exception(rc).Message));
        return share;
    }

    /// <summary>Drops a share connection that <see cref="Connect"/> made.</summary>
    internal static void Disconnect(string share) => WNetCancelConnection2(share, 0, true);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class NetResource
    {
        public int Scope;
        public int Type;
        public int DisplayType;
        public int Usage;
        public string? LocalName;
        public string? RemoteName;
        public string? Comment;
        public string? Provider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(NetResource resource, string? password, string? username, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, int flags, bool force);
}
