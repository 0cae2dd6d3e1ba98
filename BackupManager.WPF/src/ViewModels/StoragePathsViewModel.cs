using System.Threading.Tasks;
using BackupManager.WPF.Common;

namespace BackupManager.WPF.ViewModels;

/// <summary>
/// Backs the Storage tab; reuses the dashboard's storage status collection.
/// </summary>
public class StoragePathsViewModel : ViewModelBase
{
    public StoragePathsViewModel(DashboardViewModel dashboard) => Dashboard = dashboard;

    public DashboardViewModel Dashboard { get; }

    /// <summary>
    /// Refreshing goes through the shared dashboard, so the Storage tab shows the same status
    /// objects as the dashboard.
    /// </summary>
    public Task RefreshAsync() => Dashboard.RefreshStorageAsync();
}
