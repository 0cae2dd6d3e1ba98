using BackupManager.Core.Licensing;
using BackupManager.Core.Localization;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Panel;
using BackupManager.Core.Storage;
using FluentFTP;
using Renci.SshNet;

namespace BackupManager.Core.Transfer;

/// <summary>Sends finished backup files to the remote destinations, with retries and remote retention.</summary>
public class RemoteUploadService
{
    private readonly AppSettings _settings;
    private readonly PanelApiClient _panel;
    private readonly LicenseService _license;

    public RemoteUploadService(AppSettings settings, PanelApiClient panel, LicenseService license)
    {
        _settings = settings;
        _panel = panel;
        _license = license;
    }

    /// <summary>
    /// Uploads each file to each destination (into <paramref name="remoteFolder"/> below the destination's own folder),
    /// retrying per <see cref="AppSettings.UploadRetry"/>, then applies <paramref name="retention"/> there.
    /// Ftp, Sftp and FtpRetention all name the one configured FTP server, which gets the files once.
    /// </summary>
    public async Task<IReadOnlyList<UploadResult>> UploadAsync(IReadOnlyList<string> files, string remoteFolder,
        IReadOnlyCollection<RemoteDestination> destinations, RemoteRetentionSettings? retention,
        IProgress<UploadProgress>? progress, CancellationToken ct)
    {
        var keep = retention is { Enabled: true, KeepLastFiles: > 0 } ? retention.KeepLastFiles : 0;
        var results = new List<UploadResult>();
        var ftpDone = false;
        foreach (var destination in destinations.Distinct())
        {
            if (destination is RemoteDestination.Ftp or RemoteDestination.Sftp or RemoteDestination.FtpRetention)
            {
                if (ftpDone) continue;
                ftpDone = true;
            }
            results.Add(await UploadOneAsync(destination, files, remoteFolder, keep, progress, ct));
        }
        return results;
    }

    private async Task<UploadResult> UploadOneAsync(RemoteDestination destination, IReadOnlyList<string> files, string remoteFolder,
        int keep, IProgress<UploadProgress>? progress, CancellationToken ct)
    {
        if (!IsConfigured(destination))
            return new UploadResult(destination, false, Loc.F("transfer.not_configured", destination), 0, 0);
        var retry = _settings.UploadRetry;
        var attempts = retry.Enabled ? Math.Max(1, retry.MaxAttempts) : 1;
        Action<string, long, long> report = (file, sent, total) => progress?.Report(new UploadProgress(destination, file, sent, total));
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var (bytes, deleted) = await SendAsync(destination, files, remoteFolder, keep, report, ct);
                AppLogger.Info($"Upload to {destination}: {files.Count} file(s), {bytes} bytes, {deleted} old file(s) removed.");
                return new UploadResult(destination, true, Loc.F("transfer.uploaded", files.Count), bytes, deleted);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                AppLogger.Error($"Upload to {destination} failed (attempt {attempt} of {attempts}).", ex);
                if (attempt >= attempts) return new UploadResult(destination, false, ex.GetBaseException().Message, 0, 0);
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, retry.DelaySeconds)), ct);
            }
        }
    }

    private bool IsConfigured(RemoteDestination destination) => destination switch
    {
        RemoteDestination.Ftp or RemoteDestination.Sftp or RemoteDestination.FtpRetention => _settings.Ftp.Enabled && !string.IsNullOrWhiteSpace(_settings.Ftp.Host),
        RemoteDestination.Share => _settings.Share.Enabled && !string.IsNullOrWhiteSpace(_settings.Share.Path),
        RemoteDestination.PrivateCloud => _settings.PrivateCloud is { Enabled: true },
        RemoteDestination.GoogleDrive => _settings.GoogleDrive is { Enabled: true, IsConnected: true },
        RemoteDestination.CompanyCloud => _settings.CompanyCloudUpload.Enabled,
        _ => false
    };

    private Task<(long bytes, int deleted)> SendAsync(RemoteDestination destination, IReadOnlyList<string> files, string remoteFolder,
        int keep, Action<string, long, long> report, CancellationToken ct) => destination switch
    {
        RemoteDestination.Share => ShareAsync(files, remoteFolder, keep, report, ct),
        RemoteDestination.PrivateCloud => PrivateCloudUploader.UploadAsync(_settings.PrivateCloud!, files, remoteFolder, keep, report, ct),
        RemoteDestination.GoogleDrive => GoogleDriveUploader.UploadAsync(_settings.GoogleDrive!, files, remoteFolder, keep, report, ct),
        RemoteDestination.CompanyCloud => CompanyCloudAsync(files, ct),
        _ when destination == RemoteDestination.Sftp || _settings.Ftp.UseSftp => SftpAsync(_settings.Ftp, files, remoteFolder, keep, report, ct),
        _ => FtpAsync(_settings.Ftp, files, remoteFolder, keep, report, ct)
    };

    /// <summary>A FluentFTP client for the settings (explicit FTPS when UseSsl), not yet connected.</summary>
    internal static AsyncFtpClient NewFtpClient(FtpSettings f) => new(f.Host.Trim(), f.Username, f.Password, f.Port > 0 ? f.Port : 21)
    {
        Config = { EncryptionMode = f.UseSsl ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None, ConnectTimeout = 15000 }
    };

    /// <summary>An SSH.NET client for the settings with the host-key check attached, not yet connected.</summary>
    internal static SftpClient NewSftpClient(FtpSettings f)
    {
        var client = new SftpClient(f.Host.Trim(), f.Port > 0 ? f.Port : 22, f.Username, f.Password);
        SftpHostKeyVerifier.Attach(client, f.Host.Trim(), f.Port > 0 ? f.Port : 22);
        client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(15);
        return client;
    }

    /// <summary>The remote folder's path below the server's root path.</summary>
    internal static string RemoteDir(string? root, string folder)
    {
        var r = string.IsNullOrWhiteSpace(root) ? "." : root.Trim();
        folder = folder.Trim('/');
        return folder.Length == 0 ? r : r.TrimEnd('/') + "/" + folder;
    }

    /// <summary>
    /// The remote names (given newest first) to delete so that <paramref name="keep"/> backup sets stay, the sets just uploaded
    /// among them; a set is the files that share the stem before the first '.', as local retention counts them.
    /// </summary>
    internal static HashSet<string> OldSets(IEnumerable<string> newestFirst, IEnumerable<string> uploaded, int keep)
    {
        var current = uploaded.Select(SetStem).ToHashSet();
        return newestFirst.GroupBy(SetStem).OrderBy(s => !current.Contains(s.Key)).Skip(keep).SelectMany(s => s).ToHashSet();
    }

    private static string SetStem(string name) => Path.GetFileName(name).Split('.')[0];

    private static async Task<(long, int)> FtpAsync(FtpSettings f, IReadOnlyList<string> files, string remoteFolder, int keep,
        Action<string, long, long> report, CancellationToken ct)
    {
        await using var client = NewFtpClient(f);
        await client.Connect(ct);
        var dir = RemoteDir(f.RemotePath, remoteFolder);
        long bytes = 0;
        foreach (var file in files)
        {
            await using var stream = new ProgressStream(file, (sent, total) => report(file, sent, total));
            var status = await client.UploadStream(stream, dir + "/" + Path.GetFileName(file), FtpRemoteExists.Overwrite, true, null, ct);
            if (status == FtpStatus.Failed) throw new IOException(Loc.F("transfer.upload_failed", Path.GetFileName(file)));
            bytes += stream.Length;
        }
        var deleted = 0;
        if (keep > 0)
            foreach (var old in OldSets((await client.GetListing(dir, ct)).Where(i => i.Type == FtpObjectType.File)
                         .OrderByDescending(i => i.Modified).ThenByDescending(i => i.Name, StringComparer.Ordinal).Select(i => i.Name), files, keep))
            {
                await client.DeleteFile(dir + "/" + old, ct);
                deleted++;
            }
        await client.Disconnect(ct);
        return (bytes, deleted);
    }

    private static async Task<(long, int)> SftpAsync(FtpSettings f, IReadOnlyList<string> files, string remoteFolder, int keep,
        Action<string, long, long> report, CancellationToken ct)
    {
        using var client = NewSftpClient(f);
        await client.ConnectAsync(ct);
        var dir = RemoteDir(f.RemotePath, remoteFolder);
        var path = dir.StartsWith('/') ? "" : ".";
        foreach (var part in dir.Split('/', StringSplitOptions.RemoveEmptyEntries).Where(p => p != "."))
        {
            path += "/" + part;
            if (!await client.ExistsAsync(path, ct)) await client.CreateDirectoryAsync(path, ct);
        }
        long bytes = 0;
        foreach (var file in files)
        {
            await using var stream = new ProgressStream(file, (sent, total) => report(file, sent, total));
            await client.UploadFileAsync(stream, dir + "/" + Path.GetFileName(file), ct);
            bytes += stream.Length;
        }
        var deleted = 0;
        if (keep > 0)
        {
            var listing = new List<Renci.SshNet.Sftp.ISftpFile>();
            await foreach (var item in client.ListDirectoryAsync(dir, ct))
                if (item.IsRegularFile) listing.Add(item);
            foreach (var old in OldSets(listing.OrderByDescending(i => i.LastWriteTimeUtc).ThenByDescending(i => i.Name, StringComparer.Ordinal).Select(i => i.Name), files, keep))
            {
                await client.DeleteFileAsync(dir + "/" + old, ct);
                deleted++;
            }
        }
        client.Disconnect();
        return (bytes, deleted);
    }

    private async Task<(long, int)> ShareAsync(IReadOnlyList<string> files, string remoteFolder, int keep,
        Action<string, long, long> report, CancellationToken ct)
    {
        var share = _settings.Share;
        PathAccess.Connect(share.Path, share.Username, share.Password);
        var dir = Path.Combine(share.Path.Trim(), remoteFolder.Trim('/', '\\'));
        Directory.CreateDirectory(dir);
        long bytes = 0;
        foreach (var file in files)
        {
            await using var source = new ProgressStream(file, (sent, total) => report(file, sent, total));
            await using (var target = File.Create(Path.Combine(dir, Path.GetFileName(file))))
                await source.CopyToAsync(target, ct);
            bytes += source.Length;
        }
        var deleted = 0;
        if (keep > 0)
            foreach (var old in OldSets(new DirectoryInfo(dir).GetFiles().OrderByDescending(i => i.LastWriteTimeUtc)
                         .ThenByDescending(i => i.Name, StringComparer.Ordinal).Select(i => i.Name), files, keep))
            {
                File.Delete(Path.Combine(dir, old));
                deleted++;
            }
        return (bytes, deleted);
    }

    private async Task<(long, int)> CompanyCloudAsync(IReadOnlyList<string> files, CancellationToken ct)
    {
        var key = _license.GetStatus().License?.LicenseKey ?? "";
        long bytes = 0;
        foreach (var file in files)
        {
            var result = await _panel.UploadCompanyCloudAsync(_settings.PanelApi, key, _license.CurrentHardwareId, file, ct);
            if (!result.Success) throw new InvalidOperationException(result.Message);
            bytes += new FileInfo(file).Length;
        }
        return (bytes, 0);
    }
}

/// <summary>How one destination's upload ended.</summary>
public record UploadResult(RemoteDestination Destination, bool Success, string Message, long Bytes, int RetentionDeleted);

/// <summary>Bytes sent so far of one file to one destination.</summary>
public record UploadProgress(RemoteDestination Destination, string File, long BytesSent, long TotalBytes);
