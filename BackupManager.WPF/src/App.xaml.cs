using System.Windows;
using BackupManager.Core.Config;
using BackupManager.Core.DependencyInjection;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Logging;
using BackupManager.Core.Users;
using BackupManager.WPF.Services;
using BackupManager.WPF.ViewModels;
using BackupManager.WPF.Views;
using Microsoft.Extensions.DependencyInjection;

namespace BackupManager.WPF;

/// <summary>Builds the container, signs the user in and shows the main window (or starts in the tray).</summary>
public partial class App : Application
{
    private TrayIconService? _tray;
    private MainWindow? _main;
    private bool _startedInTray;

    /// <summary>The app's service container.</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>True once the app is shutting down, so the main window closes without asking.</summary>
    public bool IsExiting { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var services = new ServiceCollection();
        services.AddBackupManager(DesktopLogSource.Desktop);
        services.AddSingleton<ISettingsService, JsonSettingsService>();
        services.AddSingleton<SettingsStore>();
        services.AddSingleton<OwnerAccess>();
        services.AddSingleton<LogFileReader>();
        services.AddSingleton<StorageTargetSettingsService>();
        services.AddSingleton<CloseBehaviorService>();
        services.AddSingleton<WindowsServiceManager>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<JobsViewModel>();
        services.AddSingleton<HistoryViewModel>();
        services.AddSingleton<RestoreViewModel>();
        services.AddSingleton<OperationsViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<ServiceViewModel>();
        services.AddSingleton<LogViewModel>();
        services.AddSingleton<LicenseViewModel>();
        services.AddSingleton<UsersViewModel>();
        services.AddSingleton<StoragePathsViewModel>();
        services.AddSingleton<VmBackupViewModel>();
        Services = services.BuildServiceProvider();

        var settings = Services.GetRequiredService<ISettingsService>().Get();
        LanguageService.Initialize(settings.Language);
        _tray = new TrayIconService(OpenMainWindow, ExitApplication, settings.ApplicationName);

        _startedInTray = settings.StartMinimizedToTray
                         && e.Args.Contains(StartupManager.AutoStartArgument, StringComparer.OrdinalIgnoreCase);
        if (!_startedInTray) OpenMainWindow();
    }

    /// <summary>Shows the main window, signing in first when nobody is signed in yet.</summary>
    public void OpenMainWindow()
    {
        if (_main is not null)
        {
            _main.Show();
            if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
            _main.Activate();
            return;
        }

        var login = new LoginWindow(Services.GetRequiredService<UserService>(), Services.GetRequiredService<CurrentUserContext>());
        if (login.ShowDialog() != true)
        {
            // Declining the sign-in at start ends the app; from the tray it leaves the app there.
            if (!_startedInTray) ExitApplication();
            return;
        }

        _main = new MainWindow(Services.GetRequiredService<MainViewModel>());
        MainWindow = _main;
        _main.Show();
    }

    /// <summary>Ends the app: the tray icon goes and every window closes without asking.</summary>
    public void ExitApplication()
    {
        IsExiting = true;
        _tray?.Dispose();
        _tray = null;
        Shutdown();
    }
}
