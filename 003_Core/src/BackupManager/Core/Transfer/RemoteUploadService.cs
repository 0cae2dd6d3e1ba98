using BackupManager.Core.Models;

namespace BackupManager.Core.Transfer;

/// <summary>Sends finished backup files to the remote destinations, with retries and remote retention.</summary>
public class RemoteUploadService
{
    /// <summary>
    /// Uploads each file to each destination (into <paramref name="remoteFolder"/> below the destination's own folder),
    /// retrying per <see cref="AppSettings.UploadRetry"/>, then applies <paramref name="retention"/> there.
    /// </summary>
    public Task<IReadOnlyList<UploadResult>> UploadAsync(IReadOnlyList<string> files, string remoteFolder,
        IReadOnlyCollection<RemoteDestination> destinations, RemoteRetentionSettings? retention,
        IProgress<UploadProgress>? progress, CancellationToken ct) => throw new NotImplementedException();
}

/// <summary>How one destination's upload ended.</summary>
public record UploadResult(RemoteDestination Destination, bool Success, string Message, long Bytes, int RetentionDeleted);

/// <summary>Bytes sent so far of one file to one destination.</summary>
public record UploadProgress(RemoteDestination Destination, string File, long BytesSent, long TotalBytes);
