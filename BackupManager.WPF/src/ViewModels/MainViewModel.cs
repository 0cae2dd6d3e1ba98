/*
 * Drives the main window: it holds one view model per page, decides which pages are allowed from
 * the current user's permissions, the owner unlock state and the license, and swaps CurrentView,
 * PageTitle and SelectedKey when a command or a child page asks to navigate. Every navigation
 * passes through Navigate, which rejects keys that IsAllowed refuses and then starts the target
 * page's refresh. On construction and after RefreshForCurrentUser, the first allowed page from a
 * fixed order becomes the landing page, or a no-access message is shown. A banner suggesting
 * service installation is recomputed from the service page's state and a dismissal flag kept in
 * settings.
 */
using System.Linq;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Licensing;
using BackupManager.Core.Localization;
using BackupManager.Core.Users;
using BackupManager.WPF;
using BackupManager.WPF.Common;
using BackupManager.WPF.Services;
using Microsoft.Extensions.DependencyInjection;

namespace BackupManager.WPF.ViewModels;

public class MainViewModel : ViewModelBase
{
    private readonly DashboardViewModel _dashboard;
    private readonly JobsViewModel _jobs;
    private readonly HistoryViewModel _history;
    private readonly RestoreViewModel _restore;
    private readonly OperationsViewModel _operations;
    private readonly SettingsViewModel _settings;
    private readonly ServiceViewModel _service;
    private readonly LogViewModel _log;
    private readonly LicenseViewModel _license;
    private readonly StoragePathsViewModel _storage;
    private readonly UsersViewModel _users;
    private readonly UserService _userService;
    private readonly CurrentUserContext _currentUserContext;
    private readonly OwnerAccess _ownerAccess;
    private readonly LicenseService _licenseService;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Holds either the selected page's view model or, when no page is allowed, the localized
    /// no-access string, which is why it is typed as object.
    /// </summary>
    private object? _currentView;
    /// <summary>
    /// Empty only while no page is allowed; otherwise it is the key of the page last shown by
    /// Navigate.
    /// </summary>
    private string _selectedKey = string.Empty;
    /// <summary>
    /// Starts as the dashboard title, and RefreshForCurrentUser sets the same title when a user has
    /// no allowed page, so the no-access state looks the same whether it comes from the constructor
    /// or from a user change.
    /// </summary>
    private string _pageTitle = Loc.T("main.title_dashboard");

    public MainViewModel(
        DashboardViewModel dashboard,
        JobsViewModel jobs,
        HistoryViewModel history,
        RestoreViewModel restore,
        OperationsViewModel operations,
        SettingsViewModel settings,
        ServiceViewModel service,
        LogViewModel log,
        LicenseViewModel license,
        UsersViewModel users,
        StoragePathsViewModel storage,
        UserService userService,
        CurrentUserContext currentUserContext,
        OwnerAccess ownerAccess,
        LicenseService licenseService,
        ISettingsService settingsService)
    {
        // Every field must be assigned before the Navigate call further down, because Navigate
        // reads the page view models and the permission checks.
        _ownerAccess = ownerAccess;
        _licenseService = licenseService;
        _settingsService = settingsService;
        // Only CanViewLog depends on owner access, so this handler keeps the Log menu entry in
        // step whenever the unlock state changes.
        _ownerAccess.Changed += () => OnPropertyChanged(nameof(CanViewLog));
        _dashboard = dashboard;
        _jobs = jobs;
        _history = history;
        _restore = restore;
        _operations = operations;
        _settings = settings;
        _service = service;
        _log = log;
        _license = license;
        _users = users;
        _storage = storage;
        _userService = userService;
        _currentUserContext = currentUserContext;

        // Each navigation command passes a fixed key, and Navigate still checks it against
        // IsAllowed, so a command bound to a hidden menu item does nothing.
        ShowDashboardCommand = new RelayCommand(() => Navigate("dashboard"));
        ShowJobsCommand = new RelayCommand(() => Navigate("jobs"));
        ShowHistoryCommand = new RelayCommand(() => Navigate("history"));
        ShowRestoreCommand = new RelayCommand(() => Navigate("restore"));
        ShowOperationsCommand = new RelayCommand(() => Navigate("operations"));
        ShowSettingsCommand = new RelayCommand(() => Navigate("settings"));
        ShowServiceCommand = new RelayCommand(() => Navigate("service"));
        DismissServiceInstallBarCommand = new RelayCommand(DismissServiceInstallBar);
        ShowLogCommand = new RelayCommand(() => Navigate("log"));
        UnlockOwnerCommand = new RelayCommand(UnlockOwner);
        ShowLicenseCommand = new RelayCommand(() => Navigate("license"));
        ShowUsersCommand = new RelayCommand(() => Navigate("users"));
        ShowStorageCommand = new RelayCommand(() => Navigate("storage"));
        ShowVmBackupCommand = new RelayCommand(() => Navigate("vmbackup"));
        ExitCommand = new RelayCommand(Exit);

        // Không nhận quyền thì không điều hướng vào trang bị cấm.
        var firstAllowed = new[] { "dashboard", "jobs", "vmbackup", "history", "restore", "service", "log", "settings", "license", "users" }
            .FirstOrDefault(IsAllowed);
        // The order above fixes the landing page. For a user with only History.View, dashboard,
        // jobs and vmbackup are refused, so history is shown. The operations and storage keys are
        // not in the list and are never picked here.
        if (firstAllowed != null)
        {
            Navigate(firstAllowed);
        }
        else
        {
            // No page is allowed, so SelectedKey stays empty and the page area shows the localized
            // text instead of a view model.
            CurrentView = Loc.T("main.no_access");
        }

        // Child view models request navigation through these events, and those requests go through
        // the same permission check as the menu commands.
        _jobs.OperationsRequested += () => Navigate("operations");
        _dashboard.NavigateRequested += Navigate;
        _operations.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(OperationsViewModel.ActiveCount)
                or nameof(OperationsViewModel.HasActive) or nameof(OperationsViewModel.ActiveCountText))
            {
                // Re-raising Operations lets bindings that read the active-run badge through this
                // view model refresh. Other property changes of the operations page are not
                // forwarded.
                OnPropertyChanged(nameof(Operations));
            }
        };
        // The install banner depends on NeedsInstall and State of the service page, so it is
        // recomputed whenever either of them changes.
        _service.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(ServiceViewModel.NeedsInstall) or nameof(ServiceViewModel.State))
            {
                RefreshServiceInstallBar();
            }
        };
        // Computed once here because the handler above only fires on later changes.
        RefreshServiceInstallBar();
    }

    public bool ShowServiceInstallBar
    {
        get => _showServiceInstallBar;
        private set => SetProperty(ref _showServiceInstallBar, value);
    }

    private bool _showServiceInstallBar;

    public RelayCommand DismissServiceInstallBarCommand { get; }

    /// <summary>
    /// The conditions short-circuit: without Service.View, neither the service state nor the
    /// settings are read. Any exception, such as a failed settings read, hides the banner.
    /// </summary>
    public void RefreshServiceInstallBar()
    {
        try
        {
            ShowServiceInstallBar = CanViewService
                                    && _service.NeedsInstall
                                    && !_settingsService.Get().ServiceInstallHintDismissed;
        }
        catch
        {
            ShowServiceInstallBar = false;
        }
    }

    private void DismissServiceInstallBar()
    {
        // The banner is hidden before saving, so it disappears even if persisting fails. A failed
        // save is swallowed, and the next RefreshServiceInstallBar then reads the unchanged flag
        // and can show the banner again.
        ShowServiceInstallBar = false;
        try
        {
            var s = _settingsService.Get();
            s.ServiceInstallHintDismissed = true;
            _settingsService.Save(s);
        }
        catch
        {
        }
    }

    public OperationsViewModel Operations => _operations;

    private VmBackupViewModel? _vmBackup;

    /// <summary>
    /// Resolved from the application's service provider on first access and then cached, so the VM
    /// backup page is only created once it is bound or navigated to.
    /// </summary>
    public VmBackupViewModel VmBackup => _vmBackup ??= App.Services.GetRequiredService<VmBackupViewModel>();

    /// <summary>
    /// Called after the signed-in user changes. It notifies every permission-bound property so the
    /// menu re-evaluates, then lands on the first allowed page in the same order as the
    /// constructor, even if the current page is still allowed.
    /// </summary>
    public void RefreshForCurrentUser()
    {
        // Đổi user là khoá lại quyền owner; trang Log quay về yêu cầu key.
        _ownerAccess.Lock();
        foreach (var p in new[] { nameof(CurrentUserDisplayName), nameof(CanViewDashboard), nameof(CanViewJobs),
                     nameof(CanViewHistory), nameof(CanViewOperations), nameof(CanViewRestore), nameof(CanViewService),
                     nameof(CanViewLog), nameof(CanViewSettings), nameof(CanViewLicense), nameof(CanManageUsers),
                     nameof(CanViewStorage), nameof(CanViewVmBackup) })
        {
            OnPropertyChanged(p);
        }

        var firstAllowed = new[] { "dashboard", "jobs", "vmbackup", "history", "restore", "service", "log", "settings", "license", "users" }
            .FirstOrDefault(IsAllowed);
        if (firstAllowed != null)
        {
            Navigate(firstAllowed);
        }
        else
        {
            // The menu and title go back to where the constructor leaves them for no allowed page.
            SelectedKey = string.Empty;
            PageTitle = Loc.T("main.title_dashboard");
            CurrentView = Loc.T("main.no_access");
        }

        // Service.View may have changed along with the user, so the banner is recomputed.
        RefreshServiceInstallBar();
    }

    public object? CurrentView
    {
        get => _currentView;
        private set => SetProperty(ref _currentView, value);
    }

    public string SelectedKey
    {
        get => _selectedKey;
        private set => SetProperty(ref _selectedKey, value);
    }

    public string PageTitle
    {
        get => _pageTitle;
        private set => SetProperty(ref _pageTitle, value);
    }

    // --- Quyền trên cây menu (gating theo user) ---

    public string CurrentUserDisplayName =>
        !string.IsNullOrEmpty(_currentUserContext.User?.DisplayName)
            ? _currentUserContext.User!.DisplayName!
            : _currentUserContext.User?.Username ?? Loc.T("main.default_username");

    public bool CanViewDashboard => _currentUserContext.HasPermission("Dashboard.View");
    public bool CanViewJobs => _currentUserContext.HasPermission("Jobs.View");
    public bool CanViewHistory => _currentUserContext.HasPermission("History.View");
    /// <summary>
    /// Operations has no permission of its own: any one of Jobs.View, History.View or
    /// Dashboard.View grants it.
    /// </summary>
    public bool CanViewOperations => _currentUserContext.HasPermission("Jobs.View")
                                     || _currentUserContext.HasPermission("History.View")
                                     || _currentUserContext.HasPermission("Dashboard.View");
    public bool CanViewRestore => _currentUserContext.HasPermission("Restore.View");
    public bool CanViewService => _currentUserContext.HasPermission("Service.View");

    // Log: ẩn với mọi user thường. Chỉ hiện khi owner đã giải key (không gắn với quyền/giấy phép).
    public bool CanViewLog => _ownerAccess.IsUnlocked;
    public bool CanViewSettings => _currentUserContext.HasPermission("Settings.View");
    public bool CanViewLicense => _currentUserContext.HasPermission("License.View");
    // Kho đích = nơi lưu backup (cấu hình) → gắn quyền Settings; không tách quyền riêng.
    public bool CanViewStorage => _currentUserContext.HasPermission("Settings.View");

    // Backup VM Hyper-V: cần quyền xem Jobs + gói license đã kích hoạt.
    public bool CanViewVmBackup
    {
        get
        {
            // The permission is checked first, so the license status is only queried for users who
            // could see the page at all. The reason returned by CanUseVmBackup is discarded.
            if (!_currentUserContext.HasPermission("Jobs.View"))
            {
                return false;
            }

            return LicenseEnforcement.CanUseVmBackup(_licenseService.GetStatus().License, out _);
        }
    }

    public bool CanManageUsers => _currentUserContext.HasPermission("Users.Manage");

    public RelayCommand ShowDashboardCommand { get; }
    public RelayCommand ShowJobsCommand { get; }
    public RelayCommand ShowHistoryCommand { get; }
    public RelayCommand ShowRestoreCommand { get; }
    public RelayCommand ShowOperationsCommand { get; }
    public RelayCommand ShowSettingsCommand { get; }
    public RelayCommand ShowServiceCommand { get; }
    public RelayCommand ShowLogCommand { get; }
    public RelayCommand ShowStorageCommand { get; }
    public RelayCommand ShowVmBackupCommand { get; }
    public RelayCommand UnlockOwnerCommand { get; }

    /// <summary>
    /// If owner access is already unlocked, the Log page opens without asking for the key again.
    /// Otherwise a cancelled dialog or a failed TryUnlock leaves the current page as it is, and the
    /// failure reason is discarded.
    /// </summary>
    private void UnlockOwner()
    {
        if (_ownerAccess.IsUnlocked)
        {
            Navigate("log");
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Owner key", Filter = "PEM key (*.pem)|*.pem|All files (*.*)|*.*" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Navigate rechecks CanViewLog, which reads IsUnlocked, so the Log page only opens if
        // owner access is unlocked after the attempt.
        if (_ownerAccess.TryUnlock(dialog.FileName, out _))
        {
            Navigate("log");
        }
    }

    public RelayCommand ShowLicenseCommand { get; }
    public RelayCommand ShowUsersCommand { get; }
    public RelayCommand ExitCommand { get; }

    /// <summary>
    /// Maps each page key to its permission property. Any unknown key yields false, which makes
    /// Navigate ignore it.
    /// </summary>
    private bool IsAllowed(string key) => key switch
    {
        "dashboard" => CanViewDashboard,
        "jobs" => CanViewJobs,
        "history" => CanViewHistory,
        "restore" => CanViewRestore,
        "operations" => CanViewOperations,
        "service" => CanViewService,
        "log" => CanViewLog,
        "settings" => CanViewSettings,
        "license" => CanViewLicense,
        "users" => CanManageUsers,
        "storage" => CanViewStorage,
        "vmbackup" => CanViewVmBackup,
        _ => false
    };

    /// <summary>
    /// Navigate is the single place that changes the page. It returns with nothing changed when the
    /// key is not allowed; otherwise it updates SelectedKey, CurrentView and PageTitle together and
    /// then refreshes the target page.
    /// </summary>
    private void Navigate(string key)
    {
        if (!IsAllowed(key))
        {
            return;
        }

        SelectedKey = key;

        (CurrentView, PageTitle) = key switch
        {
            "dashboard" => (_dashboard, Loc.T("main.title_dashboard")),
            "jobs" => (_jobs, Loc.T("main.title_jobs")),
            "history" => (_history, Loc.T("main.title_history")),
            "restore" => (_restore, Loc.T("main.title_restore")),
            "operations" => (_operations, Loc.T("main.title_operations")),
            "settings" => (_settings, Loc.T("main.title_settings")),
            "service" => (_service, Loc.T("main.title_service")),
            "log" => (_log, Loc.T("main.title_log")),
            "license" => (_license, Loc.T("main.title_license")),
            "users" => (_users, Loc.T("main.title_users")),
            "storage" => (_storage, Loc.T("main.title_storage")),
            "vmbackup" => (VmBackup, Loc.T("main.title_vmbackup")),
            _ => ((object)_dashboard, Loc.T("main.title_dashboard"))
        };

        // Refreshes start after the view switch. The asynchronous ones are not awaited, so the
        // page appears at once and fills in when loading completes. Pages without a case here,
        // such as settings, are shown as they are.
        switch (key)
        {
            case "dashboard": _ = _dashboard.RefreshAsync(); break;
            case "jobs": _ = _jobs.RefreshAsync(); break;
            case "history": _ = _history.RefreshAsync(); break;
            case "restore": _ = _restore.RefreshAsync(); break;
            case "operations": _ = _operations.RefreshAsync(); break;
            case "service": _service.Refresh(); break;
            case "log": _log.Refresh(); break;
            case "storage": _ = _storage.RefreshAsync(); break;
            case "vmbackup": _ = VmBackup.RefreshAsync(); break;
            case "license": _license.Refresh(); break;
            // The users page reloads both the user list and its activity log.
            case "users":
                _users.Refresh();
                _users.RefreshActivityLog();
                break;
        }
    }

    /// <summary>
    /// The cast requires Application.Current to be this program's App, whose ExitApplication
    /// performs the shutdown.
    /// </summary>
    private void Exit() => ((App)System.Windows.Application.Current).ExitApplication();
}
