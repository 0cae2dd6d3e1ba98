namespace BackupManager.Licensing;

/// <summary>The job types a licence allows.</summary>
[Flags]
public enum LicensedJobTypes
{
    None = 0,
    Database = 1,
    File = 2
}

/// <summary>The SQL Server backup types a licence allows.</summary>
[Flags]
public enum LicensedSqlBackupTypes
{
    None = 0,
    Full = 1,
    Differential = 2,
    Log = 4
}

/// <summary>The destination kinds a licence allows.</summary>
[Flags]
public enum LicensedDestinationTypes
{
    None = 0,
    Local = 1,
    Ftp = 2,
    Sftp = 4,
    NetworkShare = 8
}
