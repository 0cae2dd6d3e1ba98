/*
 * Drives the VM backup screen: it registers hypervisor hosts, lists their virtual machines, edits
 * backup jobs in a four-step wizard, runs, restores and verifies backups, and walks a five-step
 * guide. RefreshAsync first checks the license, then reads hosts, jobs, operations and inventory
 * on a worker thread into one snapshot, and puts those rows into the bound collections on the UI
 * thread. The job editor's state lives in many properties: NewJob resets them, ApplyJobToForm
 * fills them from a stored job, and SaveJobAsync turns them back into a VmBackupJob. Slow service
 * calls go through Task.Run, and commands start their async work through FireAndForget, which logs
 * any exception. Sequence counters let a newer refresh or discovery pass make an older one drop
 * its results.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using BackupManager.Core.Licensing;
using BackupManager.Core.Localization;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Monitoring;
using BackupManager.Core.Storage;
using BackupManager.Core.Users;
using BackupManager.Core.Interfaces;
using BackupManager.Core.VmBackup;
using BackupManager.WPF.Common;
using BackupManager.WPF.Services;
using BackupManager.WPF.Views;
using Microsoft.Win32;

namespace BackupManager.WPF.ViewModels;

public sealed class VmBackupViewModel : ViewModelBase
{
    /// <summary>
    /// Computed once when the view model is built and never re-checked, so gaining rights means
    /// restarting the process (see RestartElevated). It controls the elevation hint and whether
    /// discovery scans local Hyper-V.
    /// </summary>
    private readonly bool _privileged = VmPrivileges.IsElevatedOrHyperVAdmin();
    private readonly VmBackupService _service;
    private readonly LicenseService _licenseService;
    private readonly CurrentUserContext _user;
    private readonly VmInventoryStore _inventory;
    private readonly ISettingsService _settings;
    private readonly StorageTargetSettingsService _storageTargets;
    private readonly StorageInfoService _storageInfo;
    public ObservableCollection<VmGuideStep> GuideSteps { get; } = new();
    public ObservableCollection<VmStatItem> Stats { get; } = new();
    /// <summary>
    /// Bumped at the start of each AutoDiscoverAsync pass; a pass that later reads a different
    /// value stops without touching the VM list.
    /// </summary>
    private int _discoverSeq;
    /// <summary>
    /// True while a discovery pass runs, so RefreshAsync and AutoDiscoverAsync do not start a
    /// second one on top of it.
    /// </summary>
    private bool _discovering;
    private string _message = string.Empty;
    private int _tabIndex;
    private bool _hasMessage;
    private bool _messageOk;
    private bool _busy;
    private bool _licensed;
    private HypervisorType _hostType;
    private VmHostRow? _selectedHost;
    private VmRow? _selectedVm;
    private bool _includeMemory;
    private VmBackupMode _mode;
    private HyperVCheckpointMode _ckptMode;
    private VmScheduleKind _scheduleKind;
    private int _scheduleMinute;
    private VmJobRow? _selectedJob;
    private bool _archive;
    private bool _deleteExport;
    private bool _runInProgress;
    private VmHistoryRow? _selectedBackup;
    private bool _overwrite;
    private bool _powerOn;
    private VmHostRow? _restoreTargetHost;
    private VmGuideStep? _guideStep;
    private string _hostName = "";
    private string _hostAddress = "";
    /// <summary>
    /// The port starts at 443 whatever the initial host type is, because the HostType setter
    /// changes the port only when the type actually changes.
    /// </summary>
    private int _hostPort = 443;
    private string _hostUser = "";
    private string _hostPass = "";
    private bool _ignoreSsl;
    private string _destPath = "";
    /// <summary>
    /// Same default that NewJob restores; SaveJobAsync raises anything below 1 to 1.
    /// </summary>
    private int _retention = 3;
    private bool _verify = true;
    private bool _quiesce = true;
    private bool _prodCheckpoint = true;
    private int _scheduleHour = 2;
    private DayOfWeek _scheduleDay = DayOfWeek.Saturday;
    private int _scheduleDayOfMonth = 1;
    private string _jobName = "";
    private string _restoreName = "";
    private string _restoreDatastore = "";
    private bool _newId = true;

    public ObservableCollection<VmHostRow> Hosts { get; } = new();
    public ObservableCollection<VmRow> Vms { get; } = new();
    public ObservableCollection<VmJobRow> Jobs { get; } = new();
    public ObservableCollection<VmHistoryRow> History { get; } = new();

    /// <summary>
    /// Enum.GetValues lists every member in numeric order; these lists feed the pickers and never
    /// change after construction.
    /// </summary>
    public IReadOnlyList<VmBackupMode> Modes { get; } = Enum.GetValues<VmBackupMode>();
    public IReadOnlyList<HyperVCheckpointMode> CheckpointModes { get; } = Enum.GetValues<HyperVCheckpointMode>();
    public IReadOnlyList<VmScheduleKind> ScheduleKinds { get; } = Enum.GetValues<VmScheduleKind>();
    /// <summary>
    /// Mirrored from SelectedBackup and read by CancelOp. It is a plain property with no change
    /// notification, so CancelOpCommand only re-evaluates when something calls
    /// RelayCommand.RaiseCanExecuteChanged, as the SelectedBackup setter does.
    /// </summary>
    public string SelectedOpId { get; set; } = "";

    public RelayCommand AddHostCommand { get; }
    public RelayCommand TestHostCommand { get; }
    public RelayCommand DeleteHostCommand { get; }
    public RelayCommand RefreshVmsCommand { get; }
    public RelayCommand BrowseDestCommand { get; }
    public RelayCommand SaveJobCommand { get; }
    public RelayCommand EditJobCommand { get; }
    public RelayCommand NewJobCommand { get; }
    public RelayCommand SelectScheduleKindCommand { get; }
    public RelayCommand WizardNextCommand { get; }
    public RelayCommand WizardBackCommand { get; }
    public RelayCommand WizardCancelCommand { get; }
    public RelayCommand RunJobNowCommand { get; }
    public RelayCommand DeleteJobCommand { get; }
    public RelayCommand RestoreCommand { get; }
    public RelayCommand VerifyCommand { get; }
    public RelayCommand RefreshAllCommand { get; }
    public RelayCommand CancelOpCommand { get; }
    public RelayCommand ElevateCommand { get; }
    public RelayCommand GrantHyperVAccessCommand { get; }
    public bool ShowElevationHint => !_privileged;
    public string ElevationHint => Loc.T("vm.need_admin");
    public RelayCommand GuidePrevCommand { get; }
    public RelayCommand GuideNextCommand { get; }
    public RelayCommand GuideFinishCommand { get; }
    public RelayCommand GoToTabCommand { get; }
    public RelayCommand ConfigureDestCommand { get; }
    public ObservableCollection<VmDestItemViewModel> DestItems { get; } = new();
    /// <summary>
    /// Copied from the compression settings each time RefreshDestCards runs; CompressionSummary
    /// reads it to choose between "7z" and "ZIP".
    /// </summary>
    public string GlobalCompressionFormat { get; private set; } = "zip";

    /// <summary>
    /// Stores the services, wires each command to its handler and enable rule, subscribes to
    /// storage-target changes, builds the guide and the schedule option lists, and finally starts
    /// the first refresh without awaiting it.
    /// </summary>
    public VmBackupViewModel(
        VmBackupService service,
        LicenseService licenseService,
        CurrentUserContext user,
        RunStatusStore runStatusStore,
        VmInventoryStore inventory,
        ISettingsService settings,
        StorageTargetSettingsService storageTargets,
        StorageInfoService storageInfo)
    {
        _service = service;
        _licenseService = licenseService;
        _user = user;
        _inventory = inventory;
        _settings = settings;
        _storageTargets = storageTargets;
        _storageInfo = storageInfo;
        RunProgress = new VmRunProgressViewModel(runStatusStore);
        // Async handlers are wrapped in FireAndForget so an exception is logged rather than lost.
        // The enable lambdas read Busy and the current selections, and the buttons pick up new
        // values only when RelayCommand.RaiseCanExecuteChanged is called.
        AddHostCommand = new RelayCommand(() => FireAndForget(AddHostAsync));
        TestHostCommand = new RelayCommand(() => FireAndForget(TestHostAsync),
            () => SelectedHost != null && !Busy);
        DeleteHostCommand = new RelayCommand(DeleteHost, () => SelectedHost != null && !Busy);
        RefreshVmsCommand = new RelayCommand(() => FireAndForget(RefreshVmsAsync), () => !Busy);
        BrowseDestCommand = new RelayCommand(BrowseDest);
        SaveJobCommand = new RelayCommand(() => FireAndForget(SaveJobAsync), () => CanSaveJob);
        EditJobCommand = new RelayCommand(EditSelectedJob, () => SelectedJob != null && !Busy);
        NewJobCommand = new RelayCommand(NewJob, () => !Busy);
        // Takes the parameter either as a VmScheduleKind value or as its name in text, such as
        // "Weekly"; anything that neither matches nor parses leaves the schedule kind unchanged.
        SelectScheduleKindCommand = new RelayCommand(p =>
        {
            if (p is VmScheduleKind direct)
                ScheduleKind = direct;
            else if (Enum.TryParse<VmScheduleKind>(p?.ToString(), out var parsed))
                ScheduleKind = parsed;
        });
        WizardNextCommand = new RelayCommand(WizardNext);
        // Going back clears any validation message, so an error from a later step does not stay on
        // an earlier one.
        WizardBackCommand = new RelayCommand(() =>
        {
            ValidationError = null;
            if (CurrentStep > 0) CurrentStep--;
        }, () => CurrentStep > 0);
        // Cancelling only raises JobEditorClose; the form fields keep their values until NewJob or
        // ApplyJobToForm overwrites them.
        WizardCancelCommand = new RelayCommand(() => JobEditorClose?.Invoke());
        // Guarded by RunInProgress as well as Busy, because a run does not set Busy and the other
        // commands stay usable during it.
        RunJobNowCommand = new RelayCommand(() => FireAndForget(RunSelectedJobAsync),
            () => SelectedJob != null && !Busy && !RunInProgress);
        DeleteJobCommand = new RelayCommand(DeleteJob, () => SelectedJob != null && !Busy);
        RestoreCommand = new RelayCommand(() => FireAndForget(RestoreAsync),
            () => SelectedBackup?.CanRestore == true && !Busy);
        VerifyCommand = new RelayCommand(() => FireAndForget(VerifySelectedAsync), () => SelectedBackup != null && !Busy);
        RefreshAllCommand = new RelayCommand(() => FireAndForget(RefreshAsync));
        CancelOpCommand = new RelayCommand(CancelOp, () => !string.IsNullOrEmpty(SelectedOpId));
        ElevateCommand = new RelayCommand(RestartElevated);
        GrantHyperVAccessCommand = new RelayCommand(GrantHyperVAccess);

        // SelectGuideStep clamps the index, so these guards mainly keep the buttons disabled at
        // either end of the guide.
        GuidePrevCommand = new RelayCommand(() => SelectGuideStep(GuideStepIndex - 1), () => !IsFirstGuideStep);
        GuideNextCommand = new RelayCommand(() => SelectGuideStep(GuideStepIndex + 1), () => !IsLastGuideStep);
        GuideFinishCommand = new RelayCommand(() => TabIndex = 0);
        // Accepts a guide step (jumps to its TargetTab), an int, or a numeric string; any other
        // parameter leaves the tab unchanged.
        GoToTabCommand = new RelayCommand(p =>
        {
            if (p is VmGuideStep step) { TabIndex = step.TargetTab; return; }
            if (p is int n) { TabIndex = n; return; }
            if (p is string s && int.TryParse(s, out var i)) TabIndex = i;
        });
        // Opens the modal settings dialog for the given storage kind and rebuilds the cards
        // afterwards, whether or not anything changed. The company-cloud card has no dialog kind,
        // so its parameter fails the type test and nothing opens.
        ConfigureDestCommand = new RelayCommand(p =>
        {
            if (p is not StorageTargetKind kind) return;
            var owner = Application.Current?.MainWindow;
            var dialog = new StorageTargetDialog(kind, _storageTargets, _storageInfo) { Owner = owner };
            dialog.ShowDialog();
            RefreshDestCards();
        });
        // Keeps the cards in step with storage edits made elsewhere; resetSelection stays false,
        // so ticked cards that are still usable stay ticked.
        _storageTargets.Changed += () => RefreshDestCards();
        BuildGuide();
        // Labels are zero-padded, so hour 7 shows as "07" before DisplayFormat.Digits formats the
        // digits.
        ScheduleHours = Enumerable.Range(0, 24)
            .Select(h => new ScheduleOption<int> { Value = h, Label = DisplayFormat.Digits($"{h:00}") })
            .ToList();
        ScheduleMinutes = Enumerable.Range(0, 60)
            .Select(m => new ScheduleOption<int> { Value = m, Label = DisplayFormat.Digits($"{m:00}") })
            .ToList();
        // The week list starts on Saturday; the order here is only the order shown in the picker.
        ScheduleWeekDays = new[]
        {
            DayOfWeek.Saturday, DayOfWeek.Sunday, DayOfWeek.Monday, DayOfWeek.Tuesday,
            DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday
        }
        .Select(d => new ScheduleOption<DayOfWeek> { Value = d, Label = Loc.T("enum.DayOfWeek." + d) })
        .ToList();
        // Only days 1 to 28 are offered, so the chosen day exists in every month; SaveJobAsync
        // clamps to the same range.
        ScheduleMonthDays = Enumerable.Range(1, 28)
            .Select(d => new ScheduleOption<int> { Value = d, Label = DisplayFormat.Digits(d.ToString()) })
            .ToList();
        // Not awaited: the constructor returns right away and the collections fill in when the
        // snapshot arrives.
        FireAndForget(RefreshAsync);

    }
    /// <summary>
    /// Rebuilds the five destination cards from the current settings and license. If the settings
    /// cannot be read, it returns early and leaves the existing cards and compression values as
    /// they were. Unless resetSelection is set, a card stays ticked only if it was ticked and
    /// selectable before the rebuild.
    /// </summary>
    private void RefreshDestCards(bool resetSelection = false)
    {
        AppSettings settings;
        try { settings = _settings.Get(); }
        catch { return; }

        var license = _licenseService.GetStatus().License;
        LicenseEnforcement.GetEnabledDestinations(settings);
        // Taken before DestItems is cleared, keyed by destination kind. Each card built below has
        // a different kind, so the keys cannot collide.
        var keep = DestItems.ToDictionary(
            d => d.Kind,
            d => (d.CanSelect, d.IsSelected));
        // With no compression section, a default CompressionSettings supplies the values, so the
        // properties below are still set.
        var c = settings.Compression ?? new CompressionSettings();
        GlobalCompressionEnabled = c.Enabled;
        GlobalSplitEnabled = c.SplitEnabled;
        GlobalSplitThresholdMb = c.SplitThresholdMb;
        GlobalSplitPartSizeMb = c.SplitPartSizeMb;
        GlobalCompressionFormat = c.Format;
        NotifyCompression();

        DestItems.Clear();

        // The FTP card counts as configured only when it is enabled and has a host. Its kind
        // switches between Sftp and Ftp with UseSftp, and the earlier tick is looked up by kind,
        // so after a protocol switch the previous tick is not restored.
        var ftpEnabled = settings.Ftp.Enabled && !string.IsNullOrWhiteSpace(settings.Ftp.Host);
        var ftpHost = string.IsNullOrWhiteSpace(settings.Ftp.Host) ? "—" : settings.Ftp.Host.Trim();
        var useSftp = settings.Ftp.UseSftp;
        Add(useSftp ? RemoteDestination.Sftp : RemoteDestination.Ftp,
            useSftp ? "SFTP" : "FTP",
            ftpHost,
            "IconServer",
            StorageTargetKind.Ftp,
            ftpEnabled,
            Loc.T("vm.dest_not_configured"));

        var shareOk = settings.Share.Enabled && !string.IsNullOrWhiteSpace(settings.Share.Path);
        Add(RemoteDestination.Share, Loc.T("vm.dest_share"),
            string.IsNullOrWhiteSpace(settings.Share.Path) ? "—" : settings.Share.Path.Trim(),
            "IconFolder",
            StorageTargetKind.Share,
            shareOk,
            Loc.T("vm.dest_not_configured"));

        // The subtitle shows the connected account's address when there is one, a generic
        // "connected" text when the address is blank, and "not connected" otherwise. The card
        // counts as configured only when the drive is both enabled and connected.
        Add(RemoteDestination.GoogleDrive, "Google Drive",
            settings.GoogleDrive?.IsConnected == true
                ? string.IsNullOrWhiteSpace(settings.GoogleDrive.AccountEmail)
                    ? Loc.T("vm.dest_connected")
                    : settings.GoogleDrive.AccountEmail
                : Loc.T("vm.dest_not_connected"),
            "IconCloud",
            StorageTargetKind.GoogleDrive,
            settings.GoogleDrive?.Enabled == true && settings.GoogleDrive?.IsConnected == true,
            Loc.T("vm.dest_not_configured"));

        Add(RemoteDestination.PrivateCloud, Loc.T("vm.dest_s3"),
            string.IsNullOrWhiteSpace(settings.PrivateCloud?.Endpoint) ? "—" : settings.PrivateCloud.Endpoint.Trim(),
            "IconHardDrive",
            StorageTargetKind.PrivateCloud,
            settings.PrivateCloud?.Enabled == true && !string.IsNullOrWhiteSpace(settings.PrivateCloud?.Endpoint),
            Loc.T("vm.dest_not_configured"));

        // The company-cloud card has no settings dialog and its subtitle is a fixed hint; it
        // counts as configured whenever the upload setting is enabled.
        Add(RemoteDestination.CompanyCloud,
            Loc.T("vm.dest_company_cloud"),
            Loc.T("vm.dest_company_cloud_hint"),
            "IconUpload",
            dialogKind: null,
            isEnabled: settings.CompanyCloudUpload.Enabled,
            subtitleWhenOff: Loc.T("vm.dest_not_configured"));

        // HasDestItems depends on the collection count, which raises no property change of its
        // own.
        OnPropertyChanged(nameof(HasDestItems));
        NotifyDestSelection();
        return;

        // Builds one card. For example, a share that is enabled but not allowed by the license
        // gets IsLicensed false, the "not licensed" text as both subtitle and status, and
        // IsSelected false.
        void Add(RemoteDestination kind, string title, string subtitle, string icon,
            StorageTargetKind? dialogKind, bool isEnabled, string subtitleWhenOff)
        {
            // With no license at all, no destination counts as licensed, so every card shows as
            // not selectable.
            var licensed = license != null && LicenseEnforcement.IsDestinationAllowed(license, kind);
            var ok = isEnabled && licensed;
            // The "not configured" text wins over "not licensed"; a card that is both configured
            // and licensed gets the "ready" text as its status.
            var statusWhenOff = !isEnabled
                ? subtitleWhenOff
                : !licensed
                    ? Loc.T("vm.dest_not_licensed")
                    : Loc.T("vm.dest_ready");
            // IsSelected can be true only for a usable card. resetSelection ticks every usable
            // card; otherwise the card takes its earlier tick, but only if it was selectable then
            // too.
            var d = new VmDestItemViewModel
            {
                Kind = kind,
                DialogKind = dialogKind,
                Title = title,
                Subtitle = ok ? subtitle : statusWhenOff,
                IconKey = icon,
                IsConfigured = isEnabled,
                IsLicensed = licensed,
                StatusText = statusWhenOff,
                IsSelected = ok && (resetSelection || (keep.TryGetValue(kind, out var k) && k.CanSelect && k.IsSelected))
            };
            // Each card gets its own handler, so ticking or unticking it refreshes the destination
            // count, the summaries and the review text.
            d.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(VmDestItemViewModel.IsSelected))
                    NotifyDestSelection();
            };
            DestItems.Add(d);
        }
    }

    /// <summary>
    /// ModeHint is built from the mode's name, so it is re-announced whenever the mode changes.
    /// </summary>
    public VmBackupMode Mode
    {
        get => _mode;
        set
        {
            if (SetProperty(ref _mode, value))
                OnPropertyChanged(nameof(ModeHint));
        }
    }

    public HyperVCheckpointMode CheckpointMode
    {
        get => _ckptMode;
        set
        {
            if (SetProperty(ref _ckptMode, value))
                OnPropertyChanged(nameof(CheckpointHint));
        }
    }

    /// <summary>
    /// One schedule kind drives the visibility flags, the summary text and CanSaveJob, so each of
    /// them is re-announced here.
    /// </summary>
    public VmScheduleKind ScheduleKind
    {
        get => _scheduleKind;
        set
        {
            if (!SetProperty(ref _scheduleKind, value)) return;
            OnPropertyChanged(nameof(IsManual));
            OnPropertyChanged(nameof(IsWeekly));
            OnPropertyChanged(nameof(IsMonthly));
            OnPropertyChanged(nameof(ShowScheduleTime));
            OnPropertyChanged(nameof(ShowWeekday));
            OnPropertyChanged(nameof(ShowMonthDay));
            OnPropertyChanged(nameof(ScheduleSummary));
            OnPropertyChanged(nameof(CanSaveJob));
        }
    }

    /// <summary>
    /// The hour, minute, day and day-of-month setters each re-announce the summary and their
    /// matching option wrapper, so the picker and the summary text stay in step.
    /// </summary>
    public int ScheduleHour
    {
        get => _scheduleHour;
        set
        {
            if (SetProperty(ref _scheduleHour, value))
            {
                OnPropertyChanged(nameof(ScheduleSummary));
                OnPropertyChanged(nameof(SelectedHourOption));
            }
        }
    }

    public int ScheduleMinute
    {
        get => _scheduleMinute;
        set
        {
            if (SetProperty(ref _scheduleMinute, value))
            {
                OnPropertyChanged(nameof(ScheduleSummary));
                OnPropertyChanged(nameof(SelectedMinuteOption));
            }
        }
    }

    public DayOfWeek ScheduleDay
    {
        get => _scheduleDay;
        set
        {
            if (SetProperty(ref _scheduleDay, value))
            {
                OnPropertyChanged(nameof(ScheduleSummary));
                OnPropertyChanged(nameof(SelectedWeekDayOption));
            }
        }
    }

    public int ScheduleDayOfMonth
    {
        get => _scheduleDayOfMonth;
        set
        {
            if (SetProperty(ref _scheduleDayOfMonth, value))
            {
                OnPropertyChanged(nameof(ScheduleSummary));
                OnPropertyChanged(nameof(SelectedMonthDayOption));
            }
        }
    }

    public string JobName
    {
        get => _jobName;
        set
        {
            if (!SetProperty(ref _jobName, value)) return;
            OnPropertyChanged(nameof(EditBannerText));
        }
    }
    public IReadOnlyList<ScheduleOption<int>> ScheduleHours { get; }
    public IReadOnlyList<ScheduleOption<int>> ScheduleMinutes { get; }
    public IReadOnlyList<ScheduleOption<DayOfWeek>> ScheduleWeekDays { get; }
    public IReadOnlyList<ScheduleOption<int>> ScheduleMonthDays { get; }

    /// <summary>
    /// Maps the stored number to the matching option object in the list. The getter returns null
    /// for a value outside the list, and the setter ignores null and unchanged values. The minute,
    /// weekday and month-day wrappers below work the same way.
    /// </summary>
    public ScheduleOption<int>? SelectedHourOption
    {
        get => ScheduleHours.FirstOrDefault(h => h.Value == ScheduleHour);
        set { if (value != null && ScheduleHour != value.Value) ScheduleHour = value.Value; }
    }

    public ScheduleOption<int>? SelectedMinuteOption
    {
        get => ScheduleMinutes.FirstOrDefault(m => m.Value == ScheduleMinute);
        set { if (value != null && ScheduleMinute != value.Value) ScheduleMinute = value.Value; }
    }

    public ScheduleOption<DayOfWeek>? SelectedWeekDayOption
    {
        get => ScheduleWeekDays.FirstOrDefault(d => d.Value == ScheduleDay);
        set { if (value != null && ScheduleDay != value.Value) ScheduleDay = value.Value; }
    }

    public ScheduleOption<int>? SelectedMonthDayOption
    {
        get => ScheduleMonthDays.FirstOrDefault(d => d.Value == ScheduleDayOfMonth);
        set { if (value != null && ScheduleDayOfMonth != value.Value) ScheduleDayOfMonth = value.Value; }
    }

    public bool IsManual => ScheduleKind == VmScheduleKind.Manual;
    public bool IsWeekly => ScheduleKind == VmScheduleKind.Weekly;
    public bool IsMonthly => ScheduleKind == VmScheduleKind.Monthly;
    public bool ShowScheduleTime => !IsManual;
    public bool ShowWeekday => IsWeekly;
    public bool ShowMonthDay => IsMonthly;

    /// <summary>
    /// For example, Weekly at hour 2, minute 0 on Saturday fills the weekly format with the
    /// localized day name and "02:00"; Manual ignores the time entirely.
    /// </summary>
    public string ScheduleSummary => FormatSchedule(
        ScheduleKind, ScheduleHour, ScheduleMinute, ScheduleDay, ScheduleDayOfMonth);

    /// <summary>
    /// The resource key is built from the enum member's name; the checkpoint hint below follows the
    /// same pattern.
    /// </summary>
    public string ModeHint => Loc.T("vm.mode_hint_" + Mode);

    public string CheckpointHint => Loc.T("vm.ckpt_hint_" + CheckpointMode);

    /// <summary>
    /// Many labels and both VM display texts depend on edit mode, so each is re-announced when the
    /// mode flips.
    /// </summary>
    public bool IsEditingJob
    {
        get => _isEditingJob;
        private set
        {
            if (!SetProperty(ref _isEditingJob, value)) return;
            OnPropertyChanged(nameof(FormTitle));
            OnPropertyChanged(nameof(FormHint));
            OnPropertyChanged(nameof(SaveLabel));
            OnPropertyChanged(nameof(EditBannerText));
            OnPropertyChanged(nameof(DisplayVmName));
            OnPropertyChanged(nameof(DisplayVmType));
            OnPropertyChanged(nameof(CanSaveJob));
            OnPropertyChanged(nameof(NextLabel));
            OnPropertyChanged(nameof(BrandHeading));
        }
    }

    public string FormTitle => IsEditingJob ? Loc.T("vm.edit_job") : Loc.T("vm.new_job");

    public string FormHint => IsEditingJob ? Loc.T("vm.form_edit_hint") : Loc.T("vm.new_job_hint");

    public string SaveLabel => IsEditingJob ? Loc.T("vm.save_changes") : Loc.T("vm.save_job");

    public string EditBannerText => string.Format(Loc.T("vm.editing_banner"), JobName);

    /// <summary>
    /// Prefers the VM picked in the list. While editing, it falls back to the name stored in the
    /// job, which covers a job whose VM is not in the current inventory.
    /// </summary>
    public string DisplayVmName => SelectedVm?.Name ?? (IsEditingJob ? _editingJob?.VmName : null) ?? "";

    public string DisplayVmType => SelectedVm?.Type ?? (IsEditingJob ? _editingJob?.Type.ToString() : null) ?? "";

    /// <summary>
    /// An edited job can be saved without a VM selection because it reuses its stored host, VM and
    /// type.
    /// </summary>
    public bool CanSaveJob => !Busy && (SelectedVm != null || IsEditingJob);

    /// <summary>
    /// The job loaded into the form; SaveJobAsync reuses its Id, enabled state and last-run fields.
    /// </summary>
    private VmBackupJob? _editingJob;
    private bool _isEditingJob;
    /// <summary>
    /// Set while ApplyJobToForm selects the job's VM, so the SelectedVm setter does not treat that
    /// selection as the user switching to another VM.
    /// </summary>
    private bool _suppressVmChange;
    /// <summary>
    /// Bumped by each RefreshAsync; a snapshot that arrives after a newer refresh has started is
    /// thrown away.
    /// </summary>
    private int _refreshSeq;
    /// <summary>
    /// Raised when the wizard is cancelled and after a successful save.
    /// </summary>
    public event System.Action? JobEditorClose;
    /// <summary>
    /// The step flags, step texts and ValidateJobStep all assume exactly four steps, numbered 0 to
    /// 3.
    /// </summary>
    public int JobStepCount => 4;

    private int _currentStep;
    public int CurrentStep
    {
        get => _currentStep;
        set
        {
            // The value is clamped first, so setting 5 stores 3 and setting -1 stores 0;
            // notifications fire only when the clamped value differs from the current one.
            if (SetProperty(ref _currentStep, Math.Clamp(value, 0, JobStepCount - 1)))
            {
                OnPropertyChanged(nameof(IsStep0));
                OnPropertyChanged(nameof(IsStep1));
                OnPropertyChanged(nameof(IsStep2));
                OnPropertyChanged(nameof(IsStep3));
                OnPropertyChanged(nameof(Step0Done));
                OnPropertyChanged(nameof(Step1Done));
                OnPropertyChanged(nameof(Step2Done));
                OnPropertyChanged(nameof(IsFirstStep));
                OnPropertyChanged(nameof(IsLastStep));
                OnPropertyChanged(nameof(CanGoBack));
                OnPropertyChanged(nameof(StepHeaderText));
                OnPropertyChanged(nameof(StepDescription));
                OnPropertyChanged(nameof(StepCounterText));
                OnPropertyChanged(nameof(NextLabel));

                // The review texts are computed properties, so they are re-announced when the last
                // step opens, to show edits made on earlier steps.
                if (IsLastStep)
                    NotifyJobReview();

                // WizardBackCommand's enable rule reads CurrentStep, so the buttons must be told
                // to re-check it.
                RelayCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsStep0 => CurrentStep == 0;
    public bool IsStep1 => CurrentStep == 1;
    public bool IsStep2 => CurrentStep == 2;
    public bool IsStep3 => CurrentStep == 3;
    public bool Step0Done => CurrentStep > 0;
    public bool Step1Done => CurrentStep > 1;
    public bool Step2Done => CurrentStep > 2;

    public bool IsLastStep => CurrentStep == JobStepCount - 1;
    public bool IsFirstStep => CurrentStep == 0;
    public bool CanGoBack => CurrentStep > 0;

    /// <summary>
    /// The default arm covers step 3, the only other value the clamp allows.
    /// </summary>
    public string StepHeaderText => CurrentStep switch
    {
        0 => Loc.T("vm.jstep.source"),
        1 => Loc.T("vm.jstep.dest"),
        2 => Loc.T("vm.jstep.schedule"),
        _ => Loc.T("vm.jstep.options")
    };

    public string StepDescription => CurrentStep switch
    {
        0 => Loc.T("vm.jstep.source.desc"),
        1 => Loc.T("vm.jstep.dest.desc"),
        2 => Loc.T("vm.jstep.schedule.desc"),
        _ => Loc.T("vm.jstep.options.desc")
    };

    public string Step0Description => Loc.T("vm.jstep.source.desc");
    public string Step1Description => Loc.T("vm.jstep.dest.desc");
    public string Step2Description => Loc.T("vm.jstep.schedule.desc");
    public string Step3Description => Loc.T("vm.jstep.options.desc");

    public string BrandHeading => IsEditingJob ? Loc.T("jobedit.brand.edit") : Loc.T("jobedit.brand.new");

    /// <summary>
    /// The counter is one-based: CurrentStep 1 shows as step 2 of 4.
    /// </summary>
    public string StepCounterText => Loc.F("jobedit.step.counter", CurrentStep + 1, JobStepCount);

    /// <summary>
    /// On the last step the Next button becomes the save button, with the new-job or edit wording.
    /// </summary>
    public string NextLabel => (IsLastStep) ? SaveLabel : Loc.T("jobedit.next");

    private string? _validationError;
    public string? ValidationError
    {
        get => _validationError;
        set => SetProperty(ref _validationError, value);
    }

    /// <summary>
    /// The review rows show "—" instead of an empty line when a value is blank.
    /// </summary>
    public string ReviewName => !string.IsNullOrWhiteSpace(JobName) ? JobName : "—";
    public string ReviewVm => !string.IsNullOrWhiteSpace(DisplayVmName) ? DisplayVmName : "—";

    /// <summary>
    /// A blank path shows the default-path text. With Archive on, the destination summary is
    /// appended, giving for example "D:\Backups  ·  FTP · Google Drive", or the "none selected"
    /// text when no card is ticked.
    /// </summary>
    public string ReviewDest
    {
        get
        {
            var path = string.IsNullOrWhiteSpace(DestPath)
                ? Loc.T("jobedit.review.default_path")
                : DestPath;
            if (!Archive) return path;
            var destText = SelectedDestCount == 0
                ? Loc.T("vm.dest_none_selected")
                : SelectedDestSummary;
            return $"{path}  ·  {destText}";
        }
    }

    public string ReviewSchedule => ScheduleSummary;
    /// <summary>
    /// Uses the same lower bound of 1 that SaveJobAsync applies, so the review shows what will be
    /// stored.
    /// </summary>
    public string ReviewRetention => DisplayFormat.Digits(Math.Max(1, Retention).ToString());
    public string ReviewMode => Loc.T("enum.VmBackupMode." + Mode);

    /// <summary>
    /// The type checks compare against the enum's ToString text: quiesce is listed only for
    /// "Vmware" and the production checkpoint only for "HyperV". The archive entries and the
    /// delete-export flag appear only when Archive is on.
    /// </summary>
    public string ReviewOptions
    {
        get
        {
            var parts = new List<string>();
            if (Verify) parts.Add(Loc.T("vm.verify"));
            if (DisplayVmType == "Vmware" && Quiesce) parts.Add(Loc.T("vm.quiesce"));
            if (DisplayVmType == "HyperV" && ProdCheckpoint)
                parts.Add(Loc.T("vm.prod_ckpt"));
            if (IncludeMemory) parts.Add(Loc.T("vm.include_mem"));
            if (Archive)
            {
                parts.Add(Loc.T("vm.archive"));
                parts.Add(SelectedDestSummary);
                parts.Add(CompressionSummary);
            }

            if (Archive && DeleteExport) parts.Add(Loc.T("vm.delete_export"));
            return parts.Count > 0 ? string.Join(" · ", parts) : "—";
        }
    }

    /// <summary>
    /// The review properties are computed, so every text the last step shows is re-announced
    /// together.
    /// </summary>
    private void NotifyJobReview()
    {
        OnPropertyChanged(nameof(ReviewName));
        OnPropertyChanged(nameof(ReviewVm));
        OnPropertyChanged(nameof(ReviewDest));
        OnPropertyChanged(nameof(ReviewSchedule));
        OnPropertyChanged(nameof(ReviewRetention));
        OnPropertyChanged(nameof(ReviewMode));
        OnPropertyChanged(nameof(ReviewOptions));
        OnPropertyChanged(nameof(BrandHeading));
    }

    /// <summary>
    /// Entry point for opening the wizard on a new job. NewJob has already rebuilt the cards with
    /// every usable card ticked; the second rebuild here keeps those ticks because resetSelection
    /// is false.
    /// </summary>
    public void BeginNewJob()
    {
        NewJob();
        CurrentStep = 0;
        ValidationError = null;
        RefreshDestCards();
        NotifyJobReview();
    }

    /// <summary>
    /// EditSelectedJob reads the job in the background, so the form fields may fill in after this
    /// method returns. ApplyJobToForm then rebuilds the cards and re-announces the labels itself.
    /// </summary>
    public void BeginEditJob()
    {
        EditSelectedJob();
        CurrentStep = 0;
        ValidationError = null;
        RefreshDestCards();
        NotifyJobReview();
    }

    /// <summary>
    /// Before the last step, the current step must pass validation before the wizard moves on. On
    /// the last step it checks CanSaveJob and then runs the save command; either way a failure puts
    /// its text in ValidationError and the step stays where it is.
    /// </summary>
    private void WizardNext()
    {
        if (!IsLastStep)
        {
            var error = ValidateJobStep(CurrentStep);
            if (!string.IsNullOrEmpty(error))
            {
                ValidationError = error;
                return;
            }

            ValidationError = null;
            CurrentStep++;
        }
        else
        {
            if (!CanSaveJob)
            {
                ValidationError = Loc.T("vm.pick_vm_first");
                return;
            }

            ValidationError = null;
            SaveJobCommand.Execute(null);
        }
    }

    /// <summary>
    /// Only step 0 has a rule: a new job needs a VM, while an edited job may keep its stored VM.
    /// </summary>
    private string? ValidateJobStep(int step)
    {
        if (step == 0 && !IsEditingJob && SelectedVm == null)
            return Loc.T("vm.pick_vm_first");

        return null;
    }

    public string DestPath
    {
        get => _destPath;
        set => SetProperty(ref _destPath, value);
    }

    public int Retention
    {
        get => _retention;
        set => SetProperty(ref _retention, value);
    }

    public bool Verify
    {
        get => _verify;
        set => SetProperty(ref _verify, value);
    }

    public bool Quiesce
    {
        get => _quiesce;
        set => SetProperty(ref _quiesce, value);
    }

    public bool ProdCheckpoint
    {
        get => _prodCheckpoint;
        set => SetProperty(ref _prodCheckpoint, value);
    }

    public bool IncludeMemory
    {
        get => _includeMemory;
        set => SetProperty(ref _includeMemory, value);
    }

    /// <summary>
    /// Turning archiving on or off changes which option rows are visible and what the review shows
    /// for options and destination.
    /// </summary>
    public bool Archive
    {
        get => _archive;
        set
        {
            if (SetProperty(ref _archive, value))
            {
                OnPropertyChanged(nameof(ShowDeleteExport));
                OnPropertyChanged(nameof(ShowArchiveDetails));
                OnPropertyChanged(nameof(ReviewOptions));
                OnPropertyChanged(nameof(ReviewDest));
            }
        }
    }

    public bool DeleteExport
    {
        get => _deleteExport;
        set => SetProperty(ref _deleteExport, value);
    }

    public bool ShowDeleteExport => Archive;
    public bool ShowArchiveDetails => Archive;

    public bool HasDestItems => DestItems.Count > 0;

    /// <summary>
    /// A card counts only if it is both ticked and selectable, the same test SaveJobAsync uses for
    /// upload targets.
    /// </summary>
    public int SelectedDestCount => DestItems.Count(d => d.IsSelected && d.CanSelect);

    public string SelectedDestSummary
    {
        get
        {
            var names = DestItems
                .Where(d => d.IsSelected && d.CanSelect)
                .Select(d => d.Title)
                .ToList();
            return names.Count == 0 ? Loc.T("vm.dest_none_selected") : string.Join(" · ", names);
        }
    }

    private void NotifyDestSelection()
    {
        OnPropertyChanged(nameof(SelectedDestCount));
        OnPropertyChanged(nameof(SelectedDestSummary));
        OnPropertyChanged(nameof(ReviewOptions));
        OnPropertyChanged(nameof(ReviewDest));
    }

    public bool GlobalCompressionEnabled { get; private set; }

    public bool GlobalSplitEnabled { get; private set; }

    public int GlobalSplitThresholdMb { get; private set; }

    public int GlobalSplitPartSizeMb { get; private set; }

    /// <summary>
    /// Three cases: compression off, compression without splitting, and compression with split
    /// threshold and part size in MB. Any format other than "7z" (compared ignoring case) is shown
    /// as "ZIP".
    /// </summary>
    public string CompressionSummary
    {
        get
        {
            if (!GlobalCompressionEnabled)
                return Loc.T("vm.compression_off");
            var fmt = GlobalCompressionFormat.Equals("7z", StringComparison.OrdinalIgnoreCase) ? "7z" : "ZIP";
            if (!GlobalSplitEnabled)
                return Loc.F("vm.split_off", fmt);
            return Loc.F("vm.split_on",
                DisplayFormat.Digits(GlobalSplitThresholdMb.ToString()),
                DisplayFormat.Digits(GlobalSplitPartSizeMb.ToString()),
                fmt);
        }
    }

    private void NotifyCompression()
    {
        OnPropertyChanged(nameof(GlobalCompressionEnabled));
        OnPropertyChanged(nameof(GlobalSplitEnabled));
        OnPropertyChanged(nameof(GlobalSplitThresholdMb));
        OnPropertyChanged(nameof(GlobalSplitPartSizeMb));
        OnPropertyChanged(nameof(GlobalCompressionFormat));
        OnPropertyChanged(nameof(CompressionSummary));
    }

    /// <summary>
    /// A job that does not archive is local only. A null target list means every enabled
    /// destination, while an empty list means archive without upload.
    /// </summary>
    private static string FormatDestinations(VmBackupJob job)
    {
        if (!job.ArchiveAfterExport)
            return Loc.T("vm.dest_local_only");
        if (job.UploadTargets == null)
            return Loc.T("vm.dest_all_enabled");
        if (job.UploadTargets.Count == 0)
            return Loc.T("vm.dest_archive_only");
        return string.Join(" · ", job.UploadTargets.Select(DestinationDisplayName));
    }

    /// <summary>
    /// Product and protocol names stay as literals and the rest are localized; an unknown kind
    /// falls back to its enum name.
    /// </summary>
    public static string DestinationDisplayName(RemoteDestination kind) => kind switch
    {
        RemoteDestination.Ftp => "FTP",
        RemoteDestination.Sftp => "SFTP",
        RemoteDestination.Share => Loc.T("vm.dest_share"),
        RemoteDestination.GoogleDrive => "Google Drive",
        RemoteDestination.PrivateCloud => Loc.T("vm.dest_s3"),
        RemoteDestination.CompanyCloud => Loc.T("vm.dest_company_cloud"),
        _ => kind.ToString()
    };

    /// <summary>
    /// The clamping is for display only; for example, hour 25 is shown as "23". Manual schedules
    /// return the manual text before any time is formatted.
    /// </summary>
    private static string FormatSchedule(VmScheduleKind kind, int hour, int minute, DayOfWeek day, int dayOfMonth)
    {
        if (kind == VmScheduleKind.Manual)
            return Loc.T("vm.sched_manual");
        var time = DisplayFormat.Digits($"{Math.Clamp(hour, 0, 23):00}:{Math.Clamp(minute, 0, 59):00}");
        return kind switch
        {
            VmScheduleKind.Daily => string.Format(Loc.T("vm.sched_daily"), time),
            VmScheduleKind.Weekly => string.Format(Loc.T("vm.sched_weekly"), Loc.T("enum.DayOfWeek." + day), time),
            VmScheduleKind.Monthly => string.Format(Loc.T("vm.sched_monthly"), DisplayFormat.Digits(dayOfMonth.ToString()), time),
            _ => Loc.T("vm.sched_manual")
        };
    }

    private void EditSelectedJob()
    {
        if (SelectedJob == null) return;
        LoadJobToForm(SelectedJob.Id);
    }

    /// <summary>
    /// Reads the job list off the UI thread and applies the job after the await. If the id is no
    /// longer found, for example because the job was deleted meanwhile, the form is left as it was.
    /// </summary>
    private void LoadJobToForm(string id) => FireAndForget(async () =>
    {
        var job = await Task.Run(() => _service.Jobs.GetAll().FirstOrDefault(j => j.Id == id));
        if (job != null)
            ApplyJobToForm(job);
    });

    /// <summary>
    /// Reads the job again by id so the run uses the stored settings rather than the list row, then
    /// runs the backup on a worker thread. The finally block clears the flag and refreshes, so a
    /// new history row shows even after a failure.
    /// </summary>
    private async Task RunSelectedJobAsync()
    {
        if (SelectedJob == null || RunInProgress)
            return;
        var id = SelectedJob.Id;
        // Set before the lookup is awaited, so a second click meanwhile finds the run in progress.
        RunInProgress = true;
        try
        {
            var job = await Task.Run(() => _service.Jobs.GetAll().FirstOrDefault(j => j.Id == id));
            // A job deleted in the meantime ends the method quietly; the finally block still
            // clears RunInProgress and refreshes.
            if (job == null) return;
            var result = await Task.Run(() => _service.Backup(job));
            // A failed result without an error text falls back to the generic failure message.
            Show(result.Success ? Loc.T("vm.backup_ok") : result.Error ?? Loc.T("vm.backup_fail"), result.Success);
        }
        catch (Exception ex)
        {
            Show(ex.Message, false);
        }
        finally
        {
            RunInProgress = false;
            await RefreshAsync();
        }
    }

    /// <summary>
    /// The id is captured before the background work starts, so a later change of selection cannot
    /// change which job gets deleted.
    /// </summary>
    private void DeleteJob()
    {
        if (SelectedJob == null) return;
        var id = SelectedJob.Id;
        FireAndForget(async () =>
        {
            await Task.Run(() => _service.Jobs.Delete(id));
            await RefreshAsync();
        });
    }

    public string RestoreName
    {
        get => _restoreName;
        set => SetProperty(ref _restoreName, value);
    }

    public string RestoreDatastore
    {
        get => _restoreDatastore;
        set => SetProperty(ref _restoreDatastore, value);
    }

    public bool Overwrite
    {
        get => _overwrite;
        set => SetProperty(ref _overwrite, value);
    }

    public bool NewId
    {
        get => _newId;
        set => SetProperty(ref _newId, value);
    }

    public bool PowerOn
    {
        get => _powerOn;
        set => SetProperty(ref _powerOn, value);
    }

    public VmHostRow? RestoreTargetHost
    {
        get => _restoreTargetHost;
        set => SetProperty(ref _restoreTargetHost, value);
    }

    /// <summary>
    /// A restore needs a backup path and an explicit Yes in the confirmation box. Blank name and
    /// datastore fields are sent as null, and TargetHostId is null when no target host is picked.
    /// </summary>
    private async Task RestoreAsync()
    {
        if (SelectedBackup == null) return;
        if (string.IsNullOrWhiteSpace(SelectedBackup.BackupPath))
        {
            Show(Loc.T("vm.restore_no_path"), false);
            return;
        }

        if (MessageBox.Show(Loc.T("vm.restore_confirm"), Loc.T("vm.restore_title"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Busy disables the other host, job and restore commands until the finally block clears
        // it.
        Busy = true;
        try
        {
            // Built from the selected history row plus the restore form fields; only the trimmed
            // text fields are sent, and the three flags are copied as they are.
            var req = new VmRestoreRequest
            {
                HostId = SelectedBackup.HostId,
                TargetHostId = RestoreTargetHost?.Id,
                BackupPath = SelectedBackup.BackupPath,
                NewName = string.IsNullOrWhiteSpace(RestoreName) ? null : RestoreName.Trim(),
                Datastore = string.IsNullOrWhiteSpace(RestoreDatastore) ? null : RestoreDatastore.Trim(),
                VmPath = string.IsNullOrWhiteSpace(RestoreDatastore) ? null : RestoreDatastore.Trim(),
                OverwriteExisting = Overwrite,
                GenerateNewId = NewId,
                PowerOnAfterRestore = PowerOn
            };
            var result = await Task.Run(() => _service.Restore(req));
            Show(result.Success ? Loc.T("vm.restore_ok") : (result.Error ?? Loc.T("vm.restore_fail")), result.Success);
        }
        catch (Exception ex)
        {
            Show(ex.Message, false);
        }
        finally
        {
            Busy = false;
            await RefreshAsync();
        }
    }

    /// <summary>
    /// There is no catch here: an exception from Verify reaches FireAndForget, which logs it, and
    /// the finally block still clears Busy.
    /// </summary>
    private async Task VerifySelectedAsync()
    {
        if (SelectedBackup?.BackupPath == null) return;
        Busy = true;
        try
        {
            var result = await Task.Run(() => _service.Verify(SelectedBackup.BackupPath));
            Show(result.Success ? Loc.T("vm.verify_ok") : (result.Error ?? Loc.T("vm.verify_fail")), result.Success);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Sends the operation id taken from the selected history row to the service's cancellation.
    /// </summary>
    private void CancelOp()
    {
        if (string.IsNullOrEmpty(SelectedOpId)) return;
        _service.Cancel(SelectedOpId);
    }

    /// <summary>
    /// Launches an elevated PowerShell window that adds the current user to the
    /// "Hyper-V Administrators" group.
    /// </summary>
    private void GrantHyperVAccess()
    {
        // Wraps the text in double quotes and escapes inner double quotes with a backslash, so the
        // whole script reaches PowerShell as one argument.
        static string Quote(string s) => "\"" + s.Replace("\"", "\\\"") + "\"";

        try
        {
            // The command PowerShell runs. The member is this process's user, named here: the elevated
            // shell may run as another (administrator) account. An already-member user is reported as
            // success rather than an error, keeping the result easy to read.
            var member = (Environment.UserDomainName + "\\" + Environment.UserName).Replace("'", "''");
            // The member name sits in a single-quoted PowerShell string, where an apostrophe is
            // written as two, which is why it was doubled above. The 'ADDED' and 'ALREADY' output
            // appears in the elevated window and is not read back here.
            var command =
                "try { Add-LocalGroupMember -Group 'Hyper-V Administrators' -Member '" + member + "' -ErrorAction Stop; 'ADDED' } " +
                "catch { if ($_.Exception.Message -match 'already') { 'ALREADY' } else { throw } }";

            // The "runas" verb with shell execute makes Windows show an elevation prompt before
            // PowerShell starts.
            var psi = new ProcessStartInfo("powershell.exe")
            {
                Arguments = "-NoProfile -ExecutionPolicy Bypass -Command " + Quote(command),
                Verb = "runas",
                UseShellExecute = true
            };
            // The success message only means the elevated shell was launched; the group change
            // runs in that separate process, and this method does not wait for its result.
            if (Process.Start(psi) == null)
                Show(Loc.T("vm.elevate_failed"), false);
            else
                Show(Loc.T("vm.grant_done"), true);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Starting a process with "runas" throws Win32Exception when the elevation prompt is
            // declined, so that case gets its own message.
            Show(Loc.T("vm.elevate_cancelled"), false);
        }
        catch (Exception ex)
        {
            Show(ex.Message, false);
        }
    }

    /// <summary>Restarts this app with Administrator rights so local Hyper-V works.</summary>
    private void RestartElevated()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe))
            {
                Show(Loc.T("vm.elevate_failed"), false);
                return;
            }

            // Exits this instance only after the elevated copy has started; if Process.Start
            // throws, the exit line is skipped and the catch blocks report why.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas" });
            ((App)Application.Current).ExitApplication();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            Show(Loc.T("vm.elevate_cancelled"), false);
        }
        catch (Exception ex)
        {
            Show(ex.Message, false);
        }
    }


    /// <summary>
    /// Updates Licensed from the current license status; while unlicensed, the message is shown
    /// again on every refresh.
    /// </summary>
    public void RefreshLicense()
    {
        var license = _licenseService.GetStatus().License;
        Licensed = LicenseEnforcement.CanUseVmBackup(license, out var msg);
        if (!Licensed)
            Show(Loc.T("vm.not_licensed"), false);
    }

    /// <summary>
    /// Does nothing beyond the license check when unlicensed. For example, refresh A takes sequence
    /// 5 and refresh B takes 6; when A's snapshot arrives, the counter reads 6, so A is dropped and
    /// only B's rows are applied.
    /// </summary>
    public async Task RefreshAsync()
    {
        RefreshLicense();
        if (!Licensed) return;

        var seq = Interlocked.Increment(ref _refreshSeq);
        (List<VmHostRow> Hosts, List<VmRow> Vms, List<VmJobRow> Jobs, List<VmHistoryRow> History, List<VmStatItem> Stats) snapshot;
        try
        {
            // All store reads and row formatting happen on a worker thread; only the collection
            // updates below run after the await.
            snapshot = await Task.Run(() => BuildSnapshot());
        }
        catch (Exception ex)
        {
            Show(ex.Message, false);
            return;
        }

        // The sequence check runs after the await, so an older snapshot cannot overwrite the rows
        // of a newer refresh.
        if (seq != Volatile.Read(ref _refreshSeq))
            return;

        // Each collection is cleared and refilled, and the readiness flags are re-announced
        // because the counts give no notice of their own.
        ReplaceAll(Hosts, snapshot.Hosts);
        ReplaceAll(Vms, snapshot.Vms);
        ReplaceAll(Jobs, snapshot.Jobs);
        ReplaceAll(History, snapshot.History);
        ReplaceAll(Stats, snapshot.Stats);

        NotifyReadiness();

        // Discover VMs automatically when hosts exist; throttled so frequent
        // refreshes don't re-scan.
        var lastDiscover = _inventory.LastDiscoverUtc;
        // Auto discovery starts only when hosts exist, no pass is already running, and the last
        // discovery is either unknown or at least 10 minutes old.
        var recentlyDiscovered = lastDiscover.HasValue &&
                               DateTime.UtcNow - lastDiscover.Value < TimeSpan.FromMinutes(10);
        if (snapshot.Hosts.Count > 0 && !_discovering && !recentlyDiscovered)
            FireAndForget(AutoDiscoverAsync);
    }

    /// <summary>
    /// Turns the stored hosts, jobs, operations and inventory into display rows and six stat tiles.
    /// It has no side effects, which is what lets RefreshAsync run it on a worker thread.
    /// </summary>
    private (List<VmHostRow> Hosts, List<VmRow> Vms, List<VmJobRow> Jobs, List<VmHistoryRow> History, List<VmStatItem> Stats) BuildSnapshot()
    {
        var hosts = _service.Hosts.GetAll();
        var jobs = _service.Jobs.GetAll();
        var operations = _service.Operations.GetAll();
        var inventory = _inventory.GetAll();

        // A port of 0 is shown as "?". The status is three-way: "—" when the host was never
        // tested, "OK" when the last test passed, and "Fail" otherwise.
        var hostRows = hosts.Select(h => new VmHostRow
        {
            Id = h.Id,
            Name = h.DisplayName,
            Host = $"{h.HostOrLocal}:{(h.Port == 0 ? "?" : h.Port.ToString())}",
            Type = h.Type.ToString(),
            Status = h.LastTestOk == null ? "—" : (h.LastTestOk == true ? "OK" : "Fail"),
            LastOk = h.LastTestOk == true
        }).ToList();

        // Jobs show both the raw schedule kind and the formatted schedule text, plus the
        // destination description from FormatDestinations.
        var jobRows = jobs.Select(j => new VmJobRow
        {
            Id = j.Id,
            Name = j.Name,
            VmName = j.VmName,
            Schedule = j.Schedule.Kind.ToString(),
            ScheduleText = FormatSchedule(j.Schedule.Kind, j.Schedule.Hour, j.Schedule.Minute, j.Schedule.DayOfWeek, j.Schedule.DayOfMonth),
            Destination = j.DestinationPath ?? "",
            DestinationsText = FormatDestinations(j),
            Retention = j.RetentionCount,
            Enabled = j.Enabled,
            LastResult = j.LastResult ?? "—",
            Archive = j.ArchiveAfterExport,
            DeleteExport = j.DeleteExportAfterArchive
        }).ToList();

        // Times are converted to local time for display; a missing duration and a zero or negative
        // speed are shown as "—".
        var historyRows = operations.Select(o => new VmHistoryRow
        {
            Id = o.Id,
            HostId = o.HostId,
            VmName = o.VmName,
            Kind = o.Kind.ToString(),
            Type = o.Type.ToString(),
            Start = o.StartTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
            Duration = o.Duration?.ToString(@"hh\:mm\:ss") ?? "—",
            Size = FormatSize(o.Bytes),
            Speed = o.SpeedMBps > 0 ? o.SpeedMBps.ToString("0.0") + " MB/s" : "—",
            Status = o.Status,
            Error = o.Error ?? "",
            BackupPath = o.BackupPath
        }).ToList();

        // Only backup operations are counted; an "Interrupted" backup counts as a failure. The
        // byte total, however, adds up every succeeded operation of any kind.
        var ok = operations.Count(o => o.Kind == VmOperationKind.Backup && o.Status == "Succeeded");
        var fail = operations.Count(o => o.Kind == VmOperationKind.Backup && o.Status is "Failed" or "Interrupted");
        var bytes = operations.Where(o => o.Status == "Succeeded").Sum(o => o.Bytes);
        // The first operation returned is shown as the latest one, so this stat depends on the
        // order Operations.GetAll returns.
        var last = operations.FirstOrDefault();

        // Keyed by VM name only, holding the newest succeeded backup start in local time; the same
        // table is built in AutoDiscoverAsync.
        var lastBackupByVm = operations
            .Where(o => o.Kind == VmOperationKind.Backup && o.Status == "Succeeded")
            .GroupBy(o => o.VmName)
            .ToDictionary(g => g.Key, g => g.Max(o => o.StartTime).ToLocalTime());

        var vmRows = inventory.Select(v =>
        {
            // A date from the operation history is preferred; otherwise the inventory's own
            // LastBackupUtc is used, and "—" when neither exists.
            var lastBackup = lastBackupByVm.TryGetValue(v.Name, out var at)
                ? at.ToString("yyyy-MM-dd HH:mm")
                : v.LastBackupUtc?.ToString("yyyy-MM-dd HH:mm") ?? "—";
            return new VmRow
            {
                Id = v.Id,
                HostId = v.HostId,
                Name = v.Name,
                Type = v.Type.ToString(),
                Power = v.PowerState,
                IsOn = v.IsPoweredOn,
                Os = v.GuestOs,
                Size = FormatSize(v.DisksBytes),
                LastBackup = lastBackup
            };
        }).ToList();

        var stats = new List<VmStatItem>
        {
            new VmStatItem { Label = Loc.T("vm.stat_hosts"), Value = hosts.Count.ToString() },
            new VmStatItem { Label = Loc.T("vm.stat_vms"), Value = vmRows.Count.ToString() },
            new VmStatItem { Label = Loc.T("vm.stat_ok"), Value = ok.ToString() },
            new VmStatItem { Label = Loc.T("vm.stat_fail"), Value = fail.ToString() },
            new VmStatItem { Label = Loc.T("vm.stat_last"), Value = last?.StartTime.ToLocalTime().ToString("MM/dd HH:mm") ?? "—" },
            new VmStatItem { Label = Loc.T("vm.stat_size"), Value = FormatSize(bytes) }
        };

        return (hostRows, vmRows, jobRows, historyRows, stats);
    }

    /// <summary>
    /// Clears and then adds one item at a time, so the view sees a reset followed by one add per
    /// item.
    /// </summary>
    private static void ReplaceAll<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    /// <summary>
    /// The returned task is discarded on purpose; RunFireAndForgetAsync catches and logs every
    /// exception, so none is left unobserved.
    /// </summary>
    private static void FireAndForget(Func<Task> action) => _ = RunFireAndForgetAsync(action);

    internal static async Task RunFireAndForgetAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            AppLogger.Error("VM backup UI task failed: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// The address is required only for VMware hosts, while a password is required for every host
    /// type. The host is saved synchronously on the UI thread, then a discovery is requested and
    /// the lists are refreshed.
    /// </summary>
    private async Task AddHostAsync()
    {
        var isVmware = HostType == HypervisorType.Vmware;
        if (string.IsNullOrWhiteSpace(HostName) || (isVmware && string.IsNullOrWhiteSpace(HostAddress)))
        {
            Show(Loc.T("vm.host_required"), false);
            return;
        }

        if (string.IsNullOrWhiteSpace(HostPass))
        {
            Show(Loc.T("vm.pass_required"), false);
            return;
        }

        var host = new VmHost
        {
            DisplayName = HostName.Trim(),
            Type = HostType,
            Host = HostAddress.Trim(),
            Port = HostPort,
            Username = HostUser.Trim(),
            PasswordEncrypted = HostPass,
            IgnoreSslErrors = IgnoreSsl
        };
        _service.Hosts.Save(host);
        // Clears the name, address, user and password only; host type, port and the SSL option
        // keep their values for the next entry.
        ClearHostForm();
        Show(Loc.T("vm.host_saved"), true);
        _inventory.RequestDiscover();
        await RefreshAsync();
    }

    /// <summary>
    /// Loads the stored host rather than using the list row. TestConnection returns a VM count on
    /// success and null on failure, in which case the host's LastError is shown if it has one.
    /// </summary>
    private async Task TestHostAsync()
    {
        if (SelectedHost == null) return;
        var host = _service.Hosts.Get(SelectedHost.Id);
        if (host == null) return;
        Busy = true;
        try
        {
            var vmCount = await Task.Run(() => _service.TestConnection(host));
            Show(vmCount != null ? Loc.T("vm.test_ok") : (host.LastError ?? Loc.T("vm.test_fail")), vmCount != null);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            Show(ex.Message, false);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// The host record is deleted at once, while its inventory cleanup and the refresh run in the
    /// background.
    /// </summary>
    private void DeleteHost()
    {
        if (SelectedHost == null) return;
        var id = SelectedHost.Id;
        _service.Hosts.Delete(id);
        FireAndForget(async () =>
        {
            await Task.Run(() => _inventory.DeleteHost(id));
            await RefreshAsync();
        });
        Show(Loc.T("vm.host_deleted"), true);
    }

    /// <summary>
    /// Scans only the selected host, saves the result to the inventory, and then replaces the whole
    /// VM list with that host's VMs. No history table is passed, so last-backup dates come from the
    /// inventory data alone.
    /// </summary>
    private async Task RefreshVmsAsync()
    {
        if (SelectedHost == null)
        {
            Show(Loc.T("vm.pick_host"), false);
            return;
        }

        var host = _service.Hosts.Get(SelectedHost.Id);
        if (host == null) return;
        Busy = true;
        try
        {
            // The inner try turns a listing or saving failure into a message, and the outer
            // finally clears Busy on every path.
            try
            {
                var list = await Task.Run(() => _service.ListVms(host));
                await Task.Run(() => _inventory.ReplaceHost(host.Id, list));
                ApplyVms(list, null);
                Show(string.Format(Loc.T("vm.found_n"), list.Count), true);
                NotifyReadiness();
            }
            catch (Exception ex)
            {
                Show(ex.Message, false);
            }
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Scans the hosts one after another and saves each host's VMs to the inventory as soon as they
    /// arrive, so hosts already scanned stay saved even if a later one fails. The sequence checks
    /// let a newer pass cut this one short.
    /// </summary>
    private async Task AutoDiscoverAsync()
    {
        if (_discovering || !Licensed) return;
        _discovering = true;
        var seq = Interlocked.Increment(ref _discoverSeq);
        try
        {
            var hosts = await Task.Run(() => _service.Hosts.GetAll());
            if (hosts.Count == 0) return;

            var all = new List<VmInfo>();
            string? firstError = null;
            foreach (var host in hosts)
            {
                if (seq != Volatile.Read(ref _discoverSeq))
                    return;
                // Local Hyper-V is skipped without administrator or Hyper-V Administrators rights.
                if (host.IsLocalHyperV && !_privileged)
                    continue;
                // A failing host does not stop the loop; only the first error is kept, and it is
                // shown only when no VM was found at all.
                try
                {
                    var list = await Task.Run(() => _service.ListVms(host));
                    await Task.Run(() => _inventory.ReplaceHost(host.Id, list));
                    all.AddRange(list);
                }
                catch (Exception ex)
                {
                    firstError ??= host.DisplayName + ": " + ex.Message;
                }
            }

            if (seq != Volatile.Read(ref _discoverSeq))
                return;

            // Same last-backup table as in BuildSnapshot, rebuilt from the operation store so the
            // discovered rows show history dates.
            var lastBackupByVm = await Task.Run(() => _service.Operations.GetAll()
                .Where(o => o.Kind == VmOperationKind.Backup && o.Status == "Succeeded")
                .GroupBy(o => o.VmName)
                .ToDictionary(g => g.Key, g => g.Max(o => o.StartTime).ToLocalTime()));

            ApplyVms(all, lastBackupByVm);
            // A found-count message takes priority; the stored error appears only when nothing was
            // found.
            if (all.Count > 0)
                Show(string.Format(Loc.T("vm.found_n"), all.Count), true);
            else if (firstError != null)
                Show(firstError, false);
        }
        finally
        {
            _discovering = false;
        }
    }

    /// <summary>
    /// Builds display rows the same way BuildSnapshot does. A null lastBackups table means every
    /// date comes from the VM info itself.
    /// </summary>
    private void ApplyVms(List<VmInfo> list, Dictionary<string, DateTime>? lastBackups)
    {
        var vms = list.Select(v =>
        {
            var lastBackup = lastBackups != null && lastBackups.TryGetValue(v.Name, out var at)
                ? at.ToString("yyyy-MM-dd HH:mm")
                : v.LastBackupUtc?.ToString("yyyy-MM-dd HH:mm") ?? "—";
            return new VmRow
            {
                Id = v.Id,
                HostId = v.HostId,
                Name = v.Name,
                Type = v.Type.ToString(),
                Power = v.PowerState,
                IsOn = v.IsPoweredOn,
                Os = v.GuestOs,
                Size = FormatSize(v.DisksBytes),
                LastBackup = lastBackup
            };
        }).ToList();
        ReplaceAll(Vms, vms);
        NotifyReadiness();
    }

    /// <summary>
    /// The path changes only when the user confirms the folder dialog; cancelling keeps the current
    /// value.
    /// </summary>
    private void BrowseDest()
    {
        var dialog = new OpenFolderDialog { Title = Loc.T("vm.pick_dest") };
        if (dialog.ShowDialog() == true)
            DestPath = dialog.FolderName;
    }

    /// <summary>
    /// Builds the job from the form fields. With neither an edited job nor a selected VM it returns
    /// without saving, and for a new job it reuses a matching stored job instead of adding a copy.
    /// </summary>
    private async Task SaveJobAsync()
    {
        var editingJob = _editingJob;
        var vm = SelectedVm;
        if (editingJob == null && vm == null) return;
        // A blank path is stored as null, and the duplicate check below compares against that same
        // null.
        var dest = string.IsNullOrWhiteSpace(DestPath) ? null : DestPath.Trim();
        // The type is inferred from the VM row's type text: any text containing "Hyper" means
        // Hyper-V, and everything else means VMware. Without a selected VM, the edited job's type
        // is kept.
        var type = vm != null
            ? (vm.Type.Contains("Hyper") ? HypervisorType.HyperV : HypervisorType.Vmware)
            : editingJob!.Type;
        var vmName = vm?.Name ?? editingJob!.VmName;
        // Upload targets have three cases: without Archive they are null; with at least one
        // selectable card they are the ticked selectable kinds, possibly an empty list; with no
        // selectable card at all, the edited job's previous targets are kept, which is null for a
        // new job. Retention is at least 1, for example 0 becomes 1.
        var job = new VmBackupJob
        {
            Id = editingJob?.Id ?? Guid.NewGuid().ToString("N"),
            Name = string.IsNullOrWhiteSpace(JobName) ? vmName : JobName.Trim(),
            HostId = vm?.HostId ?? editingJob!.HostId,
            VmId = vm?.Id ?? editingJob!.VmId,
            VmName = vmName,
            Type = type,
            DestinationPath = dest,
            RetentionCount = Math.Max(1, Retention),
            VerifyAfterBackup = Verify,
            Quiesce = Quiesce,
            PreferProductionCheckpoint = ProdCheckpoint,
            IncludeMemory = IncludeMemory,
            Mode = Mode,
            CheckpointMode = CheckpointMode,
            Schedule = new VmSchedule
            {
                Kind = ScheduleKind,
                Hour = Math.Clamp(ScheduleHour, 0, 23),
                Minute = Math.Clamp(ScheduleMinute, 0, 59),
                DayOfWeek = ScheduleDay,
                DayOfMonth = Math.Clamp(ScheduleDayOfMonth, 1, 28)
            },
            ArchiveAfterExport = Archive,
            DeleteExportAfterArchive = Archive && DeleteExport,
            UploadTargets = Archive
                ? (DestItems.Any(d => d.CanSelect)
                    ? DestItems.Where(d => d.IsSelected && d.CanSelect).Select(d => d.Kind).ToList()
                    : editingJob?.UploadTargets)
                : null,
            Enabled = editingJob?.Enabled ?? true,
            LastRunUtc = editingJob?.LastRunUtc,
            LastResult = editingJob?.LastResult
        };

        // A new job with the same host, VM and destination path (paths compared ignoring case, two
        // nulls count as equal) takes over the existing job's id, enabled state and last-run
        // fields, so saving updates it in place.
        if (editingJob == null)
        {
            var existing = await Task.Run(() => _service.Jobs.GetAll()
                .FirstOrDefault(j =>
                    j.HostId == job.HostId
                    && j.VmId == job.VmId
                    && string.Equals(j.DestinationPath, dest, StringComparison.OrdinalIgnoreCase)));
            if (existing != null)
            {
                job.Id = existing.Id;
                job.Enabled = existing.Enabled;
                job.LastRunUtc = existing.LastRunUtc;
                job.LastResult = existing.LastResult;
            }
        }

        // The save runs on the UI thread. The edit state is cleared before the editor closes, so
        // the next opening does not start in edit mode.
        _service.Jobs.Save(job);
        Show(Loc.T("vm.job_saved"), true);
        ClearEditState();
        JobEditorClose?.Invoke();
        await RefreshAsync();
    }

    /// <summary>
    /// Archive is set before the cards are rebuilt, and the job's targets then override the rebuilt
    /// ticks. Null targets tick every usable card, while a list ticks only the usable cards it
    /// names.
    /// </summary>
    private void ApplyJobToForm(VmBackupJob job)
    {
        _editingJob = job;
        IsEditingJob = true;
        JobName = job.Name;
        DestPath = job.DestinationPath ?? "";
        Retention = job.RetentionCount;
        Verify = job.VerifyAfterBackup;
        Quiesce = job.Quiesce;
        ProdCheckpoint = job.PreferProductionCheckpoint;
        IncludeMemory = job.IncludeMemory;
        Mode = job.Mode;
        CheckpointMode = job.CheckpointMode;
        Archive = job.ArchiveAfterExport;
        DeleteExport = job.DeleteExportAfterArchive;

        RefreshDestCards();
        if (job.UploadTargets == null)
        {
            foreach (var d in DestItems)
                d.IsSelected = d.CanSelect;
        }
        else
        {
            foreach (var d in DestItems)
                d.IsSelected = d.CanSelect && job.UploadTargets.Contains(d.Kind);
        }
        ScheduleKind = job.Schedule.Kind;
        ScheduleHour = job.Schedule.Hour;
        ScheduleMinute = job.Schedule.Minute;
        ScheduleDay = job.Schedule.DayOfWeek;
        ScheduleDayOfMonth = job.Schedule.DayOfMonth;
        // The flag is reset in finally, so an exception from the selection cannot leave VM-change
        // handling switched off.
        _suppressVmChange = true;
        try
        {
            // The selection is null when the job's VM is not in the current list; DisplayVmName
            // then falls back to the name stored in the job.
            SelectedVm = Vms.FirstOrDefault(v => v.Id == job.VmId);
        }
        finally
        {
            _suppressVmChange = false;
        }

        OnPropertyChanged(nameof(DisplayVmName));
        OnPropertyChanged(nameof(DisplayVmType));
        OnPropertyChanged(nameof(CanSaveJob));
        OnPropertyChanged(nameof(EditBannerText));
        RelayCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Dropping the edited job makes the next save create a new job, subject to the duplicate check
    /// in SaveJobAsync.
    /// </summary>
    private void ClearEditState()
    {
        _editingJob = null;
        IsEditingJob = false;
    }

    /// <summary>
    /// SelectedJob is cleared first; setting it to null loads nothing, so it cannot put another job
    /// back into the form. The defaults match the field initializers, and the cards are rebuilt
    /// with every usable card ticked.
    /// </summary>
    private void NewJob()
    {
        ClearEditState();
        SelectedJob = null;
        JobName = "";
        DestPath = "";
        Retention = 3;
        Verify = true;
        Quiesce = true;
        ProdCheckpoint = true;
        IncludeMemory = false;
        Mode = VmBackupMode.ExportOnly;
        CheckpointMode = HyperVCheckpointMode.Production;
        ScheduleKind = VmScheduleKind.Manual;
        ScheduleHour = 2;
        ScheduleMinute = 0;
        ScheduleDay = DayOfWeek.Saturday;
        ScheduleDayOfMonth = 1;
        Archive = false;
        DeleteExport = false;
        RefreshDestCards(resetSelection: true);
        OnPropertyChanged(nameof(DisplayVmName));
        OnPropertyChanged(nameof(DisplayVmType));
        OnPropertyChanged(nameof(CanSaveJob));
    }

    /// <summary>
    /// The message stays visible until the next call replaces it.
    /// </summary>
    private void Show(string text, bool ok)
    {
        Message = text;
        MessageOk = ok;
        HasMessage = true;
    }

    private void ClearHostForm()
    {
        // The chained assignment sets all four fields to the empty string.
        HostName = HostAddress = HostUser = HostPass = string.Empty;
    }

    /// <summary>
    /// Uses 1024-based units: 1536 bytes gives "1.5 KB" and 3221225472 gives "3.0 GB". Zero or
    /// negative sizes show as "—".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        return bytes >= 1024L * 1024 * 1024 ? (bytes / 1024.0 / 1024 / 1024).ToString("0.0") + " GB"
            : bytes >= 1024L * 1024 ? (bytes / 1024.0 / 1024).ToString("0.0") + " MB"
            : bytes > 0 ? (bytes / 1024.0).ToString("0.0") + " KB"
            : "—";
    }

    public int TabIndex { get => _tabIndex; set => SetProperty(ref _tabIndex, value); }

    /// <summary>
    /// Each change re-marks the guide steps and re-announces the guide counter and progress.
    /// </summary>
    public VmGuideStep? SelectedGuideStep
    {
        get => _guideStep;
        set
        {
            if (SetProperty(ref _guideStep, value))
                SyncGuideState();
        }
    }

    public int GuideStepIndex => SelectedGuideStep?.Index ?? 0;

    public string GuideStepCounter => Loc.F("vm.guide_counter", GuideStepIndex + 1, GuideSteps.Count);

    /// <summary>
    /// For example, the step at index 2 of 5 gives (2 + 1) * 100 / 5 = 60 percent; with no steps it
    /// gives 0.
    /// </summary>
    public double GuideProgress
        => GuideSteps.Count == 0 ? 0 : (GuideStepIndex + 1) * 100.0 / GuideSteps.Count;

    public bool IsFirstGuideStep => GuideStepIndex <= 0;
    public bool IsLastGuideStep => GuideSteps.Count > 0 && GuideStepIndex >= GuideSteps.Count - 1;

    /// <summary>
    /// Five steps, with Index matching each step's position in the list. TargetTab tells
    /// GoToTabCommand where to jump; the third and fourth steps both lead to tab 3.
    /// </summary>
    private void BuildGuide()
    {
        GuideSteps.Clear();
        GuideSteps.Add(new VmGuideStep
        {
            Index = 0, TargetTab = 1,
            Title = Loc.T("vm.guide_1_title"),
            Summary = Loc.T("vm.guide_1_summary"),
            Points = new[] { Loc.T("vm.guide_1_p1"), Loc.T("vm.guide_1_p2"), Loc.T("vm.guide_1_p3") },
            Tip = Loc.T("vm.guide_1_tip")
        });
        GuideSteps.Add(new VmGuideStep
        {
            Index = 1, TargetTab = 2,
            Title = Loc.T("vm.guide_2_title"),
            Summary = Loc.T("vm.guide_2_summary"),
            Points = new[] { Loc.T("vm.guide_2_p1"), Loc.T("vm.guide_2_p2"), Loc.T("vm.guide_2_p3") },
            Tip = Loc.T("vm.guide_2_tip")
        });
        GuideSteps.Add(new VmGuideStep
        {
            Index = 2, TargetTab = 3,
            Title = Loc.T("vm.guide_3_title"),
            Summary = Loc.T("vm.guide_3_summary"),
            Points = new[] { Loc.T("vm.guide_3_p1"), Loc.T("vm.guide_3_p2"), Loc.T("vm.guide_3_p3") },
            Tip = Loc.T("vm.guide_3_tip")
        });
        GuideSteps.Add(new VmGuideStep
        {
            Index = 3, TargetTab = 3,
            Title = Loc.T("vm.guide_4_title"),
            Summary = Loc.T("vm.guide_4_summary"),
            Points = new[] { Loc.T("vm.guide_4_p1"), Loc.T("vm.guide_4_p2"), Loc.T("vm.guide_4_p3") },
            Tip = Loc.T("vm.guide_4_tip")
        });
        GuideSteps.Add(new VmGuideStep
        {
            Index = 4, TargetTab = 4,
            Title = Loc.T("vm.guide_5_title"),
            Summary = Loc.T("vm.guide_5_summary"),
            Points = new[] { Loc.T("vm.guide_5_p1"), Loc.T("vm.guide_5_p2"), Loc.T("vm.guide_5_p3") },
            Tip = Loc.T("vm.guide_5_tip")
        });

        // Selecting the first step runs SyncGuideState, so the markers and counters start out
        // consistent.
        SelectedGuideStep = GuideSteps[0];
    }

    /// <summary>
    /// The index is clamped to the list, so an out-of-range value selects the nearest end; with no
    /// steps nothing happens.
    /// </summary>
    private void SelectGuideStep(int index)
    {
        if (GuideSteps.Count == 0) return;
        SelectedGuideStep = GuideSteps[Math.Clamp(index, 0, GuideSteps.Count - 1)];
    }

    /// <summary>
    /// Steps before the current index are marked done and only the current one is marked current.
    /// </summary>
    private void SyncGuideState()
    {
        for (var i = 0; i < GuideSteps.Count; i++)
        {
            GuideSteps[i].IsDone = i < GuideStepIndex;
            GuideSteps[i].IsCurrent = i == GuideStepIndex;
        }

        OnPropertyChanged(nameof(GuideStepIndex));
        OnPropertyChanged(nameof(GuideStepCounter));
        OnPropertyChanged(nameof(GuideProgress));
        OnPropertyChanged(nameof(IsFirstGuideStep));
        OnPropertyChanged(nameof(IsLastGuideStep));
        RelayCommand.RaiseCanExecuteChanged();
    }


    public string Message { get => _message; private set => SetProperty(ref _message, value); }
    public bool HasMessage { get => _hasMessage; private set => SetProperty(ref _hasMessage, value); }
    public bool MessageOk { get => _messageOk; private set => SetProperty(ref _messageOk, value); }
    public bool Busy { get => _busy; private set { SetProperty(ref _busy, value); OnPropertyChanged(nameof(CanSaveJob)); } }


    public VmHostRow? SelectedHost
    {
        get => _selectedHost;
        set { SetProperty(ref _selectedHost, value); OnPropertyChanged(nameof(CanSaveJob)); }
    }

    /// <summary>
    /// Picking a different VM while editing a job drops edit mode, so the save then builds a new
    /// job, still subject to the duplicate check in SaveJobAsync.
    /// </summary>
    public VmRow? SelectedVm
    {
        get => _selectedVm;
        set
        {
            if (!SetProperty(ref _selectedVm, value)) return;
            OnPropertyChanged(nameof(CanSaveJob));
            OnPropertyChanged(nameof(DisplayVmName));
            OnPropertyChanged(nameof(DisplayVmType));
            // Skipped while ApplyJobToForm selects the job's own VM, and for a null selection or
            // the same VM id.
            if (!_suppressVmChange && value != null && IsEditingJob && _editingJob != null
                && value.Id != _editingJob.VmId)
                ClearEditState();
        }
    }

    /// <summary>
    /// Selecting a job row loads that job into the form in the background; clearing the selection
    /// leaves the form as it is.
    /// </summary>
    public VmJobRow? SelectedJob
    {
        get => _selectedJob;
        set
        {
            if (SetProperty(ref _selectedJob, value))
            {
                if (value != null) LoadJobToForm(value.Id);
                RelayCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public VmHistoryRow? SelectedBackup
    {
        get => _selectedBackup;
        set
        {
            if (SetProperty(ref _selectedBackup, value))
            {
                // Keeps the cancellable operation id in step with the selected history row, and
                // empties it when nothing is selected.
                SelectedOpId = value?.Id ?? "";
                OnPropertyChanged(nameof(CanSaveJob));
                RelayCommand.RaiseCanExecuteChanged();
            }
        }
    }
    public string HostName { get => _hostName; set => SetProperty(ref _hostName, value); }

    /// <summary>
    /// Choosing a type also sets its default port: 443 for VMware and 5985, the usual WinRM HTTP
    /// port, for anything else.
    /// </summary>
    public HypervisorType HostType
    {
        get => _hostType;
        set
        {
            if (SetProperty(ref _hostType, value))
            {
                HostPort = value == HypervisorType.Vmware ? 443 : 5985;
                OnPropertyChanged(nameof(IsVmware));
                OnPropertyChanged(nameof(IsHyperV));
            }
        }
    }

    /// <summary>
    /// The IsVmware and IsHyperV pair backs two option buttons. Each setter ignores false, so
    /// unchecking one button never changes the type; only checking the other one does.
    /// </summary>
    public bool IsVmware
    {
        get => HostType == HypervisorType.Vmware;
        set { if (value) HostType = HypervisorType.Vmware; }
    }

    public bool IsHyperV
    {
        get => HostType == HypervisorType.HyperV;
        set { if (value) HostType = HypervisorType.HyperV; }
    }
    public string HostAddress { get => _hostAddress; set => SetProperty(ref _hostAddress, value); }
    public int HostPort { get => _hostPort; set => SetProperty(ref _hostPort, value); }
    public string HostUser { get => _hostUser; set => SetProperty(ref _hostUser, value); }
    public string HostPass { get => _hostPass; set => SetProperty(ref _hostPass, value); }
    public bool IgnoreSsl { get => _ignoreSsl; set => SetProperty(ref _ignoreSsl, value); }
    public VmRunProgressViewModel RunProgress { get; }

    public bool RunInProgress
    {
        get => _runInProgress;
        private set
        {
            if (SetProperty(ref _runInProgress, value))
                RelayCommand.RaiseCanExecuteChanged();
        }
    }
    /// <summary>
    /// Read-only permission check on the current user; it is computed on each read and raises no
    /// change notification.
    /// </summary>
    public bool CanView => _user.HasPermission("Jobs.View");

    public bool Licensed { get => _licensed; private set => SetProperty(ref _licensed, value); }

    public bool HasHosts => Hosts.Count > 0;
    public bool HasVms => Vms.Count > 0;
    public bool HasJobs => Jobs.Count > 0;
    /// <summary>
    /// Counts only history rows that can be restored, not every history entry.
    /// </summary>
    public bool HasBackups => History.Any(h => h.CanRestore);

    /// <summary>
    /// These flags are computed from the collection counts, so callers must announce them after
    /// changing the collections.
    /// </summary>
    private void NotifyReadiness()
    {
        OnPropertyChanged(nameof(HasHosts));
        OnPropertyChanged(nameof(HasVms));
        OnPropertyChanged(nameof(HasJobs));
        OnPropertyChanged(nameof(HasBackups));
    }
}
