namespace BackupManager.Core.Models;

/// <summary>What a job backs up: a folder, or one SQL Server database.</summary>
public enum JobType
{
    Folder,
    Database
}

public enum ScheduleType
{
    Manual,
    Interval,
    Daily,
    Weekly
}

public enum SqlBackupType
{
    Full,
    Differential,
    Log
}

/// <summary>
/// Where an archive is uploaded. <see cref="Ftp"/> is the configured FTP server (plain FTP/FTPS) and
/// <see cref="Sftp"/> the same server over SFTP; <see cref="FtpRetention"/> is the retention copy
/// kept on that server.
/// </summary>
public enum RemoteDestination
{
    Ftp,
    Sftp,
    FtpRetention,
    Share,
    CompanyCloud,
    PrivateCloud,
    GoogleDrive
}
