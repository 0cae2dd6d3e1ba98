/*
 * Loads the backup jobs into a name-sorted list with one row view model per job, and keeps each
 * row's run in step with the operations view's run items. Commands for adding, editing, deleting,
 * running now and toggling are each gated by a permission of the current user. Saving rejects
 * duplicate names and, when a valid license is present, jobs outside its limits. A manual run
 * first waits for any active service runs, then shows a start indicator, polls the operations view
 * briefly, runs the job off the UI thread and stores the new last and next run times. Most actions
 * end by reloading the whole list from the store.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using BackupManager.Core.Engine;
using BackupManager.Core.Config;
using BackupManager.Core.History;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Licensing;
using BackupManager.Core.Localization;
using BackupManager.Core.Models;
using BackupManager.Core.Transfer;
using BackupManager.Core.Users;
using BackupManager.Core.Monitoring;
using BackupManager.Core.Storage;
using BackupManager.WPF.Common;
using BackupManager.WPF.Views;

namespace BackupManager.WPF.ViewModels;

public class JobsViewModel : ViewModelBase
{
    private readonly IJobStore _jobStore;
    private readonly JobRunner _jobRunner;
    private readonly HistoryStore _historyStore;
    private readonly UserService _userService;
    private readonly CurrentUserContext _currentUserContext;
    private readonly LicenseService _licenseService;
    private readonly OperationsViewModel _operations;
    private readonly RunStatusStore _runStatusStore;
    private readonly SettingsStore _settingsStore;
    private readonly StorageInfoService _storageInfo;
    private readonly Core.Panel.PanelApiClient _panelApiClient;
    private bool _isBusy;
    private BackupJob? _selectedJob;
    private string? _statusMessage;

    /// <summary>
    /// Jobs and Rows are rebuilt together in RefreshAsync, in the same name order.
    /// </summary>
    public ObservableCollection<BackupJob> Jobs { get; } = [];
    public ObservableCollection<JobRowViewModel> Rows { get; } = [];

    public JobsViewModel(IJobStore jobStore, JobRunner jobRunner, HistoryStore historyStore, UserService userService, CurrentUserContext currentUserContext, LicenseService licenseService, OperationsViewModel operations, RunStatusStore runStatusStore, SettingsStore settingsStore, StorageInfoService storageInfo, Core.Panel.PanelApiClient panelApiClient)
    {
        _operations = operations;
        _jobStore = jobStore;
        _jobRunner = jobRunner;
        _historyStore = historyStore;
        _userService = userService;
        _currentUserContext = currentUserContext;
        _licenseService = licenseService;
        _runStatusStore = runStatusStore;
        _settingsStore = settingsStore;
        _storageInfo = storageInfo;
        _panelApiClient = panelApiClient;

        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        AddCommand = new RelayCommand(Add);
        // A job passed as the command parameter wins; any other parameter falls back to
        // SelectedJob. Toggle has no such fallback.
        EditCommand = new RelayCommand(p => Edit(p as BackupJob ?? SelectedJob));
        DeleteCommand = new AsyncRelayCommand(p => DeleteAsync(p as BackupJob ?? SelectedJob));
        RunNowCommand = new AsyncRelayCommand(p => RunNowAsync(p as BackupJob ?? SelectedJob));
        ToggleEnabledCommand = new AsyncRelayCommand(p => ToggleEnabledAsync(p as BackupJob));
        ShowOperationsCommand = new RelayCommand(() => OperationsRequested?.Invoke());

        // Rows pick up new, removed or refreshed run items whenever the operations view changes,
        // not only after a reload.
        _operations.Items.CollectionChanged += (_, _) => SyncRuns();
        _operations.RunsRefreshed += SyncRuns;
    }

    public event Action? OperationsRequested;
    public RelayCommand ShowOperationsCommand { get; }

    public BackupJob? SelectedJob
    {
        get => _selectedJob;
        set => SetProperty(ref _selectedJob, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// These are evaluated on each read; nothing here raises change notifications for them.
    /// </summary>
    public bool CanCreate => _currentUserContext.HasPermission("Jobs.Create");
    public bool CanEdit => _currentUserContext.HasPermission("Jobs.Edit");
    public bool CanDelete => _currentUserContext.HasPermission("Jobs.Delete");
    public bool CanRunNow => _currentUserContext.HasPermission("Jobs.RunNow");
    public bool CanToggleEnabled => _currentUserContext.HasPermission("Jobs.ToggleEnabled");

    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand AddCommand { get; }
    public RelayCommand EditCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    public AsyncRelayCommand RunNowCommand { get; }
    public AsyncRelayCommand ToggleEnabledCommand { get; }

    /// <summary>
    /// All row objects are replaced, so a row's IsStarting flag does not survive a reload; SyncRuns
    /// then reattaches runs to the new rows.
    /// </summary>
    public async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            var jobs = await _jobStore.GetAllAsync();
            Jobs.Clear();
            Rows.Clear();
            foreach (var job in jobs.OrderBy(j => j.Name))
            {
                Jobs.Add(job);
                Rows.Add(new JobRowViewModel(job));
            }
            SyncRuns();
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Hängt die aktuellen Läufe aus den Betrieb-Views an die Dienste-Zeilen.
    private void SyncRuns()
    {
        foreach (var row in Rows)
        {
            // Example: one finished item, then one active item for the same job, so the active one
            // is chosen. With only finished items, the first one is used. With none, Run becomes
            // null, and that does not clear IsStarting.
            var runs = _operations.Items.Where(i => i.JobId == row.Job.Id).ToList();
            // bevorzugt aktiver Lauf, sonst letztes Ergebnis
            row.Run = runs.FirstOrDefault(r => r.IsActive) ?? runs.FirstOrDefault();
        }
    }

    private void Add(object? param)
    {
        if (!CanCreate) return;
        OpenEditor(null);
    }

    private void Edit(BackupJob? job)
    {
        if (job is null || !CanEdit) return;
        OpenEditor(job);
    }

    /// <summary>
    /// Only a dialog result of true saves. isNew follows from whether an existing job was passed,
    /// and vm.Result is what gets stored.
    /// </summary>
    private async void OpenEditor(BackupJob? existing)
    {
        var vm = new JobEditViewModel(existing, _settingsStore, _storageInfo, _panelApiClient, _licenseService, _historyStore);
        var win = new JobEditWindow(vm);
        if (Application.Current.MainWindow is not null)
            win.Owner = Application.Current.MainWindow;
        var result = win.ShowDialog();
        if (result != true) return;

        await SaveJobAsync(vm.Result, existing is null);
    }

    private async Task SaveJobAsync(BackupJob job, bool isNew)
    {
        // Names compare trimmed and case-insensitively against jobs with other ids. For example, "
        // Daily " clashes with "daily", and a null name counts as empty.
        var trimmedName = (job.Name ?? "").Trim();
        if (Jobs.Any(j => j.Id != job.Id && string.Equals((j.Name ?? "").Trim(), trimmedName, StringComparison.OrdinalIgnoreCase)))
        {
            AppMessageBox.Show(Loc.F("jobs.duplicate_name", trimmedName), Loc.T("jobs.license_limit_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var status = _licenseService.GetStatus();
        // The license checks run only for a valid status that carries a license; otherwise the
        // checks are skipped entirely. Jobs.Count is the count before this job is added.
        if (status.IsValid && status.License is { } lic)
        {
            if (isNew && !LicenseEnforcement.CanCreateJob(lic, Jobs.Count, out var msg))
            {
                AppMessageBox.Show(msg ?? string.Empty, Loc.T("jobs.license_limit_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!LicenseEnforcement.IsJobTypeAllowed(lic, job.JobType))
            {
                AppMessageBox.Show(Loc.T("jobs.type_not_licensed"), Loc.T("jobs.license_limit_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The SQL backup type is only checked for database jobs.
            if (job.JobType == JobType.Database && !LicenseEnforcement.IsSqlBackupTypeAllowed(lic, job.BackupType))
            {
                AppMessageBox.Show(Loc.T("jobs.sql_type_not_licensed"), Loc.T("jobs.license_limit_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        IsBusy = true;
        try
        {
            // When the store call throws, the error is shown and the method returns; finally still
            // clears IsBusy, but no reload happens.
            if (isNew) await _jobStore.AddAsync(job);
            else await _jobStore.UpdateAsync(job);
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.F("jobs.save_failed", job.Name, ex.Message);
            AppMessageBox.Show(Loc.F("jobs.save_failed", job.Name, ex.Message), Loc.T("jobs.license_limit_title"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        StatusMessage = isNew ? Loc.F("jobs.added", job.Name) : Loc.F("jobs.saved", job.Name);
        _userService.LogActivity(_currentUserContext.User?.Id, _currentUserContext.User?.Username ?? string.Empty, isNew ? "JobCreated" : "JobEdited", Loc.F(isNew ? "jobs.created_msg" : "jobs.edited_msg", job.Name), true);
        // The reload picks up the stored job and re-sorts the list.
        await RefreshAsync();
    }

    private async Task DeleteAsync(BackupJob? job)
    {
        if (job is null || !CanDelete) return;
        var confirm = AppMessageBox.Show(
            Loc.F("jobs.confirm_delete", job.Name),
            Loc.T("jobs.confirm_delete_title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        IsBusy = true;
        try
        {
            await _jobStore.DeleteAsync(job.Id);
            StatusMessage = Loc.F("jobs.deleted", job.Name);
            _userService.LogActivity(_currentUserContext.User?.Id, _currentUserContext.User?.Username ?? string.Empty, "JobDeleted", Loc.F("jobs.deleted", job.Name), true);
        }
        finally
        {
            IsBusy = false;
            // The reload in finally runs even when the delete throws; the exception then
            // propagates afterwards.
            await RefreshAsync();
        }
    }

    public async Task RunNowAsync(BackupJob? job)
    {
        if (job is null || !CanRunNow) return;

        // Manueller Lauf parallel zum Dienst unzulässig: erst warten bzw. abbrechen.
        if (!await ConfirmOrWaitWhileBackupRunningAsync(job)) return;

        IsBusy = true;
        StatusMessage = Loc.F("jobs.running", job.Name);

        // sofort einen sichtbaren Startindikator in der Zeile zeigen
        var row = Rows.FirstOrDefault(r => r.Job.Id == job.Id);
        // FastRefreshAsync is not awaited, so it polls alongside the run itself.
        if (row is not null) row.IsStarting = true;
        _ = FastRefreshAsync(); // Läufe sehr kurz nach Start nachziehen

        try
        {
            // Task.Run keeps the runner's work off the UI thread.
            var result = await Task.Run(() => _jobRunner.RunAsync(job));

            job.LastRun = DateTime.Now;
            // Manual schedules get no next run; every other schedule gets a recomputed next run.
            job.NextRun = job.ScheduleType == ScheduleType.Manual
                ? null
                : ScheduleCalculator.CalculateNextRun(job);
            await _jobStore.UpdateAsync(job);

            // The message distinguishes success, a cancellation reported by the error stage
            // "CANCELLED", and any other failure.
            StatusMessage = result.Success
                ? Loc.F("jobs.run_ok", job.Name)
                : result.ErrorStage == "CANCELLED"
                    ? Loc.F("monitor.run_cancelled", job.Name)
                    : Loc.F("jobs.run_failed", job.Name, result.Message);

            _userService.LogActivity(
                _currentUserContext.User?.Id,
                _currentUserContext.User?.Username ?? string.Empty,
                "JobRunManual",
                Loc.F("jobs.manual_run_log", job.Name),
                result.Success);
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.F("jobs.run_error", job.Name, ex.Message);
        }
        finally
        {
            IsBusy = false;
            // Refreshing operations first fires SyncRuns on the current rows; the full reload then
            // rebuilds the rows and syncs them again.
            await _operations.RefreshAsync();
            await RefreshAsync();
        }
    }

    // Fragt bei einem laufenden Dienst-Job nach und wartet ggf., bis der Dienst frei ist.
    private async Task<bool> ConfirmOrWaitWhileBackupRunningAsync(BackupJob job)
    {
        IReadOnlyList<RunSnapshot> active;
        // If active runs cannot be read, the service counts as idle and the run proceeds.
        try { active = _runStatusStore.GetActiveRuns(); }
        catch { return true; }
        if (active.Count == 0) return true;

        // At most five distinct job names are listed.
        var names = string.Join(Loc.T("notif.list_separator"), active.Select(r => r.JobName).Distinct().Take(5));
        // No is the default button, so pressing Enter cancels.
        var result = MessageBox.Show(
            Loc.F("jobs.service_busy", names),
            Loc.T("jobs.service_busy_title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        if (result != MessageBoxResult.Yes)
        {
            StatusMessage = Loc.F("jobs.queue_cancelled", job.Name);
            return false;
        }

        StatusMessage = Loc.F("jobs.queued_after_service", job.Name);
        // Polls every 2 seconds until no active runs remain. A read failure counts as idle, and
        // there is no timeout.
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            bool busy;
            try { busy = _runStatusStore.GetActiveRuns().Count > 0; }
            catch { busy = false; }
            if (!busy) break;
        }
        return true;
    }

    // nach dem Start häufiger nachziehen, damit Fortschritt/Dateien/Geschwindigkeit erscheinen
    private async Task FastRefreshAsync()
    {
        // 8 polls at 400 ms each cover roughly 3.2 seconds after the start.
        for (var i = 0; i < 8; i++)
        {
            await Task.Delay(400);
            await _operations.RefreshAsync();
        }
        // Fallback: Startanzeige zurücksetzen, wenn bis dahin kein Lauf erschienen ist
        foreach (var row in Rows.Where(r => r.IsStarting && r.Run is null))
        {
            row.IsStarting = false;
        }
    }

    public async Task ToggleEnabledAsync(BackupJob? job)
    {
        if (job is null || !CanToggleEnabled) return;
        IsBusy = true;
        try
        {
            // The toggle works on a fresh copy from the store, then copies Enabled and NextRun
            // back onto the displayed instance.
            var all = await _jobStore.GetAllAsync();
            var live = all.FirstOrDefault(j => j.Id == job.Id);
            // A job that is no longer stored is left alone, though finally still reloads the list.
            if (live is null) return;

            live.Enabled = !live.Enabled;
            // NextRun is recomputed only when enabling; disabling leaves the stored NextRun
            // unchanged.
            if (live.Enabled)
                live.NextRun = ScheduleCalculator.NextRunOnEnable(live);
            await _jobStore.UpdateAsync(live);

            job.Enabled = live.Enabled;
            job.NextRun = live.NextRun;
            StatusMessage = live.Enabled ? Loc.F("jobs.enabled_msg", live.Name) : Loc.F("jobs.disabled_msg", live.Name);
            _userService.LogActivity(_currentUserContext.User?.Id, _currentUserContext.User?.Username ?? string.Empty, "JobToggleEnabled", Loc.F(live.Enabled ? "jobs.enabled_msg" : "jobs.disabled_msg", live.Name), true);
        }
        finally
        {
            IsBusy = false;
            await RefreshAsync();
        }
    }
}
