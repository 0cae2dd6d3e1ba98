/*
 * Shows the state of a Windows service and lets a permitted user install, uninstall, start and
 * stop it, reading the status from WindowsServiceManager under the configured service name.
 * Setting State raises change notifications for every property derived from it, so one assignment
 * updates the whole status display. Each of the four actions goes through RunAsync, which checks
 * permission, holds IsBusy while the call runs, stores the result message, logs the activity, and
 * then calls Refresh to read the status and on-disk version details again. The version properties
 * compare the service exe, and the Core DLL beside it, against this GUI's own version.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Users;
using BackupManager.WPF.Common;
using BackupManager.WPF.Services;
using BackupManager.Core.Localization;
using System.Windows;

namespace BackupManager.WPF.ViewModels;

public class ServiceViewModel : ViewModelBase
{
    private readonly WindowsServiceManager _serviceManager;
    private readonly ISettingsService _settingsService;
    private readonly UserService _userService;
    private readonly CurrentUserContext _currentUserContext;
    private ServiceRunState _state;
    private bool _isBusy;
    private string _lastMessage;
    private bool _useServiceAccount;
    private bool _lastSuccess = true;

    public ServiceViewModel(WindowsServiceManager serviceManager, ISettingsService settingsService, UserService userService, CurrentUserContext currentUserContext)
    {
        _serviceManager = serviceManager;
        _settingsService = settingsService;
        _userService = userService;
        _currentUserContext = currentUserContext;
        RefreshCommand = new RelayCommand(Refresh);
        // Each action's can-execute combines permission, IsBusy and the current State, so only
        // actions that fit the current state are enabled; for example, Start is enabled only when
        // State is Stopped, and Uninstall in any installed state, including the pending ones.
        InstallCommand = new AsyncRelayCommand(InstallAsync, () => CanManage && !IsBusy && State == ServiceRunState.NotInstalled);
        UninstallCommand = new AsyncRelayCommand(UninstallAsync, () => CanManage && !IsBusy && State != ServiceRunState.NotInstalled);
        StartCommand = new AsyncRelayCommand(StartAsync, () => CanManage && !IsBusy && State == ServiceRunState.Stopped);
        StopCommand = new AsyncRelayCommand(StopAsync, () => CanManage && !IsBusy && State == ServiceRunState.Running);
        // Reading the status in the constructor means the first binding pass already shows the
        // real service state rather than the enum default.
        Refresh();
    }

    public bool CanManage => _currentUserContext.HasPermission("Service.Manage");

    public ServiceRunState State
    {
        get => _state;
        private set
        {
            // The derived properties have no backing fields and are recomputed on each read, so
            // they must be re-announced here or bound views would keep showing the old state.
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(StateText));
                OnPropertyChanged(nameof(IsRunning));
                OnPropertyChanged(nameof(IsInstalled));
                OnPropertyChanged(nameof(IsPending));
                OnPropertyChanged(nameof(StatusKind));
                OnPropertyChanged(nameof(StatusDescription));
                OnPropertyChanged(nameof(NeedsInstall));
                OnPropertyChanged(nameof(NeedsStart));
            }
        }
    }

    /// <summary>
    /// NotInstalled and any unlisted state fall through to "none".
    /// </summary>
    public string StatusKind => State switch
    {
        ServiceRunState.Running => "ok",
        ServiceRunState.Stopped => "warn",
        ServiceRunState.StartPending or ServiceRunState.StopPending => "info",
        _ => "none",
    };
    public bool IsPending => State is ServiceRunState.StartPending or ServiceRunState.StopPending;
    public bool NeedsInstall => State == ServiceRunState.NotInstalled;
    public bool NeedsStart => State == ServiceRunState.Stopped;
    public string StatusDescription => State switch
    {
        ServiceRunState.Running => Loc.T("svc.desc_running"),
        ServiceRunState.Stopped => Loc.T("svc.desc_stopped"),
        ServiceRunState.StartPending or ServiceRunState.StopPending => Loc.T("svc.desc_pending"),
    _ => Loc.T("svc.desc_not_installed"),
    };
    public bool ServiceExeExists
    {
        get
        {
            // Any exception, including one from reading the settings behind ServiceExePath, is
            // reported as a missing exe rather than reaching the binding.
            try
            {
                return File.Exists(ServiceExePath);
            }
            catch
            {
                return false;
            }
        }
    }
    /// <summary>
    /// The missing-exe warning appears only while the service isn't installed, because an installed
    /// service no longer needs the configured path to install from.
    /// </summary>
    public bool ShowExeMissing => !ServiceExeExists && State == ServiceRunState.NotInstalled;
    public bool LastSuccess
    {
        get => _lastSuccess;
        private set { if (SetProperty(ref _lastSuccess, value)) OnPropertyChanged(nameof(LastMessageKind)); }
    }
    public string LastMessageKind => LastSuccess ? "ok" : "fail";
    
    public bool IsRunning => State == ServiceRunState.Running;
    public bool IsInstalled => State != ServiceRunState.NotInstalled;
    public string StateText => State switch
    {
        ServiceRunState.Running => Loc.T("service.state_running"),
        ServiceRunState.Stopped => Loc.T("service.state_stopped"),
        ServiceRunState.StartPending => Loc.T("service.state_starting"),
        ServiceRunState.StopPending => Loc.T("service.state_stopping"),
        ServiceRunState.NotInstalled => Loc.T("service.state_not_installed"),
        _ => Loc.T("common.unknown"),
    };

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    /// <summary>
    /// When this is false, InstallAsync passes null for both username and password, and the fields
    /// below are ignored.
    /// </summary>
    public bool UseServiceAccount
    {
        get => _useServiceAccount;
        set => SetProperty(ref _useServiceAccount, value);
    }

    private string _serviceUsername = "";
    public string ServiceUsername
    {
        get => _serviceUsername;
        set => SetProperty(ref _serviceUsername, value);
    }

    private string _servicePassword = "";
    public string ServicePassword
    {
        get => _servicePassword;
        set => SetProperty(ref _servicePassword, value);
    }

    public string LastMessage
    {
        get => _lastMessage;
        private set => SetProperty(ref _lastMessage, value);
    }

    public string ServiceExePath => _settingsService.Get().ServiceExePath;
    public string ServiceName => _settingsService.Get().ServiceName;

    public string AppVersion => BackupManager.Core.Utils.AppVersionInfo.DisplayVersion;

    /// <summary>Version of the Service exe on disk. "—" when it isn't
    /// found.</summary>
    public string ServiceExeVersion => ReadFileVersion(ServiceExePath);

    /// <summary>Version of the BackupManager.Core.dll copied next to the Service
    /// exe on disk. Checking the Core DLL, not the Service exe's own number,
    /// catches a Core fix that was added to the installer without bumping the
    /// Service's version - the Service always reports its own version either way,
    /// so the exe version alone couldn't reveal it.</summary>
    public string ServiceCoreVersion
    {
        get
        {
            try
            {
                // GetDirectoryName returns null or empty for a bare root or an empty path, so
                // there is no folder to look for the DLL in.
                var dir = Path.GetDirectoryName(ServiceExePath);
                if (string.IsNullOrWhiteSpace(dir))
                {
                    return "—";
                }

                var corePath = Path.Combine(dir, "BackupManager.Core.dll");
                return File.Exists(corePath) ? ReadFileVersion(corePath) : "—";
            }
            catch
            {
                return "—";
            }
        }
    }

    /// <summary>True when the on-disk Service exe or Core DLL isn't the same version as this GUI.
    /// A single "—" (file not found) is ignored so it doesn't show on first run; only a real mismatch counts.</summary>
    public bool VersionMismatch
    {
        get
        {
            // Because Matches treats "—" as equal to anything, a missing exe or DLL never raises
            // the flag on its own; only two readable versions that differ do.
            var gui = BackupManager.Core.Utils.AppVersionInfo.Version;
            return !Matches(ServiceExeVersion, gui) || !Matches(ServiceCoreVersion, gui);
        }
    }

    private static string ReadFileVersion(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return "—";
            }
            var fvi = FileVersionInfo.GetVersionInfo(path);
            // ProductVersion is used when present, with FileVersion as the fallback.
            var raw = string.IsNullOrWhiteSpace(fvi.ProductVersion) ? fvi.FileVersion : fvi.ProductVersion;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "—";
            }

            // Build metadata after '+' and any pre-release suffix after '-' are dropped, so
            // "1.4.2-beta+abc" is reduced to "1.4.2".
            var withoutMetadata = raw.Split('+')[0].Trim();
            var dash = withoutMetadata.IndexOf('-');
            return dash >= 0 ? withoutMetadata[..dash] : withoutMetadata;
        }
        catch
        {
            return "—";
        }
    }

    private static bool Matches(string? a, string b)
    {
        // An unknown value on either side counts as a match, so this never reports a mismatch it
        // can't prove.
        if (a == "—" || a == null || b == "—" || b == null)
        {
            return true;
        }
        // Both sides are normalized the same way as ReadFileVersion, so a GUI version that still
        // carries a suffix compares on its numeric core; the comparison ignores case.
        var na = a.Split('+')[0].Split('-')[0].Trim();
        var nb = b.Split('+')[0].Split('-')[0].Trim();
        return string.Equals(na, nb, StringComparison.OrdinalIgnoreCase);
    }

    public RelayCommand RefreshCommand { get; }
    public AsyncRelayCommand InstallCommand { get; }
    public AsyncRelayCommand UninstallCommand { get; }
    public AsyncRelayCommand StartCommand { get; }
    public AsyncRelayCommand StopCommand { get; }

    public void Refresh(object? o = null)
    {
        // The settings-based properties are read fresh on every get, so they are re-announced here
        // to pick up settings that changed since the last refresh. The optional parameter lets
        // this method serve directly as the RelayCommand action.
        State = _serviceManager.GetStatus(_settingsService.Get().ServiceName);
        OnPropertyChanged(nameof(ServiceExePath));
        OnPropertyChanged(nameof(ServiceName));
        OnPropertyChanged(nameof(ServiceExeExists));
        OnPropertyChanged(nameof(ShowExeMissing));
        OnPropertyChanged(nameof(AppVersion));
        OnPropertyChanged(nameof(ServiceExeVersion));
        OnPropertyChanged(nameof(ServiceCoreVersion));
        OnPropertyChanged(nameof(VersionMismatch));
    }

    private async Task InstallAsync()
    {
        await RunAsync(() =>
        {
            var settings = _settingsService.Get();
            // The settings are read inside the lambda, so the values are taken when RunAsync
            // invokes it. The credentials are passed only when UseServiceAccount is set; otherwise
            // both are null.
            return _serviceManager.InstallAsync(settings.ServiceName, "ZenvoMex Service", settings.ServiceExePath, UseServiceAccount ? ServiceUsername : null, UseServiceAccount ? ServicePassword : null);
        }, "ServiceInstalled", Loc.T("service.log_install"));
    }

    private async Task UninstallAsync()
    {
        // Here the settings are read before RunAsync runs, and the lambda captures that copy of
        // the service name.
        var settings = _settingsService.Get();
        await RunAsync(() => _serviceManager.UninstallAsync(settings.ServiceName), "ServiceUninstalled", Loc.T("service.log_uninstall"));
    }

    private async Task StartAsync()
    {
        var settings = _settingsService.Get();
        await RunAsync(() => _serviceManager.StartAsync(settings.ServiceName), "ServiceStarted", Loc.T("service.log_start"));
    }

    private async Task StopAsync()
    {
        var settings = _settingsService.Get();
        await RunAsync(() => _serviceManager.StopAsync(settings.ServiceName), "ServiceStopped", Loc.T("service.log_stop"));
    }

    private async Task RunAsync(Func<Task<(bool Success, string Message)>> action, string activityAction, string activityDetails)
    {
        // The permission check is repeated here so that a call which skips the command's
        // can-execute still does nothing.
        if (!CanManage)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // If the action throws, LastSuccess, LastMessage and the activity log are left
            // unchanged and the exception propagates; the finally block still clears IsBusy and
            // refreshes.
            var result = await action();
            LastSuccess = result.Success;
            LastMessage = result.Message;
            // With no signed-in user, the entry is logged with a null id and an empty username.
            _userService.LogActivity(_currentUserContext.User?.Id, _currentUserContext.User?.Username ?? string.Empty, activityAction, activityDetails, result.Success);
        }
        finally
        {
            IsBusy = false;
            // Refreshing after every attempt, successful or not, makes State show what the service
            // actually did, so the command states update from the real status rather than from the
            // result message.
            Refresh();
        }
    }
}
