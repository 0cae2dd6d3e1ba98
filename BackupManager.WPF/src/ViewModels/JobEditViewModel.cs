/*
 * Drives a six-step wizard that creates or edits one BackupJob. The constructor copies the job's
 * fields into bindable properties and fills in defaults for zeros and nulls. The user moves
 * between steps with Next, Back and GoToStep. Save then writes every property back into the same
 * job object and raises RequestClose. Nothing reaches the job before Save, so Cancel leaves it
 * untouched. ValidateStep checks each step when it is left, and checks all steps again at save
 * time. Separate async test commands reload the stored settings and probe SQL Server, the save
 * path, FTP/SFTP, a share, two cloud services and Google Drive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using BackupManager.Core.Config;
using BackupManager.Core.History;
using BackupManager.Core.Licensing;
using BackupManager.Core.Localization;
using BackupManager.Core.Models;
using BackupManager.Core.Engine;
using BackupManager.Core.Sql;
using BackupManager.Core.Storage;
using BackupManager.Core.Panel;
using BackupManager.Core.Transfer;
using BackupManager.WPF.Common;

namespace BackupManager.WPF.ViewModels;

/// <summary>
/// Wizard state for one job. It keeps a private working copy of every editable value, and touches
/// the BackupJob only in Save.
/// </summary>
public class JobEditViewModel : ViewModelBase
{
    /// <summary>
    /// The job being edited. For an existing job this is the caller's own instance, which Save
    /// changes in place. For a new job it is a fresh BackupJob.
    /// </summary>
    private readonly BackupJob _job;
    /// <summary>
    /// True when the constructor received null. It selects the titles and the Daily schedule
    /// default.
    /// </summary>
    private readonly bool _isNew;
    private readonly SettingsStore _settingsStore;
    private readonly StorageInfoService _storageInfo;
    private readonly PanelApiClient _panelApiClient;
    private readonly BackupManager.Core.Licensing.LicenseService _licenseService;
    private readonly HistoryStore _historyStore;

    /// <summary>
    /// Number of wizard pages. Indices run from 0 to StepCount - 1. CurrentStep clamps to this
    /// range, and Save validates this many steps.
    /// </summary>
    public const int StepCount = 6;

    /// <summary>
    /// Every service argument must be non-null and throws ArgumentNullException otherwise. Only the
    /// job itself may be null, which starts a new one.
    /// </summary>
    public JobEditViewModel(BackupJob? existing, SettingsStore settingsStore, StorageInfoService storageInfo,
                            PanelApiClient panelApiClient, BackupManager.Core.Licensing.LicenseService licenseService,
                            HistoryStore historyStore)
    {
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        _storageInfo = storageInfo ?? throw new ArgumentNullException(nameof(storageInfo));
        _panelApiClient = panelApiClient ?? throw new ArgumentNullException(nameof(panelApiClient));
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        _historyStore = historyStore ?? throw new ArgumentNullException(nameof(historyStore));

        // The new-or-edit decision rests only on whether an existing job was passed.
        _isNew = existing == null;
        _job = existing ?? new BackupJob();

        _name = _job.Name;
        _enabled = _job.Enabled;
        _jobType = _job.JobType;
        // A new job starts as Daily. An edited job keeps its stored schedule type.
        _scheduleType = _isNew ? ScheduleType.Daily : _job.ScheduleType;
        // A stored interval of 0 is read as unset and shown as 60 minutes.
        _intervalMinutes = _job.IntervalMinutes == 0 ? 60 : _job.IntervalMinutes;
        // The stored daily time is shown as zero-padded hours and minutes, for example 7h5m
        // becomes "07:05". A job without a time shows "00:00".
        _dailyTimeText = _job.DailyTime is { } dailyTime ? $"{dailyTime.Hours:00}:{dailyTime.Minutes:00}" : "00:00";
        // A job with no stored weekday defaults to today's day of the week.
        _weeklyDay = _job.WeeklyDay ?? DateTime.Now.DayOfWeek;
        _sourceFolder = _job.SourceFolder;
        _dbServer = _job.Database.Server;
        _dbDatabase = _job.Database.Database;
        _dbUsername = _job.Database.Username;
        _dbPassword = _job.Database.Password;
        _dbIntegratedSecurity = _job.Database.IntegratedSecurity;
        // A stored timeout of 0 is shown as 30. Save writes back whatever the field holds.
        _dbTimeout = _job.Database.Timeout == 0 ? 30 : _job.Database.Timeout;
        _backupType = _job.BackupType;
        _retentionEnabled = _job.Retention.Enabled;
        _retentionKeepLastFiles = _job.Retention.KeepLastFiles;
        _retentionKeepDays = _job.Retention.KeepDays;
        _retentionMaxFolderSizeGb = _job.Retention.MaxFolderSizeGB;
        _retentionDeleteBakAfterZip = _job.Retention.DeleteBakAfterZip;
        _deleteLocalAfterUpload = _job.DeleteLocalAfterUpload;
        // With a null destination list, Count is null and null != 0 is true, so the stored flag is
        // kept. With an empty list the upload switch is shown as off even if the stored flag is
        // on.
        _uploadAfterBackup = _job.UploadAfterBackup && _job.AllowedUploadDestinations?.Count != 0;
        // AllowedUploadDestinations == null (önceki sürüm / varsayılan) => hepsi geçerli.
        if (_job.AllowedUploadDestinations == null)
        {
            // All five destination checkboxes start ticked, because a null list means every
            // destination is allowed.
            _uploadFtp = _uploadShare = _uploadCompanyCloud = _uploadPrivateCloud = _uploadGoogleDrive = true;
        }
        else
        {
            // Either FTP entry in the stored list ticks the single FTP box. Save writes both
            // entries when that box is ticked.
            _uploadFtp = _job.AllowedUploadDestinations.Contains(RemoteDestination.Ftp)
                      || _job.AllowedUploadDestinations.Contains(RemoteDestination.FtpRetention);
            _uploadShare = _job.AllowedUploadDestinations.Contains(RemoteDestination.Share);
            _uploadCompanyCloud = _job.AllowedUploadDestinations.Contains(RemoteDestination.CompanyCloud);
            _uploadPrivateCloud = _job.AllowedUploadDestinations.Contains(RemoteDestination.PrivateCloud);
            _uploadGoogleDrive = _job.AllowedUploadDestinations.Contains(RemoteDestination.GoogleDrive);
        }
        _useCustomBackupPath = _job.UseCustomBackupPath;
        // Null custom path and credential strings become empty strings, so the bound text boxes
        // never receive null.
        _customBackupPath = _job.CustomBackupPath ?? "";
        _useAlternateSaveCredentials = _job.UseAlternateSaveCredentials;
        _saveUsername = _job.SaveUsername ?? "";
        _savePassword = _job.SavePassword ?? "";
        { var networkUsers = _settingsStore.Load().NetworkUsers ?? new List<NetworkCredentialProfile>();  var options = new List<NetworkUserOption> { new NetworkUserOption(Guid.Empty, Loc.T("jobedit.netuser_none")) }; foreach (var u in networkUsers) options.Add(new NetworkUserOption(u.Id, u.Name)); NetworkUserOptions = options;  _selectedNetworkUserId = _job.SaveCredentialId ?? Guid.Empty; _networkUserMode = _job.SaveCredentialId != null || (networkUsers.Count > 0 && !_job.UseAlternateSaveCredentials) ? "list" : "manual"; }
        _retryOnFailure = _job.RetryOnFailure;
        // A stored retry count of 0 is shown as 3.
        _maxRetryAttempts = _job.MaxRetryAttempts == 0 ? 3 : _job.MaxRetryAttempts;
        _remoteRetentionEnabled = _job.RemoteRetention.Enabled;
        _remoteRetentionKeepLastFiles = _job.RemoteRetention.KeepLastFiles;
        _shrinkLogBeforeBackup = _job.ShrinkLogBeforeBackup;
        // Missing scripts load as disabled with empty text.
        _beforeScriptEnabled = _job.BeforeScript?.Enabled ?? false;
        _beforeScriptText = _job.BeforeScript?.CommandText ?? "";
        _afterScriptEnabled = _job.AfterScript?.Enabled ?? false;
        _afterScriptText = _job.AfterScript?.CommandText ?? "";

        // Save takes an object parameter, so the same method also serves the final Next step,
        // which passes null.
        SaveCommand = new RelayCommand(Save);
        // Cancel only raises RequestClose(false). Nothing has been copied into the job at this
        // point.
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke(false));

        // The seven test commands are assigned here, replacing their null! initialisers before any
        // binding can read them.
        InitConnectivityCommands();
        NextCommand = new RelayCommand(Next, () => true);
        // Back is enabled only past the first page. CurrentStep's setter re-raises
        // CanExecuteChanged so this predicate is re-read.
        BackCommand = new RelayCommand(Back, () => CurrentStep > 0);
        BrowseBackupPathCommand = new RelayCommand(_ => BrowseBackupPath());
        BrowseSourceFolderCommand = new RelayCommand(_ => BrowseSourceFolder());
        // The selection commands take the enum member name as a string from the view. A parameter
        // that does not parse is silently ignored.
        SelectJobTypeCommand = new RelayCommand(p =>
        {
            if (p is string s && Enum.TryParse<JobType>(s, out var jt)) JobType = jt;
        });
        SelectScheduleCommand = new RelayCommand(p =>
        {
            if (p is string s && Enum.TryParse<ScheduleType>(s, out var st)) ScheduleType = st;
        });
        SelectWeekDayCommand = new RelayCommand(p =>
        {
            if (p is string s && Enum.TryParse<DayOfWeek>(s, out var d)) WeeklyDay = d;
        });
        SelectBackupTypeCommand = new RelayCommand(p =>
        {
            if (p is string s && Enum.TryParse<SqlBackupType>(s, out var bt)) BackupType = bt;
        });
        SetIntervalMinutesCommand = new RelayCommand(p =>
        {
            // Only positive whole numbers are accepted, for example "30". "0", "-5" or "abc" leave
            // the interval unchanged.
            if (int.TryParse(p?.ToString(), out var v) && v > 0) IntervalMinutes = v;
        });
        GoToStepCommand = new RelayCommand(p =>
        {
            // Jumps go only to the current step or an earlier one. From step 3, a parameter of "1"
            // moves back, while "5" is ignored. Pages ahead can only be reached through Next,
            // which validates first.
            if (int.TryParse(p?.ToString(), out var s) && s >= 0 && s < StepCount && s <= CurrentStep) CurrentStep = s;
        });
    }

    // --- Server connections page -------------------------------------------

    private async Task<AppSettings> FreshSettingsAsync()
        => await Task.Run(() => _settingsStore.Load());

    /// <summary>
    /// AltSaveUsername and AltSavePassword are aliases that read and write the same backing values
    /// as SaveUsername and SavePassword.
    /// </summary>
    public string? AltSaveUsername { get => SaveUsername; set => SaveUsername = value; }
    public string? AltSavePassword { get => SavePassword; set => SavePassword = value; }
    /// <summary>
    /// RetryEnabled writes the same field as RetryOnFailure, and RetryCount the same field as
    /// MaxRetryAttempts. Both also refresh the review text that shows the retry setting.
    /// </summary>
    public bool RetryEnabled { get => RetryOnFailure; set { if (SetProperty(ref _retryOnFailure, value)) { OnPropertyChanged(nameof(RetryEnabled)); OnPropertyChanged(nameof(ReviewDestination)); } } }
    public int RetryCount { get => MaxRetryAttempts; set { if (SetProperty(ref _maxRetryAttempts, value)) { OnPropertyChanged(nameof(RetryCount)); OnPropertyChanged(nameof(ReviewDestination)); } } }

    /// <summary>
    /// Each test target has its own state object holding a busy flag, a message and a kind. That
    /// lets several tests run and show results independently.
    /// </summary>
    private readonly ConnectionTestState SqlTest = new();
    private readonly ConnectionTestState SavePathTest = new();
    private readonly ConnectionTestState FtpTest = new();
    private readonly ConnectionTestState ShareTest = new();
    private readonly ConnectionTestState CompanyCloudTest = new();
    private readonly ConnectionTestState PrivateCloudTest = new();
    private readonly ConnectionTestState GoogleDriveTest = new();

    public AsyncRelayCommand TestSqlConnectionCommand { get; private set; } = null!;
    public AsyncRelayCommand TestSavePathCommand { get; private set; } = null!;
    public AsyncRelayCommand TestFtpCommand { get; private set; } = null!;
    public AsyncRelayCommand TestShareCommand { get; private set; } = null!;
    public AsyncRelayCommand TestCompanyCloudCommand { get; private set; } = null!;
    public AsyncRelayCommand TestPrivateCloudCommand { get; private set; } = null!;
    public AsyncRelayCommand TestGoogleDriveCommand { get; private set; } = null!;

    /// <summary>
    /// The same four-member pattern repeats for every target. Setting the Testing flag also
    /// re-announces CanTest, which is the inverse of the busy flag.
    /// </summary>
    public bool SqlTesting { get => SqlTest.IsBusy; private set { SqlTest.IsBusy = value; OnPropertyChanged(nameof(SqlTesting)); OnPropertyChanged(nameof(CanTestSql)); } }
    public string SqlTestMessage { get => SqlTest.Message; private set { SqlTest.Message = value; OnPropertyChanged(nameof(SqlTestMessage)); } }
    public string SqlTestKind { get => SqlTest.Kind; private set { SqlTest.Kind = value; OnPropertyChanged(nameof(SqlTestKind)); } }
    public bool CanTestSql => !SqlTesting;

    public bool SavePathTesting { get => SavePathTest.IsBusy; private set { SavePathTest.IsBusy = value; OnPropertyChanged(nameof(SavePathTesting)); OnPropertyChanged(nameof(CanTestSavePath)); } }
    public string SavePathTestMessage { get => SavePathTest.Message; private set { SavePathTest.Message = value; OnPropertyChanged(nameof(SavePathTestMessage)); } }
    public string SavePathTestKind { get => SavePathTest.Kind; private set { SavePathTest.Kind = value; OnPropertyChanged(nameof(SavePathTestKind)); } }
    public bool CanTestSavePath => !SavePathTesting;

    public bool FtpTesting { get => FtpTest.IsBusy; private set { FtpTest.IsBusy = value; OnPropertyChanged(nameof(FtpTesting)); OnPropertyChanged(nameof(CanTestFtp)); } }
    public string FtpTestMessage { get => FtpTest.Message; private set { FtpTest.Message = value; OnPropertyChanged(nameof(FtpTestMessage)); } }
    public string FtpTestKind { get => FtpTest.Kind; private set { FtpTest.Kind = value; OnPropertyChanged(nameof(FtpTestKind)); } }
    public bool CanTestFtp => !FtpTesting;

    public bool ShareTesting { get => ShareTest.IsBusy; private set { ShareTest.IsBusy = value; OnPropertyChanged(nameof(ShareTesting)); OnPropertyChanged(nameof(CanTestShare)); } }
    public string ShareTestMessage { get => ShareTest.Message; private set { ShareTest.Message = value; OnPropertyChanged(nameof(ShareTestMessage)); } }
    public string ShareTestKind { get => ShareTest.Kind; private set { ShareTest.Kind = value; OnPropertyChanged(nameof(ShareTestKind)); } }
    public bool CanTestShare => !ShareTesting;

    public bool CompanyCloudTesting { get => CompanyCloudTest.IsBusy; private set { CompanyCloudTest.IsBusy = value; OnPropertyChanged(nameof(CompanyCloudTesting)); OnPropertyChanged(nameof(CanTestCompanyCloud)); } }
    public string CompanyCloudTestMessage { get => CompanyCloudTest.Message; private set { CompanyCloudTest.Message = value; OnPropertyChanged(nameof(CompanyCloudTestMessage)); } }
    public string CompanyCloudTestKind { get => CompanyCloudTest.Kind; private set { CompanyCloudTest.Kind = value; OnPropertyChanged(nameof(CompanyCloudTestKind)); } }
    public bool CanTestCompanyCloud => !CompanyCloudTesting;

    public bool PrivateCloudTesting { get => PrivateCloudTest.IsBusy; private set { PrivateCloudTest.IsBusy = value; OnPropertyChanged(nameof(PrivateCloudTesting)); OnPropertyChanged(nameof(CanTestPrivateCloud)); } }
    public string PrivateCloudTestMessage { get => PrivateCloudTest.Message; private set { PrivateCloudTest.Message = value; OnPropertyChanged(nameof(PrivateCloudTestMessage)); } }
    public string PrivateCloudTestKind { get => PrivateCloudTest.Kind; private set { PrivateCloudTest.Kind = value; OnPropertyChanged(nameof(PrivateCloudTestKind)); } }
    public bool CanTestPrivateCloud => !PrivateCloudTesting;

    public bool GoogleDriveTesting { get => GoogleDriveTest.IsBusy; private set { GoogleDriveTest.IsBusy = value; OnPropertyChanged(nameof(GoogleDriveTesting)); OnPropertyChanged(nameof(CanTestGoogleDrive)); } }
    public string GoogleDriveTestMessage { get => GoogleDriveTest.Message; private set { GoogleDriveTest.Message = value; OnPropertyChanged(nameof(GoogleDriveTestMessage)); } }
    public string GoogleDriveTestKind { get => GoogleDriveTest.Kind; private set { GoogleDriveTest.Kind = value; OnPropertyChanged(nameof(GoogleDriveTestKind)); } }
    public bool CanTestGoogleDrive => !GoogleDriveTesting;

    private void InitConnectivityCommands()
    {
        // The command parameter is ignored. Each command just starts its test method.
        TestSqlConnectionCommand  = new AsyncRelayCommand(_  => TestSqlConnectionAsync());
        TestSavePathCommand       = new AsyncRelayCommand(_  => TestSavePathAsync());
        TestFtpCommand            = new AsyncRelayCommand(_  => TestFtpAsync());
        TestShareCommand          = new AsyncRelayCommand(_  => TestShareAsync());
        TestCompanyCloudCommand   = new AsyncRelayCommand(_  => TestCompanyCloudAsync());
        TestPrivateCloudCommand   = new AsyncRelayCommand(_  => TestPrivateCloudAsync());
        TestGoogleDriveCommand    = new AsyncRelayCommand(_  => TestGoogleDriveAsync());
    }

    /// <summary>
    /// The result kind is a plain string. This method uses "Info" while busy, "Success" or "Error"
    /// at the end, and whatever Warn stores for missing input.
    /// </summary>
    private async Task TestSqlConnectionAsync()
    {
        // Missing server or database gives a warning without contacting anything. The Warn result
        // is pushed back through the setters so bindings see it.
        if (string.IsNullOrWhiteSpace(DbServer) || string.IsNullOrWhiteSpace(DbDatabase))
        {
            SqlTest.Warn(Loc.T("jobedit.test.sql_empty"));
            SqlTesting = false;
            SqlTestMessage = SqlTest.Message;
            SqlTestKind = SqlTest.Kind;
            return;
        }

        SqlTesting = true;
        SqlTestKind = "Info";
        SqlTestMessage = Loc.T("jobedit.test.busy");
        try
        {
            // Builds a throw-away connection from the current unsaved wizard fields. Server,
            // database and username are trimmed; the password is used exactly as typed. A timeout
            // of 0 is sent as 30.
            var connSettings = new SqlConnectionSettings
            {
                Server = DbServer.Trim(),
                Database = DbDatabase.Trim(),
                Username = DbUsername.Trim(),
                Password = DbPassword,
                IntegratedSecurity = DbIntegratedSecurity,
                Timeout = DbTimeout == 0 ? 30 : DbTimeout
            };
            var sql    = new SqlServerHelper(connSettings);
            // A failed connection returns detail text that goes into the localized failure
            // message. A thrown exception is reported the same way in the catch below.
            var (ok, detail) = await sql.TestConnectionDetailedAsync();
            SqlTestKind    = ok ? "Success" : "Error";
            SqlTestMessage = ok
                ? Loc.T("jobedit.test.sql_ok")
                : Loc.F("jobedit.test.sql_failed_detail", detail);
        }
        catch (Exception ex)
        {
            SqlTestKind    = "Error";
            SqlTestMessage = Loc.F("jobedit.test.sql_failed_detail", ex.Message);
        }
        finally
        {
            // The finally block clears the busy flag on success, failure and exception alike,
            // which re-enables the test button.
            SqlTesting = false;
        }
    }

    private async Task TestSavePathAsync()
    {
        // Settings are reloaded first because, with the custom path off, the target is the global
        // BackupPath from settings.
        var settings = await FreshSettingsAsync();
        var target = UseCustomBackupPath ? CustomBackupPath : settings.BackupPath;
        // An empty target gives a warning and returns before the busy flag is set.
        if (string.IsNullOrWhiteSpace(target))
        {
            SavePathTest.Warn(Loc.T("jobedit.test.path_empty"));
            SavePathTesting = false;
            SavePathTestMessage = SavePathTest.Message;
            SavePathTestKind = SavePathTest.Kind;
            return;
        }
        SavePathTesting = true;
        SavePathTestKind = "Info";
        SavePathTestMessage = Loc.T("jobedit.test.busy");
        try
        {
            string? user = null, pass = null;
            // Credentials are chosen as Save keeps them: in manual mode a non-blank alternate username,
            // in list mode the selected profile, else the global share credentials. A selected
            // profile id that no longer exists in settings leaves user and pass null.
            if (IsNetworkUserManual && UseAlternateSaveCredentials && !string.IsNullOrWhiteSpace(AltSaveUsername))
            {
                user = AltSaveUsername;
                pass = AltSavePassword;
            }
            else if (IsNetworkUserFromList && SelectedNetworkUserId is Guid id && id != Guid.Empty)
            {
                var nu = settings.NetworkUsers?.FirstOrDefault(x => x.Id == id);
                user = nu?.Username;
                pass = nu?.Password;
            }
            else
            {
                user = settings.Share?.Username;
                pass = settings.Share?.Password;
            }
            // The message from PathAccess is shown unchanged for both success and failure.
            var (ok, msg) = await PathAccess.TestAsync(target, user, pass);
            SavePathTestKind = ok ? "Success" : "Error";
            SavePathTestMessage = msg;
        }
        catch (Exception ex)
        {
            SavePathTestKind = "Error";
            SavePathTestMessage = ex.Message;
        }
        finally
        {
            SavePathTesting = false;
            // With the custom path off, the outcome is wiped as soon as the test ends. This
            // matches what the UseCustomBackupPath setter does when the option is switched off.
            if (!UseCustomBackupPath) { SavePathTest.Clear(); SavePathTestMessage = ""; SavePathTestKind = ""; }
        }
    }

    /// <summary>
    /// Tests the globally configured FTP/SFTP target, not anything entered in this wizard.
    /// </summary>
    private async Task TestFtpAsync()
    {
        FtpTesting = true;
        FtpTestKind = "Info";
        FtpTestMessage = Loc.T("jobedit.test.busy");
        try
        {
            var settings = await FreshSettingsAsync();
            var f = settings.Ftp;
            // A disabled FTP target, or one with a blank host, gives a warning without any network
            // call.
            if (!f.Enabled || string.IsNullOrWhiteSpace(f.Host))
            {
                FtpTest.Warn(Loc.T("jobedit.test.ftp_not_configured"));
                FtpTestMessage = FtpTest.Message;
                FtpTestKind = FtpTest.Kind;
                return;
            }
            // Copies the stored values into a new settings object with Enabled forced to true, so
            // the probe runs regardless of that flag.
            var ftp = new FtpSettings
            {
                Enabled = true,
                Host = f.Host,
                Port = f.Port,
                Username = f.Username,
                Password = f.Password,
                UseSsl = f.UseSsl,
                RemotePath = f.RemotePath,
                UseSftp = f.UseSftp
            };
            if (ftp.UseSftp)
            {
                // TestSftp is synchronous, so it runs on a pool thread to keep the UI responsive.
                var (ok, msg) = await Task.Run(() => TestSftp(ftp));
                FtpTestKind = ok ? "Success" : "Error";
                FtpTestMessage = msg;
                return;
            }
            var info = await _storageInfo.GetFtpStorageAsync("FTP", ftp);
            FtpTestKind = info.IsError ? "Error" : "Success";
            // A failure without its own message falls back to the generic localized FTP failure
            // text.
            FtpTestMessage = info.IsError ? (info.ErrorMessage ?? Loc.T("storage_target.ftp_failed")) : Loc.T("storage_target.ftp_ok");
        }
        catch (Exception ex)
        {
            FtpTestKind = "Error";
            FtpTestMessage = ex.Message;
        }
        finally
        {
            FtpTesting = false;
        }
    }

    /// <summary>
    /// Connects with the stored host, port and password login and a 15-second timeout, then checks
    /// whether the remote folder exists. Any exception becomes (false, message).
    /// </summary>
    private static (bool ok, string message) TestSftp(FtpSettings ftp)
    {
        try
        {
            using var sftp = new Renci.SshNet.SftpClient(ftp.Host, ftp.Port, ftp.Username, ftp.Password);
            // The host key verifier is attached before Connect, so it is in place for the
            // handshake.
            SftpHostKeyVerifier.Attach(sftp, ftp.Host, ftp.Port);
            sftp.ConnectionInfo.Timeout = TimeSpan.FromSeconds(15);
            sftp.Connect();
            var exists = sftp.Exists(ftp.RemotePath);
            sftp.Disconnect();
            // A missing remote folder still counts as success, because the connection worked; only
            // the message differs and names the folder.
            return exists ? (true, Loc.T("storage_target.sftp_ok")) : (true, Loc.F("storage_target.sftp_ok_no_folder", ftp.RemotePath));
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private async Task TestShareAsync()
    {
        ShareTesting = true;
        ShareTestKind = "Info";
        ShareTestMessage = Loc.T("jobedit.test.busy");
        try
        {
            var settings = await FreshSettingsAsync();
            var share = settings.Share;
            if (!share.Enabled || string.IsNullOrWhiteSpace(share.Path))
            {
                ShareTest.Warn(Loc.T("jobedit.test.share_not_configured"));
                ShareTestMessage = ShareTest.Message;
                ShareTestKind = ShareTest.Kind;
                return;
            }
            // GetPathStorage is synchronous and may touch the network, so it runs through
            // Task.Run.
            var info = await Task.Run(() => _storageInfo.GetPathStorage("Share", share.Path, share.Username, share.Password));
            ShareTestKind = info.IsError ? "Error" : "Success";
            ShareTestMessage = info.IsError ? (info.ErrorMessage ?? Loc.T("storage_target.path_inaccessible")) : Loc.T("storage_target.path_ok");
        }
        catch (Exception ex)
        {
            ShareTestKind = "Error";
            ShareTestMessage = ex.Message;
        }
        finally
        {
            ShareTesting = false;
        }
    }

    /// <summary>
    /// Runs three checks in order: the feature is enabled in settings, the license permits cloud
    /// upload, and the panel API answers a server-time request. Only the last one touches the
    /// network.
    /// </summary>
    private async Task TestCompanyCloudAsync()
    {
        CompanyCloudTesting = true;
        CompanyCloudTestKind = "Info";
        CompanyCloudTestMessage = Loc.T("jobedit.test.busy");
        try
        {
            var settings = await FreshSettingsAsync();
            if (!settings.CompanyCloudUpload.Enabled)
            {
                CompanyCloudTest.Warn(Loc.T("jobedit.test.company_not_enabled"));
                CompanyCloudTestMessage = CompanyCloudTest.Message;
                CompanyCloudTestKind = CompanyCloudTest.Kind;
                return;
            }
            var status = _licenseService.GetStatus();
            // A status without a license object passes this check. Only a present license with the
            // flag off blocks the test.
            if (status.License != null && !status.License.CloudUploadEnabled)
            {
                CompanyCloudTest.Warn(Loc.T("jobedit.test.company_not_licensed"));
                CompanyCloudTestMessage = CompanyCloudTest.Message;
                CompanyCloudTestKind = CompanyCloudTest.Kind;
                return;
            }
            var serverTime = await _panelApiClient.GetServerTimeAsync(settings.PanelApi);
            // A null server time is treated as unreachable. Success here means only that the panel
            // answered.
            if (serverTime == null)
            {
                CompanyCloudTestKind = "Error";
                CompanyCloudTestMessage = Loc.T("jobedit.test.company_unreachable");
                return;
            }
            CompanyCloudTestKind = "Success";
            CompanyCloudTestMessage = Loc.T("jobedit.test.company_ok");
        }
        catch (Exception ex)
        {
            CompanyCloudTestKind = "Error";
            CompanyCloudTestMessage = ex.Message;
        }
        finally
        {
            CompanyCloudTesting = false;
        }
    }

    private async Task TestPrivateCloudAsync()
    {
        PrivateCloudTesting = true;
        PrivateCloudTestKind = "Info";
        PrivateCloudTestMessage = Loc.T("jobedit.test.busy");
        try
        {
            var settings = await FreshSettingsAsync();
            var pc = settings.PrivateCloud;
            // A disabled private cloud, or one with a blank endpoint, is reported as not
            // configured.
            if (!pc.Enabled || string.IsNullOrWhiteSpace(pc.Endpoint))
            {
                PrivateCloudTest.Warn(Loc.T("jobedit.test.private_not_configured"));
                PrivateCloudTestMessage = PrivateCloudTest.Message;
                PrivateCloudTestKind = PrivateCloudTest.Kind;
                return;
            }
            var (ok, message) = await PrivateCloudUploader.TestAsync(pc);
            PrivateCloudTestKind = ok ? "Success" : "Error";
            PrivateCloudTestMessage = message;
        }
        catch (Exception ex)
        {
            PrivateCloudTestKind = "Error";
            PrivateCloudTestMessage = ex.Message;
        }
        finally
        {
            PrivateCloudTesting = false;
        }
    }

    private async Task TestGoogleDriveAsync()
    {
        GoogleDriveTesting = true;
        GoogleDriveTestKind = "Info";
        GoogleDriveTestMessage = Loc.T("jobedit.test.busy");
        try
        {
            var settings = await FreshSettingsAsync();
            var g = settings.GoogleDrive;
            // Google Drive must be both enabled and connected before the uploader test runs.
            if (!g.Enabled || !g.IsConnected)
            {
                GoogleDriveTest.Warn(Loc.T("jobedit.test.gdrive_not_enabled"));
                GoogleDriveTestMessage = GoogleDriveTest.Message;
                GoogleDriveTestKind = GoogleDriveTest.Kind;
                return;
            }
            // The third tuple element from the uploader test is not used here.
            var (ok, message, _) = await GoogleDriveUploader.TestAsync(g);
            GoogleDriveTestKind = ok ? "Success" : "Error";
            GoogleDriveTestMessage = message;
        }
        catch (Exception ex)
        {
            GoogleDriveTestKind = "Error";
            GoogleDriveTestMessage = ex.Message;
        }
        finally
        {
            GoogleDriveTesting = false;
        }
    }

    /// <summary>
    /// These arrays list every enum value in declaration order, for binding option lists.
    /// </summary>
    public JobType[] JobTypes { get; } = Enum.GetValues<JobType>();
    public ScheduleType[] ScheduleTypes { get; } = Enum.GetValues<ScheduleType>();
    public SqlBackupType[] BackupTypes { get; } = Enum.GetValues<SqlBackupType>();

    /// <summary>
    /// The edit title uses the stored job name, so it does not change while Name is being edited.
    /// </summary>
    public string Title => _isNew ? Loc.T("jobedit.title_new") : Loc.F("jobedit.title_edit", _job.Name);

    // --- Adım / wizard ------------------------------------------------------

    private int _currentStep;
    public int CurrentStep
    {
        get => _currentStep;
        set
        {
            // The value is clamped before comparison. Setting 7 gives 5 and setting -1 gives 0. If
            // the clamped value equals the current one, no notifications fire.
            if (SetProperty(ref _currentStep, Math.Clamp(value, 0, StepCount - 1)))
            {
                OnPropertyChanged(nameof(IsStep0));
                OnPropertyChanged(nameof(IsStep1));
                OnPropertyChanged(nameof(IsStep2));
                OnPropertyChanged(nameof(IsStep3));
                OnPropertyChanged(nameof(IsStep4));
                OnPropertyChanged(nameof(IsStep5));
                OnPropertyChanged(nameof(Step0Done));
                OnPropertyChanged(nameof(Step1Done));
                OnPropertyChanged(nameof(Step2Done));
                OnPropertyChanged(nameof(Step3Done));
                OnPropertyChanged(nameof(Step4Done));
                OnPropertyChanged(nameof(IsFirstStep));
                OnPropertyChanged(nameof(IsLastStep));
                OnPropertyChanged(nameof(IsNotFirstStep));
                OnPropertyChanged(nameof(StepHeaderText));
                OnPropertyChanged(nameof(StepCounterText));
                OnPropertyChanged(nameof(StepDescription));
                OnPropertyChanged(nameof(StepProgress));
                OnPropertyChanged(nameof(NextLabel));
                OnPropertyChanged(nameof(CanGoBack));
                // Every review string is re-announced on arrival at the last page, so the summary
                // reflects fields that have no review notification of their own.
                if (IsLastStep) RefreshReview();
                // This lets BackCommand re-evaluate its CurrentStep > 0 predicate.
                RelayCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsStep0 => CurrentStep == 0;
    public bool IsStep1 => CurrentStep == 1;
    public bool IsStep2 => CurrentStep == 2;
    public bool IsStep3 => CurrentStep == 3;
    public bool IsStep4 => CurrentStep == 4;
    public bool IsStep5 => CurrentStep == 5;
    /// <summary>
    /// A step counts as done once the wizard has moved past it. The last step has no Done flag.
    /// </summary>
    public bool Step0Done => CurrentStep > 0;
    public bool Step1Done => CurrentStep > 1;
    public bool Step2Done => CurrentStep > 2;
    public bool Step3Done => CurrentStep > 3;
    public bool Step4Done => CurrentStep > 4;
    public bool IsFirstStep => CurrentStep == 0;
    public bool IsLastStep => CurrentStep == StepCount - 1;
    public bool IsNotFirstStep => CurrentStep > 0;
    public bool CanGoBack => CurrentStep > 0;
    /// <summary>
    /// The raw step index from 0 to 5 is exposed as a double for a progress control.
    /// </summary>
    public double StepProgress => CurrentStep;

    /// <summary>
    /// Page order is type, source, schedule, destination, retention, advanced. The default arm
    /// covers index 5.
    /// </summary>
    public string StepHeaderText => CurrentStep switch
    {
        0 => Loc.T("jobedit.step.type"),
        1 => Loc.T("jobedit.step.source"),
        2 => Loc.T("jobedit.step.schedule"),
        3 => Loc.T("jobedit.step.dest"),
        4 => Loc.T("jobedit.step.retention"),
        _ => Loc.T("jobedit.step.adv")
    };

    public string StepDescription => CurrentStep switch
    {
        0 => Loc.T("jobedit.desc.type"),
        1 => Loc.T("jobedit.desc.source"),
        2 => Loc.T("jobedit.desc.schedule"),
        3 => Loc.T("jobedit.desc.dest"),
        4 => Loc.T("jobedit.desc.retention"),
        _ => Loc.T("jobedit.desc.adv")
    };

    public string Step0Description => Loc.T("jobedit.desc.type");
    public string Step1Description => Loc.T("jobedit.desc.source");
    public string Step2Description => Loc.T("jobedit.desc.schedule");
    public string Step3Description => Loc.T("jobedit.desc.dest");
    public string Step4Description => Loc.T("jobedit.desc.retention");
    public string Step5Description => Loc.T("jobedit.desc.adv");

    public string BrandHeading => _isNew ? Loc.T("jobedit.brand.new") : Loc.T("jobedit.brand.edit");

    /// <summary>
    /// Shows a 1-based position. Index 2 is shown as step 3 of 6.
    /// </summary>
    public string StepCounterText => Loc.F("jobedit.step.counter", CurrentStep + 1, StepCount);
    /// <summary>
    /// On the last page the Next button shows the save label, because Next calls Save there.
    /// </summary>
    public string NextLabel => IsLastStep ? Loc.T("job_edit.save") : Loc.T("jobedit.next");

    public RelayCommand NextCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand SelectJobTypeCommand { get; }
    public RelayCommand SelectScheduleCommand { get; }
    public RelayCommand SelectWeekDayCommand { get; }
    public RelayCommand SelectBackupTypeCommand { get; }
    public RelayCommand SetIntervalMinutesCommand { get; }
    public RelayCommand GoToStepCommand { get; }
    public RelayCommand BrowseSourceFolderCommand { get; }

    /// <summary>
    /// Only the current page is validated here. On the last page Save runs and re-validates every
    /// page.
    /// </summary>
    private void Next()
    {
        var err = ValidateStep(CurrentStep);
        if (!string.IsNullOrEmpty(err))
        {
            // The step does not change when there is an error; the message is shown and the wizard
            // stays put.
            ValidationError = err;
            return;
        }

        ValidationError = null;

        if (!IsLastStep)
        {
            CurrentStep++;
        }
        else
        {
            Save(null);
        }
    }

    /// <summary>
    /// Going back never validates and always clears any pending error.
    /// </summary>
    private void Back()
    {
        if (CurrentStep > 0) CurrentStep--;
        ValidationError = null;
    }

    /// <summary>
    /// Returns a localized error for the first failed rule on the given page, or null when the page
    /// is fine. Page 5 and any unknown index have no rules.
    /// </summary>
    private string? ValidateStep(int step)
    {
        switch (step)
        {
            case 0:
                if (string.IsNullOrWhiteSpace(Name))
                    return Loc.T("jobedit.err_name");
                break;
            case 1:
                // Folder jobs need a source folder. Database jobs need a server and a database
                // name, which are checked in that order.
                if (JobType == JobType.Folder && string.IsNullOrWhiteSpace(SourceFolder))
                    return Loc.T("jobedit.err_source");
                if (JobType == JobType.Database)
                {
                    if (string.IsNullOrWhiteSpace(DbServer))
                        return Loc.T("jobedit.err_server");
                    if (string.IsNullOrWhiteSpace(DbDatabase))
                        return Loc.T("jobedit.err_database");
                }
                break;
            case 2:
                if (ScheduleType == ScheduleType.Interval && IntervalMinutes <= 0)
                    return Loc.T("jobedit.err_interval");
                // Daily and Weekly schedules need a time that TimeSpan.TryParse accepts, such as
                // "08:15". Interval and Manual ignore the time text.
                if ((ScheduleType == ScheduleType.Daily || ScheduleType == ScheduleType.Weekly)
                    && !TimeSpan.TryParse(DailyTimeText, out _))
                    return Loc.T("jobedit.err_daily_time");
                break;
            case 3:
                if (UseCustomBackupPath && string.IsNullOrWhiteSpace(CustomBackupPath))
                    return Loc.T("jobedit.err_save_path");
                // A username is required only in manual mode with alternate credentials switched
                // on. List mode is not checked here.
                if (IsNetworkUserManual && UseAlternateSaveCredentials && string.IsNullOrWhiteSpace(SaveUsername))
                    return Loc.T("jobedit.alt_user_username");
                break;
            case 4:
                // When retry is on, the count must be between 1 and 10 inclusive. For example, 0
                // or 11 is rejected.
                if (RetryOnFailure && (MaxRetryAttempts < 1 || MaxRetryAttempts > 10))
                    return Loc.T("jobedit.err_retry_count");
                break;
        }

        return null;
    }

    // --- Genel ekran --------------------------------------------------------

    private string _name;
    public string Name
    {
        get => _name;
        // ReviewName is refreshed together with the name it trims.
        set { if (SetProperty(ref _name, value)) OnPropertyChanged(nameof(ReviewName)); }
    }

    private bool _enabled;
    public bool Enabled
    {
        get => _enabled;
        set => SetProperty(ref _enabled, value);
    }

    private JobType _jobType;
    public JobType JobType
    {
        get => _jobType;
        set
        {
            // The four job-type flags are raised together because the view binds to both naming
            // pairs.
            if (SetProperty(ref _jobType, value))
            {
                OnPropertyChanged(nameof(IsDatabaseJob));
                OnPropertyChanged(nameof(IsFolderJob));
                OnPropertyChanged(nameof(IsFolderSelected));
                OnPropertyChanged(nameof(IsDatabaseSelected));
                OnPropertyChanged(nameof(ReviewJobType));
            }
        }
    }

    public bool IsDatabaseJob => JobType == JobType.Database;
    public bool IsFolderJob => JobType == JobType.Folder;
    public bool IsFolderSelected => JobType == JobType.Folder;
    public bool IsDatabaseSelected => JobType == JobType.Database;
    /// <summary>
    /// Any job type other than Database shows the folder label.
    /// </summary>
    public string JobTypeDisplayName => JobType == JobType.Database
        ? Loc.T("jobedit.type.db")
        : Loc.T("jobedit.type.folder");

    private ScheduleType _scheduleType;
    public ScheduleType ScheduleType
    {
        get => _scheduleType;
        set
        {
            if (SetProperty(ref _scheduleType, value))
            {
                OnPropertyChanged(nameof(IsIntervalSchedule));
                OnPropertyChanged(nameof(IsDailySchedule));
                OnPropertyChanged(nameof(IsWeeklySchedule));
                OnPropertyChanged(nameof(IsManualSchedule));
                OnPropertyChanged(nameof(ReviewSchedule));
            }
        }
    }

    public bool IsIntervalSchedule => ScheduleType == ScheduleType.Interval;
    public bool IsDailySchedule => ScheduleType == ScheduleType.Daily;
    public bool IsWeeklySchedule => ScheduleType == ScheduleType.Weekly;
    public bool IsManualSchedule => ScheduleType == ScheduleType.Manual;

    private int _intervalMinutes;
    public int IntervalMinutes
    {
        get => _intervalMinutes;
        set { if (SetProperty(ref _intervalMinutes, value)) OnPropertyChanged(nameof(ReviewSchedule)); }
    }

    private string _dailyTimeText;
    public string DailyTimeText
    {
        get => _dailyTimeText;
        set { if (SetProperty(ref _dailyTimeText, value)) OnPropertyChanged(nameof(ReviewSchedule)); }
    }

    private DayOfWeek _weeklyDay;
    public DayOfWeek WeeklyDay
    {
        get => _weeklyDay;
        set { if (SetProperty(ref _weeklyDay, value)) OnPropertyChanged(nameof(ReviewSchedule)); }
    }

    /// <summary>
    /// Maps each weekday to its localized name. A value outside the seven days falls back to the
    /// enum's own text.
    /// </summary>
    public static string DayName(DayOfWeek day) => day switch
    {
        DayOfWeek.Saturday => Loc.T("jobedit.weekly.sat"),
        DayOfWeek.Sunday => Loc.T("jobedit.weekly.sun"),
        DayOfWeek.Monday => Loc.T("jobedit.weekly.mon"),
        DayOfWeek.Tuesday => Loc.T("jobedit.weekly.tue"),
        DayOfWeek.Wednesday => Loc.T("jobedit.weekly.wed"),
        DayOfWeek.Thursday => Loc.T("jobedit.weekly.thu"),
        DayOfWeek.Friday => Loc.T("jobedit.weekly.fri"),
        _ => day.ToString()
    };

    private string _sourceFolder;
    public string SourceFolder
    {
        get => _sourceFolder;
        set { if (SetProperty(ref _sourceFolder, value)) OnPropertyChanged(nameof(ReviewSource)); }
    }

    private string _dbServer;
    public string DbServer
    {
        get => _dbServer;
        set { if (SetProperty(ref _dbServer, value)) OnPropertyChanged(nameof(ReviewSource)); }
    }

    private string _dbDatabase;
    public string DbDatabase
    {
        get => _dbDatabase;
        set => SetProperty(ref _dbDatabase, value);
    }

    private string _dbUsername;
    public string DbUsername
    {
        get => _dbUsername;
        set => SetProperty(ref _dbUsername, value);
    }

    private string _dbPassword;
    public string DbPassword
    {
        get => _dbPassword;
        set => SetProperty(ref _dbPassword, value);
    }

    private bool _dbIntegratedSecurity;
    public bool DbIntegratedSecurity
    {
        get => _dbIntegratedSecurity;
        set
        {
            // Switching integrated security also toggles RequiresCredentials, its inverse, so the
            // login fields can hide or show.
            if (SetProperty(ref _dbIntegratedSecurity, value))
                OnPropertyChanged(nameof(RequiresCredentials));
        }
    }

    public bool RequiresCredentials => !DbIntegratedSecurity;

    private int _dbTimeout;
    public int DbTimeout
    {
        get => _dbTimeout;
        set => SetProperty(ref _dbTimeout, value);
    }

    private SqlBackupType _backupType;
    public SqlBackupType BackupType
    {
        get => _backupType;
        set => SetProperty(ref _backupType, value);
    }

    private bool _retentionEnabled;
    public bool RetentionEnabled
    {
        get => _retentionEnabled;
        set { if (SetProperty(ref _retentionEnabled, value)) OnPropertyChanged(nameof(ReviewDestination)); }
    }

    private int _retentionKeepLastFiles;
    public int RetentionKeepLastFiles
    {
        get => _retentionKeepLastFiles;
        set => SetProperty(ref _retentionKeepLastFiles, value);
    }

    private int _retentionKeepDays;
    public int RetentionKeepDays
    {
        get => _retentionKeepDays;
        set => SetProperty(ref _retentionKeepDays, value);
    }

    private long _retentionMaxFolderSizeGb;
    public long RetentionMaxFolderSizeGb
    {
        get => _retentionMaxFolderSizeGb;
        set => SetProperty(ref _retentionMaxFolderSizeGb, value);
    }

    private bool _retentionDeleteBakAfterZip;
    public bool RetentionDeleteBakAfterZip
    {
        get => _retentionDeleteBakAfterZip;
        set => SetProperty(ref _retentionDeleteBakAfterZip, value);
    }

    private bool _shrinkLogBeforeBackup;
    public bool ShrinkLogBeforeBackup
    {
        get => _shrinkLogBeforeBackup;
        set => SetProperty(ref _shrinkLogBeforeBackup, value);
    }

    private bool _useCustomBackupPath;
    public bool UseCustomBackupPath
    {
        get => _useCustomBackupPath;
        set
        {
            // Turning the custom path off also clears any previous save-path test result, so it
            // does not describe a path that is no longer used.
            if (SetProperty(ref _useCustomBackupPath, value))
            {
                OnPropertyChanged(nameof(ReviewDestination));
                if (!value)
                {
                    SavePathTest.Clear();
                    SavePathTesting = false;
                    SavePathTestMessage = "";
                    SavePathTestKind = "";
                }
            }
        }
    }

    private string _customBackupPath;
    public string CustomBackupPath
    {
        get => _customBackupPath;
        set { if (SetProperty(ref _customBackupPath, value)) OnPropertyChanged(nameof(ReviewDestination)); }
    }

    private bool _useAlternateSaveCredentials;
    public bool UseAlternateSaveCredentials
    {
        get => _useAlternateSaveCredentials;
        set { if (SetProperty(ref _useAlternateSaveCredentials, value)) OnPropertyChanged(nameof(ReviewDestination)); }
    }

    private string _saveUsername = "";
    public string SaveUsername
    {
        get => _saveUsername;
        set => SetProperty(ref _saveUsername, value);
    }

    private string _savePassword = "";
    public string SavePassword
    {
        get => _savePassword;
        set => SetProperty(ref _savePassword, value);
    }

    /// <summary>
    /// ToString returns Name so that a list control without a template shows the profile name.
    /// </summary>
    public sealed record NetworkUserOption(Guid Id, string Name)
    {
        public override string ToString() => Name;
    }

    private List<NetworkUserOption> _networkUserOptions = new();
    public List<NetworkUserOption> NetworkUserOptions
    {
        get => _networkUserOptions;
        private set => SetProperty(ref _networkUserOptions, value);
    }

    private Guid? _selectedNetworkUserId;
    public Guid? SelectedNetworkUserId
    {
        get => _selectedNetworkUserId;
        set => SetProperty(ref _selectedNetworkUserId, value);
    }

    /// <summary>
    /// Only "list" and "manual" are recognised. Any other value makes both mode flags false.
    /// </summary>
    private string _networkUserMode = "list"; // "list" | "manual"
    public string NetworkUserMode
    {
        get => _networkUserMode;
        set { if (SetProperty(ref _networkUserMode, value)) { OnPropertyChanged(nameof(IsNetworkUserFromList)); OnPropertyChanged(nameof(IsNetworkUserManual)); } }
    }

    public bool IsNetworkUserFromList => NetworkUserMode == "list";
    public bool IsNetworkUserManual => NetworkUserMode == "manual";

    /// <summary>
    /// A boolean view of NetworkUserMode for a checkbox or radio binding. True selects "list" and
    /// false selects "manual".
    /// </summary>
    public bool UseNetworkUserFromList
    {
        get => IsNetworkUserFromList;
        set => NetworkUserMode = value ? "list" : "manual";
    }

    private bool _retryOnFailure;
    public bool RetryOnFailure
    {
        get => _retryOnFailure;
        set { if (SetProperty(ref _retryOnFailure, value)) OnPropertyChanged(nameof(ReviewDestination)); }
    }

    private int _maxRetryAttempts = 3;
    public int MaxRetryAttempts
    {
        get => _maxRetryAttempts;
        set { if (SetProperty(ref _maxRetryAttempts, value)) OnPropertyChanged(nameof(ReviewDestination)); }
    }

    public RelayCommand BrowseBackupPathCommand { get; }

    private void BrowseBackupPath()
    {
        var dlg = new OpenFolderDialog
        {
            Title = Loc.T("job_edit.save_path_browse_title"),
            InitialDirectory = System.IO.Directory.Exists(CustomBackupPath) ? CustomBackupPath : null
        };
        if (dlg.ShowDialog() == true)
        {
            CustomBackupPath = dlg.FolderName;
        }
    }

    private void BrowseSourceFolder()
    {
        var dlg = new OpenFolderDialog
        {
            Title = Loc.T("jobedit.source.browse.title"),
            InitialDirectory = System.IO.Directory.Exists(SourceFolder) ? SourceFolder : null
        };
        if (dlg.ShowDialog() == true)
        {
            SourceFolder = dlg.FolderName;
        }
    }

    // --- Hedefler & süre sonu ---------------------------------------------

    private bool _deleteLocalAfterUpload;
    public bool DeleteLocalAfterUpload
    {
        get => _deleteLocalAfterUpload;
        set => SetProperty(ref _deleteLocalAfterUpload, value);
    }

    private bool _uploadAfterBackup;
    public bool UploadAfterBackup
    {
        get => _uploadAfterBackup;
        // Turning upload on while all five destination boxes are unticked ticks all five and
        // notifies each one. This keeps upload from being enabled with no destination. If at least
        // one box is ticked, the boxes are left alone.
        set { if (SetProperty(ref _uploadAfterBackup, value) && value && !_uploadFtp && !_uploadShare && !_uploadCompanyCloud && !_uploadPrivateCloud && !_uploadGoogleDrive)
              { _uploadFtp = _uploadShare = _uploadCompanyCloud = _uploadPrivateCloud = _uploadGoogleDrive = true;
                OnPropertyChanged(nameof(UploadFtp)); OnPropertyChanged(nameof(UploadShare)); OnPropertyChanged(nameof(UploadCompanyCloud)); OnPropertyChanged(nameof(UploadPrivateCloud)); OnPropertyChanged(nameof(UploadGoogleDrive)); } }
    }

    // Hangi hedeflere gönderilsin — hepsi açıksa null (seçim yok); aksi halde liste.
    private bool _uploadFtp;
    public bool UploadFtp { get => _uploadFtp; set => SetProperty(ref _uploadFtp, value); }
    private bool _uploadShare;
    public bool UploadShare { get => _uploadShare; set => SetProperty(ref _uploadShare, value); }
    private bool _uploadCompanyCloud;
    public bool UploadCompanyCloud { get => _uploadCompanyCloud; set => SetProperty(ref _uploadCompanyCloud, value); }
    private bool _uploadPrivateCloud;
    public bool UploadPrivateCloud { get => _uploadPrivateCloud; set => SetProperty(ref _uploadPrivateCloud, value); }
    private bool _uploadGoogleDrive;
    public bool UploadGoogleDrive { get => _uploadGoogleDrive; set => SetProperty(ref _uploadGoogleDrive, value); }

    private bool _remoteRetentionEnabled;
    public bool RemoteRetentionEnabled
    {
        get => _remoteRetentionEnabled;
        set => SetProperty(ref _remoteRetentionEnabled, value);
    }

    private int _remoteRetentionKeepLastFiles;
    public int RemoteRetentionKeepLastFiles
    {
        get => _remoteRetentionKeepLastFiles;
        set => SetProperty(ref _remoteRetentionKeepLastFiles, value);
    }

    private bool _beforeScriptEnabled;
    public bool BeforeScriptEnabled
    {
        get => _beforeScriptEnabled;
        set => SetProperty(ref _beforeScriptEnabled, value);
    }

    private string _beforeScriptText;
    public string BeforeScriptText
    {
        get => _beforeScriptText;
        set => SetProperty(ref _beforeScriptText, value);
    }

    private bool _afterScriptEnabled;
    public bool AfterScriptEnabled
    {
        get => _afterScriptEnabled;
        set => SetProperty(ref _afterScriptEnabled, value);
    }

    private string _afterScriptText;
    public string AfterScriptText
    {
        get => _afterScriptText;
        set => SetProperty(ref _afterScriptText, value);
    }

    // --- Doğrulama / özet ---------------------------------------------------

    private string? _validationError;
    public string? ValidationError
    {
        get => _validationError;
        set => SetProperty(ref _validationError, value);
    }

    /// <summary>
    /// A blank name is shown as a dash; otherwise the name is trimmed for display.
    /// </summary>
    public string ReviewName => string.IsNullOrWhiteSpace(Name) ? "—" : Name.Trim();
    public string ReviewJobType => JobTypeDisplayName;
    public string ReviewEnabled => Enabled ? Loc.T("common.active") : Loc.T("common.inactive");

    /// <summary>
    /// Database jobs show "server / database". Folder jobs show the path. A blank server or folder,
    /// or any other job type, shows a dash.
    /// </summary>
    public string ReviewSource => JobType switch
    {
        JobType.Database => string.IsNullOrWhiteSpace(DbServer) ? "—" : $"{DbServer} / {DbDatabase}",
        JobType.Folder => string.IsNullOrWhiteSpace(SourceFolder) ? "—" : SourceFolder,
        _ => "—"
    };

    /// <summary>
    /// The SQL backup kind is shown only for database jobs; folder jobs show a dash.
    /// </summary>
    public string ReviewBackupType => JobType == JobType.Database
        ? (BackupType switch
        {
            SqlBackupType.Full => Loc.T("jobedit.bk.full"),
            SqlBackupType.Differential => Loc.T("jobedit.bk.diff"),
            SqlBackupType.Log => Loc.T("jobedit.bk.log"),
            _ => BackupType.ToString()
        })
        : "—";

    /// <summary>
    /// The interval and daily strings are filled with string.Format, and the weekly string with
    /// Loc.F using the localized day name and the time text.
    /// </summary>
    public string ReviewSchedule => ScheduleType switch
    {
        ScheduleType.Manual => Loc.T("jobedit.schedule.manual.desc"),
        ScheduleType.Interval => string.Format(Loc.T("jobedit.schedule.interval.review"), IntervalMinutes),
        ScheduleType.Daily => string.Format(Loc.T("jobedit.schedule.daily.review"), DailyTimeText),
        ScheduleType.Weekly => Loc.F("jobedit.schedule.weekly.review", DayName(WeeklyDay), DailyTimeText),
        _ => ScheduleType.ToString()
    };

    public string ReviewDestination
    {
        get
        {
            // A custom path is shown only when it is enabled and not blank; otherwise the
            // default-path label appears.
            var path = UseCustomBackupPath && !string.IsNullOrWhiteSpace(CustomBackupPath)
                ? CustomBackupPath
                : Loc.T("jobedit.review.default_path");
            var retention = RetentionEnabled ? Loc.T("jobedit.review.retention_on") : Loc.T("jobedit.review.retention_off");
            // Shows the retry count as Save will store it. 0 shows as 3, 15 as 10 and -2 as 1.
            var retry = RetryOnFailure
                ? Loc.F("jobedit.review.retry_on", Math.Clamp(MaxRetryAttempts == 0 ? 3 : MaxRetryAttempts, 1, 10))
                : Loc.T("jobedit.review.retry_off");
            // The alternate-user suffix follows the alternate-credentials flag only, whatever the
            // network-user mode.
            var alt = UseAlternateSaveCredentials ? " — " + Loc.T("jobedit.review.alt_user_on") : "";
            return $"{path} — {retention} — {retry}{alt}";
        }
    }

    private void RefreshReview()
    {
        OnPropertyChanged(nameof(ReviewName));
        OnPropertyChanged(nameof(ReviewJobType));
        OnPropertyChanged(nameof(ReviewEnabled));
        OnPropertyChanged(nameof(ReviewSource));
        OnPropertyChanged(nameof(ReviewBackupType));
        OnPropertyChanged(nameof(ReviewSchedule));
        OnPropertyChanged(nameof(ReviewDestination));
    }

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>
    /// Raised with true after Save has written the job, and with false from Cancel.
    /// </summary>
    public event Action<bool>? RequestClose;

    /// <summary>
    /// For an edit this is the same object the caller passed in, already changed by Save.
    /// </summary>
    public BackupJob Result => _job;

    /// <summary>
    /// Saving either stops at the first problem, moving to its page with the error shown, or writes
    /// every field into the job and then closes with true.
    /// </summary>
    private void Save(object? _)
    {
        // Her adımı tekrar doğrula; ilk hatalı adıma dön.
        for (var step = 0; step < StepCount; step++)
        {
            var err = ValidateStep(step);
            if (err != null)
            {
                ValidationError = err;
                CurrentStep = step;
                return;
            }
        }

        // Runs after page validation, so a custom path that is on is known to be non-blank. It
        // must also be rooted: "D:\Backups" or "\\server\share" pass, "backups\daily" fails and
        // returns the user to page 3.
        if (UseCustomBackupPath && !System.IO.Path.IsPathRooted(CustomBackupPath.Trim()))
        {
            ValidationError = Loc.F("jobedit.err_save_path_invalid", CustomBackupPath);
            CurrentStep = 3;
            return;
        }

        // Only the name is trimmed here. Other text fields are stored as entered, except for the
        // custom path and username below.
        _job.Name = Name.Trim();
        _job.Enabled = Enabled;
        _job.JobType = JobType;
        _job.ScheduleType = ScheduleType;
        _job.IntervalMinutes = IntervalMinutes;
        _job.SourceFolder = SourceFolder;
        _job.BackupType = BackupType;
        // An unparseable time is saved as null. This can only happen with Interval or Manual
        // schedules, because validation rejects it for Daily and Weekly. The weekday is always
        // stored.
        _job.DailyTime = TimeSpan.TryParse(DailyTimeText, out var ts) ? ts : (TimeSpan?)null;
        _job.WeeklyDay = WeeklyDay;

        _job.Database.Server = DbServer;
        _job.Database.Database = DbDatabase;
        _job.Database.Username = DbUsername;
        _job.Database.Password = DbPassword;
        _job.Database.IntegratedSecurity = DbIntegratedSecurity;
        _job.Database.Timeout = DbTimeout;

        _job.Retention.Enabled = RetentionEnabled;
        _job.Retention.KeepLastFiles = RetentionKeepLastFiles;
        _job.Retention.KeepDays = RetentionKeepDays;
        _job.Retention.MaxFolderSizeGB = RetentionMaxFolderSizeGb;
        _job.Retention.DeleteBakAfterZip = RetentionDeleteBakAfterZip;
        _job.DeleteLocalAfterUpload = DeleteLocalAfterUpload;
        _job.UploadAfterBackup = UploadAfterBackup;
        // Hedef seçimi: upload kapalıysa boş liste; hepsi seçiliyse null; aksi halde seçilenlerin listesi.
        if (!UploadAfterBackup)
        {
            _job.AllowedUploadDestinations = new List<RemoteDestination>();
        }
        else if (UploadFtp && UploadShare && UploadCompanyCloud && UploadPrivateCloud && UploadGoogleDrive)
        {
            _job.AllowedUploadDestinations = null; // hepsi geçerli
        }
        else
        {
            var destinations = new List<RemoteDestination>();
            // Ticking FTP allows both FTP entries, which matches the constructor treating either
            // one as the FTP box.
            if (UploadFtp) { destinations.Add(RemoteDestination.Ftp); destinations.Add(RemoteDestination.FtpRetention); }
            if (UploadShare) destinations.Add(RemoteDestination.Share);
            if (UploadCompanyCloud) destinations.Add(RemoteDestination.CompanyCloud);
            if (UploadPrivateCloud) destinations.Add(RemoteDestination.PrivateCloud);
            if (UploadGoogleDrive) destinations.Add(RemoteDestination.GoogleDrive);
            _job.AllowedUploadDestinations = destinations;
        }
        _job.ShrinkLogBeforeBackup = ShrinkLogBeforeBackup;
        _job.UseCustomBackupPath = UseCustomBackupPath;
        _job.CustomBackupPath = (CustomBackupPath ?? "").Trim();
        // List mode turns alternate credentials off and stores a profile id, except for the
        // Guid.Empty "none" choice, which is stored as null. The job's existing SaveUsername and
        // SavePassword are left untouched in this branch.
        if (UseNetworkUserFromList)
        {
            _job.UseAlternateSaveCredentials = false;
            _job.SaveCredentialId = SelectedNetworkUserId is { } gu && gu != Guid.Empty ? gu : null;
        }
        else
        {
            // Manual mode stores the trimmed username and the password as typed, and removes any
            // profile reference.
            _job.UseAlternateSaveCredentials = UseAlternateSaveCredentials;
            _job.SaveUsername = (SaveUsername ?? "").Trim();
            _job.SavePassword = SavePassword ?? "";
            _job.SaveCredentialId = null;
        }
        _job.RetryOnFailure = RetryOnFailure;
        // The count is normalised whether or not retry is on: 0 becomes 3, and other values are
        // clamped to 1–10, so 15 is stored as 10.
        _job.MaxRetryAttempts = Math.Clamp(MaxRetryAttempts == 0 ? 3 : MaxRetryAttempts, 1, 10);
        _job.RemoteRetention.Enabled = RemoteRetentionEnabled;
        _job.RemoteRetention.KeepLastFiles = RemoteRetentionKeepLastFiles;
        // A disabled script is stored as null, so its text is discarded. Enabled scripts are
        // stored with fixed names.
        _job.BeforeScript = BeforeScriptEnabled
            ? new SqlScript { Enabled = true, Name = "BeforeBackup", CommandText = BeforeScriptText }
            : null;
        _job.AfterScript = AfterScriptEnabled
            ? new SqlScript { Enabled = true, Name = "AfterBackup", CommandText = AfterScriptText }
            : null;
        // Runs after every field has been written, because the calculator reads the job itself.
        // Manual jobs have no next run.
        _job.NextRun = _job.ScheduleType == ScheduleType.Manual ? null : ScheduleCalculator.CalculateNextRun(_job);

        RequestClose?.Invoke(true);
    }
}
