/*
 * Fills the start page's counts and lists from the job store, the run history and the storage
 * service. RefreshAsync reads jobs and history, sets the four counts and replaces RecentRuns with
 * the ten latest runs, then always goes on to RefreshStorageAsync, so the storage cards refresh
 * even when the first part fails. RefreshStorageAsync builds the whole card list before swapping
 * it into StorageCards, and keeps the old cards when the settings cannot be read. NavigateCommand
 * hands its parameter to the shell as a page key.
 */
using System.Collections.ObjectModel;
using BackupManager.Core.History;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Localization;
using BackupManager.Core.Models;
using BackupManager.Core.Storage;
using BackupManager.WPF.Common;

namespace BackupManager.WPF.ViewModels;

/// <summary>The start page: job and run counts, the latest runs and the storage cards the Storage tab shares.</summary>
public class DashboardViewModel : ViewModelBase
{
    private readonly ISettingsService _settings;
    private readonly IJobStore _jobs;
    private readonly HistoryStore _history;
    private readonly StorageInfoService _storageInfo;
    private int _jobCount;
    private int _enabledJobCount;
    private int _runsToday;
    private int _failedRecent;

    public DashboardViewModel(ISettingsService settings, IJobStore jobs, HistoryStore history, StorageInfoService storageInfo)
    {
        _settings = settings;
        _jobs = jobs;
        _history = history;
        _storageInfo = storageInfo;
        // A null or non-string parameter navigates to "dashboard".
        NavigateCommand = new RelayCommand(p => NavigateRequested?.Invoke(p as string ?? "dashboard"));
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
    }

    /// <summary>Asks the shell to open a page by its key ("jobs", "history", ...).</summary>
    public event Action<string>? NavigateRequested;

    public RelayCommand NavigateCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public ObservableCollection<HistoryItemViewModel> RecentRuns { get; } = new();
    public ObservableCollection<StorageCardViewModel> StorageCards { get; } = new();

    public int JobCount { get => _jobCount; private set => SetProperty(ref _jobCount, value); }
    public int EnabledJobCount { get => _enabledJobCount; private set => SetProperty(ref _enabledJobCount, value); }
    public int RunsToday { get => _runsToday; private set => SetProperty(ref _runsToday, value); }
    public int FailedRecent { get => _failedRecent; private set => SetProperty(ref _failedRecent, value); }

    public async Task RefreshAsync()
    {
        try
        {
            var jobs = (await _jobs.GetAllAsync()).ToList();
            // Both history reads share one thread-pool task, so the history store never blocks the
            // UI thread.
            var (latest, today) = await Task.Run(() => (_history.GetLatest(10), _history.RunsToday()));
            // Counts and the list are set only after every read has succeeded, so a failed read
            // changes none of them.
            JobCount = jobs.Count;
            EnabledJobCount = jobs.Count(j => j.Enabled);
            RunsToday = today;
            // Failures are counted among the ten latest runs only: if 3 of those 10 failed, this
            // is 3 whatever the older history holds.
            FailedRecent = latest.Count(h => !h.Success);
            RecentRuns.Clear();
            foreach (var h in latest) RecentRuns.Add(new HistoryItemViewModel(h));
        }
        catch
        {
            // A store that cannot be read leaves the figures as they were.
        }
        await RefreshStorageAsync();
    }

    /// <summary>Rebuilds the storage cards: the local backup folder and each enabled share or FTP target.</summary>
    public async Task RefreshStorageAsync()
    {
        AppSettings settings;
        // Unreadable settings leave the current cards in place.
        try { settings = _settings.Get(); }
        catch { return; }

        var cards = new List<StorageCardViewModel>();
        // The local card is always built first; the path check runs on the thread pool because it
        // touches the disk, with no username or password.
        var local = await Task.Run(() => _storageInfo.GetPathStorage(Loc.T("dashboard.local_disk"), settings.BackupPath, null, null));
        cards.Add(StorageCardViewModel.FromInfo(Loc.T("dashboard.local_disk"), "IconHardDrive", local));
        // Share and FTP cards are added only for enabled targets, in the order local, share, FTP.
        if (settings.Share.Enabled)
        {
            var share = await Task.Run(() => _storageInfo.GetPathStorage(Loc.T("dashboard.network_share"), settings.Share.Path,
                settings.Share.Username, settings.Share.Password));
            cards.Add(StorageCardViewModel.FromInfo(Loc.T("dashboard.network_share"), "IconFolder", share));
        }
        if (settings.Ftp.Enabled)
        {
            // The FTP size comes from the service's own async call rather than Task.Run.
            var ftp = await _storageInfo.GetFtpStorageAsync(Loc.T("dashboard.ftp_server"), settings.Ftp);
            cards.Add(StorageCardViewModel.FromInfo(Loc.T("dashboard.ftp_server"), "IconServer", ftp));
        }

        // The cards are swapped only once all targets have answered, so a slow target never leaves
        // the page with a half-built list.
        StorageCards.Clear();
        foreach (var c in cards) StorageCards.Add(c);
    }
}
