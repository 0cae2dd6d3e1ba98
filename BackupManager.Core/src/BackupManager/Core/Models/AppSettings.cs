/*
 * Holds every setting as a tree of plain classes: the root carries general, path, scheduler,
 * logging, service and startup values, and one object each for the upload targets, compression,
 * retries, security and notifications. Property initializers give the defaults of a new instance.
 * Most nested objects are created at once, but PrivateCloud and GoogleDrive start as null and
 * NetworkUsers may be null, so readers must check these first. Only BackupJob and
 * GoogleDriveSettings carry any logic beyond values.
 */
using BackupManager.Core.Utils;

namespace BackupManager.Core.Models;

/// <summary>
/// Every setting of the app and the service, stored as one JSON document in the app database.
/// </summary>
public class AppSettings
{
    public string Language { get; set; } = "en";
    public string CloseBehavior { get; set; } = "Ask";
    public bool ServiceInstallHintDismissed { get; set; }

    public string ApplicationName { get; set; } = "Backup Manager";
    /// <summary>
    /// A job's EffectiveBackupPath returns the default path it is given unless the job has its own
    /// non-blank folder.
    /// </summary>
    public string BackupPath { get; set; } = Path.Combine(AppPaths.DataFolder, "Backups");
    /// <summary>
    /// Computed from the temp folder of the process that creates the instance, so the value depends
    /// on the account running it.
    /// </summary>
    public string TempPath { get; set; } = Path.Combine(Path.GetTempPath(), "BackupManager");
    public string CenterCode { get; set; } = "";
    public string CenterName { get; set; } = "";
    public int SchedulerIntervalMinutes { get; set; } = 1;
    public int MaxConcurrentJobs { get; set; } = 2;

    public bool EnableLogging { get; set; } = true;
    /// <summary>
    /// Uses the names that AppLogger.Configure matches ignoring case; any other name there means
    /// Info.
    /// </summary>
    public string LogLevel { get; set; } = "Info";

    public string ServiceExePath { get; set; } = "";
    public string ServiceName { get; set; } = "BackupManagerService";

    public bool AutoUpdate { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool StartMinimizedToTray { get; set; }

    public FtpSettings Ftp { get; set; } = new();
    public ShareSettings Share { get; set; } = new();
    /// <summary>
    /// These two stay null until configured, unlike the other destination objects.
    /// </summary>
    public PrivateCloudSettings? PrivateCloud { get; set; }
    public GoogleDriveSettings? GoogleDrive { get; set; }
    public CompanyCloudUploadSettings CompanyCloudUpload { get; set; } = new();

    public CompressionSettings Compression { get; set; } = new();
    public PanelApiSettings PanelApi { get; set; } = new();
    public UploadRetrySettings UploadRetry { get; set; } = new();
    public SecuritySettings Security { get; set; } = new();
    public NotificationSettings Notifications { get; set; } = new();

    /// <summary>
    /// BackupJob.SaveCredentialId refers to the Id of one of these profiles; a null list has none
    /// to find.
    /// </summary>
    public List<NetworkCredentialProfile>? NetworkUsers { get; set; } = new();
}

/// <summary>
/// One server serves the RemoteDestination values Ftp, Sftp and FtpRetention; UseSftp chooses the
/// protocol.
/// </summary>
public class FtpSettings
{
    public bool Enabled { get; set; }
    public bool UseSftp { get; set; }
    public string Host { get; set; } = "";
    /// <summary>
    /// The default of 21 does not change when UseSftp is set.
    /// </summary>
    public int Port { get; set; } = 21;
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool UseSsl { get; set; }
    public string RemotePath { get; set; } = "/";
}

public class ShareSettings
{
    public bool Enabled { get; set; }
    public string Path { get; set; } = "";
    public string? Username { get; set; }
    public string? Password { get; set; }
}

/// <summary>S3-compatible storage (Arvan, Liara, R2, MinIO...).</summary>
public class PrivateCloudSettings
{
    /// <summary>
    /// Settings for S3-compatible object storage.
    /// </summary>
    public bool Enabled { get; set; }
    public string? Endpoint { get; set; }
    public string? Region { get; set; }
    public string? Bucket { get; set; }
    public string? AccessKey { get; set; }
    public string? SecretKey { get; set; }
    public string? PathPrefix { get; set; }
    /// <summary>
    /// Path-style addressing puts the bucket in the URL path rather than in the host name.
    /// </summary>
    public bool UsePathStyle { get; set; } = true;
}

public class GoogleDriveSettings
{
    public bool Enabled { get; set; }
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    public string? RefreshToken { get; set; }
    public string? AccountEmail { get; set; }
    public string? FolderName { get; set; }
    public string? FolderId { get; set; }
    /// <summary>One base address for sign-in, token and Drive calls; empty: Google's own hosts.</summary>
    public string? ApiBaseUrl { get; set; }

    /// <summary>Signed in: a refresh token is held.</summary>
    public bool IsConnected => !string.IsNullOrWhiteSpace(RefreshToken);
}

public class CompanyCloudUploadSettings
{
    public bool Enabled { get; set; }
}

public class CompressionSettings
{
    public bool Enabled { get; set; } = true;
    /// <summary>"zip" or "7z".</summary>
    public string Format { get; set; } = "zip";
    public int Level { get; set; } = 5;
    public bool PasswordProtected { get; set; }
    public string Password { get; set; } = "";
    public bool SplitEnabled { get; set; }
    /// <summary>
    /// Split sizes are in megabytes; the default threshold equals four default parts (4096 = 4 ×
    /// 1024).
    /// </summary>
    public int SplitThresholdMb { get; set; } = 4096;
    public int SplitPartSizeMb { get; set; } = 1024;
}

public class PanelApiSettings
{
    public string BaseUrl { get; set; } = "https://panel.example";
}

public class UploadRetrySettings
{
    public bool Enabled { get; set; } = true;
    public int MaxAttempts { get; set; } = 3;
    /// <summary>
    /// The wait between upload attempts, in seconds.
    /// </summary>
    public int DelaySeconds { get; set; } = 30;
}

public class SecuritySettings
{
    public bool EncryptEnabled { get; set; }
    public string Password { get; set; } = "";
}

/// <summary>
/// Each channel has its own Enabled flag besides this one.
/// </summary>
public class NotificationSettings
{
    public bool Enabled { get; set; }
    public bool SendAsImage { get; set; }
    public BaleSettings Bale { get; set; } = new();
    public TelegramSettings Telegram { get; set; } = new();
    public WebhookSettings Webhook { get; set; } = new();
    public EmailSettings Email { get; set; } = new();
    public NotificationTemplates Templates { get; set; } = new();
}

/// <summary>
/// Holds only chat ids; the bot token and API base come from the panel's NotificationBotConfig.
/// </summary>
public class BaleSettings
{
    public bool Enabled { get; set; }
    public List<string> ChatIds { get; set; } = new();
}

public class TelegramSettings
{
    public bool Enabled { get; set; }
    public string BotToken { get; set; } = "";
    /// <summary>The Bot API base; a test points it at the stand-in.</summary>
    public string ApiBaseUrl { get; set; } = "https://api.telegram.org";
    public List<string> ChatIds { get; set; } = new();
}

public class WebhookSettings
{
    public bool Enabled { get; set; }
    public string Url { get; set; } = "";
}

public class EmailSettings
{
    public bool Enabled { get; set; }
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    /// <summary>
    /// The defaults pair port 587 with SSL on.
    /// </summary>
    public bool UseSsl { get; set; } = true;
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string FromAddress { get; set; } = "";
    public List<string> ToAddresses { get; set; } = new();
}

/// <summary>Message templates; an empty one means the built-in default.</summary>
public class NotificationTemplates
{
    public string BackupSuccess { get; set; } = "";
    public string BackupFailed { get; set; } = "";
    public string UploadSuccess { get; set; } = "";
    public string UploadFailed { get; set; } = "";
}

/// <summary>A saved Windows/network account that jobs use to reach shares.</summary>
public class NetworkCredentialProfile
{
    /// <summary>
    /// A new profile gets a fresh GUID; this is the value a job stores in SaveCredentialId.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
}
