using System.Runtime.InteropServices;

namespace BackupManager.Core.Engine;

/// <summary>Connects to a UNC share with a given account for the life of the returned object (Windows only).</summary>
internal sealed class NetworkPath : IDisposable
{
    private readonly string _share;

    private NetworkPath(string share)
    {
        _share = share;
    }

    /// <summary>Null when no connection is needed: not Windows, not a UNC path, or no user.</summary>
    public static NetworkPath? Connect(string path, (string? User, string? Password) credentials)
    {
        if (!OperatingSystem.IsWindows() || !path.StartsWith(@"\\") || string.IsNullOrWhiteSpace(credentials.User)) return null;
        var parts = path.TrimStart('\\').Split('\\');
        if (parts.Length < 2) return null;
        var share = $@"\\{parts[0]}\{parts[1]}";
        var resource = new NetResource { Type = 1, RemoteName = share };
        var error = WNetAddConnection2(resource, credentials.Password, credentials.User, 0);
        if (error is not 0 and not 1219) throw new IOException(Localization.Loc.F("engine.share_connect_failed", share, new System.ComponentModel.Win32Exception(error).Message));
        return new NetworkPath(share);
    }

    public void Dispose() => WNetCancelConnection2(_share, 0, true);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class NetResource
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
    private static extern int WNetAddConnection2(NetResource resource, string? password, string? user, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, int flags, bool force);
}
