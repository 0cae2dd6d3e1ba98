/*
 * Drives a screen that restores a database from the backup files in a folder. RefreshAsync loads
 * the database jobs, listing each server/database pair once. Choosing a job sets the database
 * name, the target name and possibly the folder, and drops any scanned files and plan. ScanAsync
 * reads the folder through SqlRestoreService, keeps the files of DatabaseName and calls Preview,
 * which builds a RestorePlan for the chosen stop point and lists its steps. RestoreAsync rebuilds
 * and checks the plan, permission and license, asks for confirmation, then hands the plan to the
 * service. Most commands are disabled while IsBusy is true, and progress lines collect in LogText
 * through AppendLog.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Win32;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Licensing;
using BackupManager.Core.Localization;
using BackupManager.Core.Models;
using BackupManager.Core.Sql;
using BackupManager.Core.Users;
using BackupManager.WPF.Common;


namespace BackupManager.WPF.ViewModels;

public class RestoreViewModel : ViewModelBase
{
    private readonly IJobStore _jobStore;
    private readonly AppSettings _appSettings;
    private readonly SqlRestoreService _restoreService;
    private readonly CurrentUserContext _currentUser;
    private readonly LicenseService _licenseService;
    private const string RestoredSuffix = "_restored";
    /// <summary>
    /// Plan last built by Preview or RestoreAsync and passed to the restore service; null after
    /// ClearPlan.
    /// </summary>
    private RestorePlan? _plan;

    public ObservableCollection<BackupJob> DatabaseJobs { get; } = new();
    public ObservableCollection<RestoreBackupFile> Files { get; } = new();
    public ObservableCollection<RestorePlanStepItem> PlanSteps { get; } = new();

    public RestoreViewModel(IJobStore jobStore, AppSettings appSettings, SqlRestoreService restoreService,
                            CurrentUserContext currentUser, LicenseService licenseService)
    {
        _jobStore = jobStore;
        _appSettings = appSettings;
        _restoreService = restoreService;
        _currentUser = currentUser;
        _licenseService = licenseService;
        // Falls back to an empty string so BackupFolder is never null; selecting a job with a
        // custom folder may replace it later.
        _backupFolder = appSettings.BackupPath ?? "";

        RefreshJobsCommand = new AsyncRelayCommand(RefreshAsync);
        BrowseCommand = new RelayCommand(Browse);
        // These enable conditions read IsBusy, SelectedJob, Files and CanRestore; changes to
        // IsBusy or Files call RelayCommand.RaiseCanExecuteChanged so the UI asks them again.
        ScanCommand = new AsyncRelayCommand(ScanAsync, () => !IsBusy && SelectedJob != null);
        PreviewCommand = new RelayCommand(Preview, () => !IsBusy && Files.Count > 0);
        RestoreCommand = new AsyncRelayCommand(RestoreAsync, () => !IsBusy && CanRestore && Files.Count > 0);
        ClearCacheCommand = new RelayCommand(ClearCache, () => !IsBusy);
        ClearLogCommand = new RelayCommand(() => LogText = "", () => !IsBusy && HasLog);

        // Every add, remove or clear of Files refreshes HasFiles, NoFiles, the kind counts and
        // command states.
        Files.CollectionChanged += (_, _) => RaiseFileSummaryChanged();
    }

    // Selections
    private BackupJob? _selectedJob;
    public BackupJob? SelectedJob
    {
        get => _selectedJob;
        set
        {
            // SetProperty returns false when the job is unchanged, so reselecting the same job
            // keeps the scanned files and plan.
            if (!SetProperty(ref _selectedJob, value)) return;
            if (value is not null)
            {
                DatabaseName = value.Database.Database;
                // Jobs with a custom folder use it; otherwise the current folder stays.
                if (value.UseCustomBackupPath)
                    BackupFolder = value.EffectiveBackupPath(_appSettings.BackupPath ?? "");
                // Overwrites any typed target: for database "Sales", new mode gives
                // "Sales_restored" and replace mode gives "Sales".
                TargetDatabase = ReplaceExisting ? value.Database.Database : value.Database.Database + RestoredSuffix;
            }
            // Files and plan of the previous job no longer apply, so they are dropped; this also
            // happens when the selection becomes null.
            Files.Clear();
            ClearPlan();
        }
    }

    private string _backupFolder;
    public string BackupFolder { get => _backupFolder; set => SetProperty(ref _backupFolder, value); }

    private string _databaseName = "";
    /// <summary>Database name used to pick the files out of the folder.</summary>
    public string DatabaseName { get => _databaseName; set => SetProperty(ref _databaseName, value); }

    private string _targetDatabase = "";
    /// <summary>Database on the server the backup will be restored into.</summary>
    public string TargetDatabase { get => _targetDatabase; set => SetProperty(ref _targetDatabase, value); }

    private bool _replaceExisting;
    public bool ReplaceExisting
    {
        get => _replaceExisting;
        set
        {
            if (!SetProperty(ref _replaceExisting, value)) return;
            OnPropertyChanged(nameof(IsNewMode));
            OnPropertyChanged(nameof(IsReplaceMode));
            // Runs only on a real change, and only swaps between the two default names, leaving a
            // custom target alone.
            SyncDefaultTargetName();
        }
    }

    /// <summary>
    /// Radio-button pair: setting either one to false does nothing, so only the button being
    /// checked changes the mode.
    /// </summary>
    public bool IsNewMode { get => !_replaceExisting; set { if (value) ReplaceExisting = false; } }
    public bool IsReplaceMode { get => _replaceExisting; set { if (value) ReplaceExisting = true; } }

    private bool _safetyBackup = true;
    public bool SafetyBackup { get => _safetyBackup; set => SetProperty(ref _safetyBackup, value); }

    private bool _usePointInTime;
    public bool UsePointInTime
    {
        get => _usePointInTime;
        set
        {
            // An unlicensed request is logged and turned into false before storing, so SetProperty
            // may then see no change and return early.
            if (value && !IsPointInTimeLicensed)
            {
                AppendLog(Loc.T("license.pitr_not_licensed"));
                value = false;
            }
            if (!SetProperty(ref _usePointInTime, value)) return;
            OnPropertyChanged(nameof(UseLatest));
            OnPropertyChanged(nameof(UseSpecificTime));
            // The plan depends on the stop point.
            if (HasFiles) Preview();
        }
    }

    public bool UseLatest { get => !_usePointInTime; set { if (value) UsePointInTime = false; } }
    public bool UseSpecificTime { get => _usePointInTime; set { if (value) UsePointInTime = true; } }

    private DateTime? _stopDate = DateTime.Today;
    public DateTime? StopDate
    {
        get => _stopDate;
        set => SetProperty(ref _stopDate, value);
    }

    /// <summary>
    /// Combines StopDate with the parsed StopTime, so "14:30" gives that day at 14:30:00; if
    /// StopTime does not parse, StopDate alone is returned.
    /// </summary>
    public DateTime? StopDateTime
    {
        get => StopDate is { } date
               && TimeSpan.TryParse(StopTime, System.Globalization.CultureInfo.InvariantCulture, out var time)
            ? date.Date + time
            : StopDate;
        set
        {
            // A null value is ignored. Otherwise the backing fields are written directly, and all
            // three properties are raised together because they depend on each other.
            if (value is not { } dateTime) return;
            _stopDate = dateTime.Date;
            _stopTime = dateTime.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            OnPropertyChanged(nameof(StopDate));
            OnPropertyChanged(nameof(StopTime));
            OnPropertyChanged(nameof(StopDateTime));
        }
    }

    private string _stopTime = DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>Time of day in HH:mm or HH:mm:ss. Typed as text so a half-finished
    /// edit never has to parse to stay valid.</summary>
    public string StopTime { get => _stopTime; set => SetProperty(ref _stopTime, value); }

    public bool HasFiles => Files.Count > 0;
    public bool NoFiles => Files.Count == 0;
    /// <summary>
    /// Each count runs a LINQ pass over Files on every read; RaiseFileSummaryChanged tells bindings
    /// to read them again.
    /// </summary>
    public int FullCount => Files.Count(f => f.Kind == RestoreFileKind.Full);
    public int DiffCount => Files.Count(f => f.Kind == RestoreFileKind.Differential);
    public int LogCount => Files.Count(f => f.Kind == RestoreFileKind.Log);

    private bool _hasPlan;
    public bool HasPlan { get => _hasPlan; private set => SetProperty(ref _hasPlan, value); }

    private bool _planIsValid;
    public bool PlanIsValid { get => _planIsValid; private set => SetProperty(ref _planIsValid, value); }

    private string _planSummary = "";
    public string PlanSummary { get => _planSummary; private set => SetProperty(ref _planSummary, value); }

    private string _planWarning = "";
    public string PlanWarning { get => _planWarning; private set { if (SetProperty(ref _planWarning, value)) OnPropertyChanged(nameof(HasPlanWarning)); } }
    public bool HasPlanWarning => !string.IsNullOrWhiteSpace(_planWarning);

    /// <summary>
    /// Inverse of CanRestore, for bindings that show a notice when the user may not restore.
    /// </summary>
    public bool LacksRestorePermission => !CanRestore;

    private string _logText = "";
    public string LogText { get => _logText; private set { if (SetProperty(ref _logText, value)) OnPropertyChanged(nameof(HasLog)); } }
    public bool HasLog => _logText.Length > 0;

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        // A change in busy state makes the commands check whether they are enabled again.
        private set { if (SetProperty(ref _isBusy, value)) RelayCommand.RaiseCanExecuteChanged(); }
    }

    public bool CanRestore => _currentUser.HasPermission("Restore.Execute");
    /// <summary>
    /// False when the license service returns no license.
    /// </summary>
    public bool IsPointInTimeLicensed => _licenseService.GetStatus().License?.PointInTimeRestoreEnabled ?? false;
    public string PointInTimeLockedText => IsPointInTimeLicensed ? string.Empty : "🔒 " + Loc.T("license.pitr_not_licensed");

    // Commands
    public AsyncRelayCommand RefreshJobsCommand { get; }
    public RelayCommand BrowseCommand { get; }
    public AsyncRelayCommand ScanCommand { get; }
    public RelayCommand PreviewCommand { get; }
    public AsyncRelayCommand RestoreCommand { get; }
    public RelayCommand ClearCacheCommand { get; }
    public RelayCommand ClearLogCommand { get; }

    public async Task RefreshAsync()
    {
        var jobs = await _jobStore.GetAllAsync();
        // The list is rebuilt from scratch, but SelectedJob is left as it is even if it is no
        // longer listed.
        DatabaseJobs.Clear();
        // Only database jobs with a database name take part.
        foreach (var job in jobs.Where(j =>
            j.JobType == JobType.Database && !string.IsNullOrWhiteSpace(j.Database?.Database)))
        {
            // List each server/database pair only once.
            if (!DatabaseJobs.Any(x => string.Equals(x.Database.Server, job.Database.Server, StringComparison.OrdinalIgnoreCase)
                                    && string.Equals(x.Database.Database, job.Database.Database, StringComparison.OrdinalIgnoreCase)))
                DatabaseJobs.Add(job);
        }
        // A job is auto-selected only when none is selected, so refreshing keeps the user's
        // choice.
        if (SelectedJob is null && DatabaseJobs.Count > 0)
            SelectedJob = DatabaseJobs[0];
    }

    private void Browse()
    {
        var dialog = new OpenFolderDialog
        {
            Title = Loc.T("restore.choose_folder_title"),
            InitialDirectory = Directory.Exists(BackupFolder) ? BackupFolder : null
        };
        if (dialog.ShowDialog() == true)
            BackupFolder = dialog.FolderName;
    }

    private async Task ScanAsync()
    {
        if (SelectedJob is null) return;
        IsBusy = true;
        // Log, plan and files are reset before scanning, so a failed scan leaves no stale results.
        LogText = "";
        ClearPlan();
        Files.Clear();
        try
        {
            // Progress<string> created here posts each report back to the captured context, so
            // AppendLog can update the bound LogText.
            var progress = new Progress<string>(AppendLog);
            // A password is sent only when the compression settings are password-protected.
            var password = _appSettings.Compression.PasswordProtected
                ? _appSettings.Compression.Password : null;
            AppendLog(Loc.T("restore.reading"));
            var files = await _restoreService.ScanFolderAsync(
                SelectedJob.Database, BackupFolder, password, progress, default);

            // The folder may hold several databases; keep only the files of DatabaseName.
            foreach (var file in files.Where(f =>
                string.Equals(f.DatabaseName, DatabaseName, StringComparison.OrdinalIgnoreCase)))
                Files.Add(file);
            AppendLog(Loc.F("restore.found_files", Files.Count, DatabaseName,
                FullCount, DiffCount, LogCount));
            // A plan is built at once, so the user sees the steps without pressing preview.
            if (Files.Count > 0) Preview();
        }
        catch (Exception ex)
        {
            // Any failure is logged rather than thrown; files added before the failure stay
            // listed.
            AppendLog(Loc.T("restore.error_prefix") + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Parses the stop point. Returns false when the selected date/time is
    /// invalid, so Preview stops instead of building a full-chain plan.
    /// </summary>
    private bool TryGetStopAt(out DateTime? stopAt)
    {
        stopAt = null;
        // Latest mode needs no stop point: stopAt stays null and the call succeeds.
        if (!UsePointInTime) return true;

        if (StopDate is null
            || !TimeSpan.TryParse(StopTime, System.Globalization.CultureInfo.InvariantCulture, out var time)
            || time < TimeSpan.Zero
            || time >= TimeSpan.FromDays(1))
        {
            AppendLog(Loc.T("restore.invalid_time"));
            return false;
        }

        stopAt = StopDate.Value.Date + time;
        return true;
    }

    private void Preview()
    {
        if (!TryGetStopAt(out var stopAt)) return;
        // Built from the current Files and stop point. HasPlan turns true even for an invalid
        // plan, so its message can be shown.
        _plan = RestorePlanner.Build(Files, DatabaseName, stopAt);
        PlanSteps.Clear();
        HasPlan = true;

        // Only a valid plan is checked against the license; an unlicensed one is shown as invalid
        // with the license message and lists no steps.
        if (_plan.IsValid && !EnsurePlanLicensed(_plan))
        {
            PlanIsValid = false;
            PlanSummary = Loc.T("license.pitr_not_licensed");
            PlanWarning = "";
            return;
        }

        if (!_plan.IsValid)
        {
            PlanIsValid = false;
            // The planner's message explains why the chain cannot be restored.
            PlanSummary = _plan.Message;
            PlanWarning = "";
            return;
        }

        // List what will actually run, in chain order.
        for (int i = 0; i < _plan.Steps.Count; i++)
        {
            var step = _plan.Steps[i];
            // Index counts from 1, and IsLast marks the final step of the chain.
            PlanSteps.Add(new RestorePlanStepItem
            {
                Index = i + 1,
                Kind = step.Kind,
                KindText = step.KindText,
                FileName = step.FileName,
                FinishText = step.FinishDate.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                IsLast = i == _plan.Steps.Count - 1,
            });
        }

        PlanIsValid = true;
        PlanSummary = _plan.StopAt is { } stop
            ? Loc.F("restore.plan_to_time", stop)
            : Loc.F("restore.plan_to_latest", _plan.RestorableUntil);
        // On a valid plan the planner's message is shown as a warning; an empty message means no
        // warning.
        PlanWarning = _plan.Message;
    }

    private void ClearPlan()
    {
        _plan = null;
        PlanSteps.Clear();
        PlanSummary = "";
        PlanWarning = "";
        PlanIsValid = false;
        HasPlan = false;
    }

    private void RaiseFileSummaryChanged()
    {
        OnPropertyChanged(nameof(HasFiles));
        OnPropertyChanged(nameof(NoFiles));
        OnPropertyChanged(nameof(FullCount));
        OnPropertyChanged(nameof(DiffCount));
        OnPropertyChanged(nameof(LogCount));
        RelayCommand.RaiseCanExecuteChanged();
    }

    private void SyncDefaultTargetName()
    {
        if (string.IsNullOrWhiteSpace(DatabaseName))
            return;

        var defaultNewName = DatabaseName + RestoredSuffix;
        // Ordinal comparison: with DatabaseName "Sales", target "Sales_restored" becomes "Sales"
        // in replace mode, while "Archive" or "sales" counts as custom and is kept.
        if (ReplaceExisting && string.Equals(TargetDatabase, defaultNewName, StringComparison.Ordinal))
            TargetDatabase = DatabaseName;
        else if (!ReplaceExisting && string.Equals(TargetDatabase, DatabaseName, StringComparison.Ordinal))
            TargetDatabase = defaultNewName;
    }

    private async Task RestoreAsync()
    {
        // Permission is checked again because RestoreAsync can be reached apart from the command's
        // enable check.
        if (SelectedJob is null || !CanRestore) return;
        if (!TryGetStopAt(out var stopAt))
            return;

        // Re-validate here. Going through the UI guarantees a valid plan, but a
        // direct caller must not be able to run one that fails partway through.
        _plan = RestorePlanner.Build(Files, DatabaseName, stopAt);
        Preview();
        // Stops when there is no plan or it is invalid; Preview has already shown the reason.
        if (_plan is not { IsValid: true })
            return;
        // The license is checked again, and this time a dialog is shown because the user asked to
        // run the restore.
        if (!EnsurePlanLicensed(_plan))
        {
            AppMessageBox.Show(Loc.T("license.pitr_not_licensed"),
                Loc.T("jobs.license_limit_title"), System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Returns without a dialog; only the log tells the user the target is missing.
        if (string.IsNullOrWhiteSpace(TargetDatabase))
        {
            AppendLog(Loc.T("restore.err_target"));
            return;
        }

        bool overwriting = ReplaceExisting;
        var warning = overwriting
            ? Loc.F("restore.confirm_overwrite", TargetDatabase) +
              (SafetyBackup ? Loc.T("restore.safety_on") : Loc.T("restore.safety_off")) +
              Loc.T("restore.continue_q")
            : Loc.F("restore.confirm_new_db", TargetDatabase);
        // When overwriting, No is the default button, so pressing Enter cancels; for a new
        // database the default is Yes.
        var res = AppMessageBox.Show(warning, Loc.T("restore.confirm_title"),
            System.Windows.MessageBoxButton.YesNo,
            overwriting ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Question,
            overwriting ? System.Windows.MessageBoxResult.No : System.Windows.MessageBoxResult.Yes);
        if (res != System.Windows.MessageBoxResult.Yes) return;

        // From here on, IsBusy disables the commands until the finally block resets it, even if
        // the restore throws.
        IsBusy = true;
        try
        {
            var progress = new Progress<string>(AppendLog);
            AppendLog(Loc.T("restore.starting"));
            // The target is trimmed. A safety-backup folder, "_pre_restore" under BackupFolder, is
            // passed only when replacing with SafetyBackup on; otherwise null.
            var result = await _restoreService.RestoreAsync(
                SelectedJob.Database, _plan!, TargetDatabase.Trim(), ReplaceExisting,
                ReplaceExisting && SafetyBackup ? Path.Combine(BackupFolder, "_pre_restore") : null,
                progress, default);

            // The result message goes to the log and also to a success or error dialog.
            AppendLog(result.Message);
            if (result.Success)
                AppMessageBox.ShowSuccess(result.Message, Loc.T("restore.success_title"));
            else
                AppMessageBox.Show(result.Message, Loc.T("restore.failure_title"),
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool EnsurePlanLicensed(RestorePlan plan)
    {
        var license = _licenseService.GetStatus().License;
        // No license means the plan cannot run; the reason from CanRestore is discarded.
        return license is not null && LicenseEnforcement.CanRestore(license, plan, out _);
    }

    private void ClearCache()
    {
        try
        {
            // A failure is logged, not thrown, so the command never surfaces an exception.
            SqlRestoreService.ClearCache(BackupFolder);
            AppendLog(Loc.T("restore.cache_cleared"));
        }
        catch (Exception ex)
        {
            AppendLog(Loc.T("restore.cache_clear_failed") + ex.Message);
        }
    }

    /// <summary>
    /// A newline is added only between lines, so the log never starts with a blank line.
    /// </summary>
    private void AppendLog(string line)
        => LogText = LogText + (LogText.Length == 0 ? "" : Environment.NewLine) + line;
}

/// <summary>
/// One step of a run; the rest of the type is in RunItemViewModel.cs.
/// </summary>
public sealed partial class RunStepItem
{
    /// <summary>The step's text, the same as its label.</summary>
    public string Text => Label;
}
