using BackupManager.Core.Storage;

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
    public static NetworkPath? Connect(string path, (string? User, string? Password) credentials) =>
        PathAccess.Connect(path, credentials.User, credentials.Password) is { } share ? new NetworkPath(share) : null;

    public void Dispose() => PathAccess.Disconnect(_share);
}
