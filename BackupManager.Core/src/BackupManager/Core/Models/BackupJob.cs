namespace BackupManager.Core.Models;

/// <summary>One backup job: what it backs up, when, where it keeps and sends the result.</summary>
public class BackupJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public JobType JobType { get; set; }

    public ScheduleType ScheduleType { get; set; }
    public int IntervalMinutes { get; set; } = 60;
    public TimeSpan? DailyTime { get; set; }
    public DayOfWeek? WeeklyDay { get; set; }
    public DateTime? NextRun { get; set; }
    public DateTime? LastRun { get; set; }

    public string SourceFolder { get; set; } = "";
    public SqlConnectionSettings Database { get; set; } = new();
    public SqlBackupType BackupType { get; set; }
    public bool ShrinkLogBeforeBackup { get; set; }
    public SqlScript? BeforeScript { get; set; }
    public SqlScript? AfterScript { get; set; }

    public RetentionSettings Retention { get; set; } = new();
    public RemoteRetentionSettings RemoteRetention { get; set; } = new();

    public bool UploadAfterBackup { get; set; }
    public bool DeleteLocalAfterUpload { get; set; }
    /// <summary>Null: every enabled destination; empty: no upload.</summary>
    public List<RemoteDestination>? AllowedUploadDestinations { get; set; }

    public bool UseCustomBackupPath { get; set; }
    public string? CustomBackupPath { get; set; }
    public bool UseAlternateSaveCredentials { get; set; }
    public string? SaveUsername { get; set; }
    public string? SavePassword { get; set; }
    /// <summary>A network-user profile from the settings that writes the backup.</summary>
    public Guid? SaveCredentialId { get; set; }

    public bool RetryOnFailure { get; set; }
    public int MaxRetryAttempts { get; set; } = 3;

    /// <summary>The job's own folder when it has one, otherwise <paramref name="defaultPath"/>.</summary>
    public string EffectiveBackupPath(string defaultPath) =>
        UseCustomBackupPath && !string.IsNullOrWhiteSpace(CustomBackupPath) ? CustomBackupPath : defaultPath;
}

/// <summary>How a SQL Server database is reached.</summary>
public class SqlConnectionSettings
{
    public string Server { get; set; } = "";
    public string Database { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool IntegratedSecurity { get; set; }
    /// <summary>Seconds.</summary>
    public int Timeout { get; set; } = 30;
}

/// <summary>A T-SQL script run before or after a database backup.</summary>
public class SqlScript
{
    public bool Enabled { get; set; }
    public string Name { get; set; } = "";
    public string CommandText { get; set; } = "";
}

/// <summary>Which local backups are deleted after a run.</summary>
public class RetentionSettings
{
    public bool Enabled { get; set; }
    public int KeepLastFiles { get; set; }
    public int KeepDays { get; set; }
    public long MaxFolderSizeGB { get; set; }
    public bool DeleteBakAfterZip { get; set; }
}

/// <summary>How many backups are kept at the upload destinations.</summary>
public class RemoteRetentionSettings
{
    public bool Enabled { get; set; }
    public int KeepLastFiles { get; set; }
}
