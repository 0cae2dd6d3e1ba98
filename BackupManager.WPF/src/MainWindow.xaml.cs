/*
 * The shell window takes MainViewModel as its DataContext, decides what closing does, and opens
 * the feedback, guides and change-password windows with services from App.Services. OnClosing
 * cancels the close unless the application is not App or is already exiting, then hides the window
 * to the tray or exits, asking first when the stored behaviour is Ask. The guides list is fetched
 * from the panel's /api/docs before its window opens.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using BackupManager.Core.Licensing;
using BackupManager.Core.Models;
using BackupManager.Core.Panel;
using BackupManager.Core.Users;
using BackupManager.WPF.Services;
using BackupManager.WPF.ViewModels;
using BackupManager.WPF.Views;
using Microsoft.Extensions.DependencyInjection;

namespace BackupManager.WPF;

/// <summary>The shell: menu, current page and the feedback, guides and password buttons.</summary>
public partial class MainWindow : Window
{
    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>Closing follows the close behaviour: ask, hide to the tray or exit.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (Application.Current is not App app || app.IsExiting) return;
        e.Cancel = true;

        var behavior = App.Services.GetRequiredService<CloseBehaviorService>();
        var choice = behavior.Get();
        if (choice == CloseBehaviors.Ask)
        {
            // The dialog gets whether operations are active and whether the service runs, as they
            // stand at this moment.
            var dialog = new CloseConfirmWindow(
                App.Services.GetRequiredService<OperationsViewModel>().HasActive,
                App.Services.GetRequiredService<ServiceViewModel>().IsRunning) { Owner = this };
            // Anything but a confirmed dialog returns with e.Cancel still true, so the window
            // stays open.
            if (dialog.ShowDialog() != true) return;
            choice = dialog.Choice;
            if (dialog.Remember)
            {
                // The choice still applies to this close even when saving it fails.
                try { behavior.Set(choice); }
                catch { /* an unsaved choice is asked again next time */ }
            }
        }

        // Every choice other than Tray exits the application.
        if (choice == CloseBehaviors.Tray) Hide();
        else app.ExitApplication();
    }

    private void Feedback_Click(object sender, RoutedEventArgs e) =>
        new FeedbackWindow(App.Services.GetRequiredService<PanelApiClient>(), App.Services.GetRequiredService<LicenseService>())
            { Owner = this }.ShowDialog();

    /// <summary>Opens the guides window with the articles the panel lists (none when it cannot be reached).</summary>
    private async void Docs_Click(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<DocsItem> items = Array.Empty<DocsItem>();
        try
        {
            var baseUrl = App.Services.GetRequiredService<AppSettings>().PanelApi.BaseUrl.TrimEnd('/');
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // TrimEnd keeps a BaseUrl ending in "/" from giving a double slash; a null body
            // becomes an empty list, and the request gives up after 15 seconds.
            items = await http.GetFromJsonAsync<List<DocsItem>>(baseUrl + "/api/docs") ?? new List<DocsItem>();
        }
        catch
        {
            // The window still opens, empty.
        }
        // Show rather than ShowDialog leaves the guides window modeless, unlike the feedback and
        // password windows.
        new DocsDialogWindow(items) { Owner = this }.Show();
    }

    private void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        var user = App.Services.GetRequiredService<CurrentUserContext>().User;
        // With no signed-in user nothing opens.
        if (user is null) return;
        new ChangePasswordWindow(App.Services.GetRequiredService<UserService>(), user) { Owner = this }.ShowDialog();
    }
}
