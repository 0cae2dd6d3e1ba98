using BackupManager.Core.Models;

namespace BackupManager.Core.Compression;

/// <summary>Makes a backup's archive as <see cref="AppSettings.Compression"/> and <see cref="AppSettings.Security"/> say.</summary>
public class ArchiveService
{
    /// <summary>
    /// Archives a file or folder into <paramref name="outputFolder"/> as <paramref name="baseName"/> plus the format's
    /// extension; returns the files made (several parts when split), ready to upload.
    /// </summary>
    public Task<IReadOnlyList<string>> CreateAsync(string sourcePath, string outputFolder, string baseName,
        IProgress<double>? progress, CancellationToken ct) => throw new NotImplementedException();
}
