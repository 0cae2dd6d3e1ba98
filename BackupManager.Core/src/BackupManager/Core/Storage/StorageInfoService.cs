using System.Runtime.InteropServices;
using BackupManager.Core.Localization;
using BackupManager.Core.Models;
using BackupManager.Core.Transfer;
using FluentFTP;

namespace BackupManager.Core.Storage;

/// <summary>Capacity and reachability of the backup folder, the share and the FTP/SFTP server, for the storage cards and connection tests.</summary>
public class StorageInfoService
{
    /// <summary>Capacity of the disk or share holding <paramref name="path"/>, reached with those credentials; may block on the network.</summary>
    public StorageStatusInfo GetPathStorage(string label, string path, string? username, string? password)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return Error(label, Loc.T("storage.no_path"));
            path = path.Trim();
            PathAccess.Connect(path, username, password);
            if (!Directory.Exists(path)) return Error(label, Loc.F("storage.path_not_found", path));
            long total, free;
            if (OperatingSystem.IsWindows())
            {
                if (!GetDiskFreeSpaceEx(path.TrimEnd('\\') + "\\", out var available, out var size, out _))
                    throw new IOException(new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);
                (total, free) = ((long)size, (long)available);
            }
            else
            {
                var drive = new DriveInfo(Path.GetFullPath(path));
                (total, free) = (drive.TotalSize, drive.AvailableFreeSpace);
            }
            return Capacity(total, free, path);
        }
        catch (Exception ex)
        {
            return Error(label, ex.Message);
        }
    }

    /// <summary>Logs in to the FTP (or SFTP) server: SFTP reports the capacity, FTP only what the backup folder holds.</summary>
    public async Task<StorageStatusInfo> GetFtpStorageAsync(string label, FtpSettings ftp)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(ftp.Host)) return Error(label, Loc.T("storage.no_host"));
            var path = RemoteUploadService.RemoteDir(ftp.RemotePath, "");
            if (ftp.UseSftp)
            {
                using var sftp = RemoteUploadService.NewSftpClient(ftp);
                await sftp.ConnectAsync(CancellationToken.None);
                if (!await sftp.ExistsAsync(path)) return NoFolder(path);
                var status = await sftp.GetStatusAsync(path, CancellationToken.None);
                return Capacity((long)(status.TotalBlocks * status.BlockSize), (long)(status.AvailableBlocks * status.BlockSize), path);
            }
            await using var client = RemoteUploadService.NewFtpClient(ftp);
            await client.Connect();
            if (!await client.DirectoryExists(path)) return NoFolder(path);
            var used = (await client.GetListing(path)).Where(i => i.Type == FtpObjectType.File).Sum(i => i.Size);
            await client.Disconnect();
            return new StorageStatusInfo { UsedBytes = used, Note = Loc.T("storage.ftp_no_capacity") };
        }
        catch (Exception ex)
        {
            return Error(label, ex.Message);
        }
    }

    private static StorageStatusInfo NoFolder(string path) => new() { Note = Loc.F("storage.ftp_no_folder", path) };

    private static StorageStatusInfo Capacity(long total, long free, string note) => new()
    {
        HasCapacity = total > 0,
        TotalBytes = total,
        FreeBytes = free,
        UsedBytes = total - free,
        UsedPercent = total > 0 ? Math.Round((total - free) * 100.0 / total, 1) : 0,
        Note = note
    };

    private static StorageStatusInfo Error(string label, string message) =>
        new() { IsError = true, ErrorMessage = Loc.F("storage.error", label, message) };

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetDiskFreeSpaceEx(string directory, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes);
}
