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

    /// <summary>On Windows, connects a UNC path's share with the account when one is given; elsewhere nothing to do.</summary>
    public static void Connect(string path, string? username, string? password)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(username) || !path.StartsWith(@"\\", StringComparison.Ordinal))
            return;
        var parts = path.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) throw new IOException(Loc.F("path_access.failed", path));
        var resource = new NetResource { Type = 1, RemoteName = @"\\" + parts[0] + @"\" + parts[1] };
        var rc = WNetAddConnection2(resource, password, username, 0);
        // 1219: already connected to that server with this account or another; the open connection is used.
        if (rc != 0 && rc != 1219)
            throw new IOException(new System.ComponentModel.Win32Exception(rc).Message);
    }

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
}
