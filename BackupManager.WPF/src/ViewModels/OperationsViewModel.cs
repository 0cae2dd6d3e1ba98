using BackupManager.Core.Localization;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using BackupManager.Core.Monitoring;
using BackupManager.Core.Users;
using BackupManager.WPF.Common;

namespace BackupManager.WPF.ViewModels;

/// <summary>
/// Run đang chạy và các run vừa kết thúc, lấy từ <see cref="RunStatusStore"/>.
/// </summary>
public class OperationsViewModel : ViewModelBase
{
    /// <summary>
    /// Run đã xong vẫn xem được trong khung thời gian này.
    /// </summary>
    private static readonly TimeSpan FinishedWindow = TimeSpan.FromMinutes(30);

    private readonly RunStatusStore _store;
    private readonly CurrentUserContext _currentUser;
    private readonly DispatcherTimer _timer;
    private readonly HashSet<Guid> _dismissed = new();
    private readonly List<RunItemViewModel> _all = new();
    private bool _refreshing;
    private int _activeCount;
    private int _activeVmCount;
    private OperationsFilter _filter;

    public OperationsViewModel(RunStatusStore store, CurrentUserContext currentUser)
    {
        _store = store;
        _currentUser = currentUser;

        // One-second UI-thread poll of the store. It is started here and keeps ticking even while
        // the page is not shown.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += async (_, _) => await RefreshAsync();
        _timer.Start();
    }

    public ObservableCollection<RunItemViewModel> Items { get; } = new();

    /// <summary>
    /// Phát sau mỗi lần refresh danh sách run.
    /// </summary>
    public event Action? RunsRefreshed;

    /// <summary>
    /// Số run đang chạy trong cả Operations (không theo filter).
    /// </summary>
    public int ActiveCount
    {
        get => _activeCount;
        private set
        {
            if (SetProperty(ref _activeCount, value))
            {
                OnPropertyChanged(nameof(HasActive));
                OnPropertyChanged(nameof(ActiveCountText));
            }
        }
    }

    /// <summary>
    /// Số run backup VM đang chạy trong cả Operations (không theo filter).
    /// </summary>
    public int ActiveVmCount
    {
        get => _activeVmCount;
        private set { if (SetProperty(ref _activeVmCount, value)) OnPropertyChanged(nameof(ActiveVmCountText)); }
    }

    public bool HasActive => _activeCount > 0;

    /// <summary>
    /// Hiển thị "99+" khi vượt 99.
    /// </summary>
    public string ActiveCountText => _activeCount > 99 ? "99+" : _activeCount.ToString();

    public string ActiveVmCountText => _activeVmCount > 99 ? "99+" : _activeVmCount.ToString();

    /// <summary>
    /// Bộ lọc loại run (tất cả / VM / thường).
    /// </summary>
    public OperationsFilter Filter
    {
        get => _filter;
        set
        {
            if (SetProperty(ref _filter, value))
            {
                OnPropertyChanged(nameof(IsAllSelected));
                OnPropertyChanged(nameof(IsVmSelected));
                OnPropertyChanged(nameof(IsRegularSelected));
                ApplyFilter();
            }
        }
    }

    public bool IsAllSelected
    {
        get => Filter == OperationsFilter.All;
        set { if (value) Filter = OperationsFilter.All; }
    }

    public bool IsVmSelected
    {
        get => Filter == OperationsFilter.Vm;
        set { if (value) Filter = OperationsFilter.Vm; }
    }

    public bool IsRegularSelected
    {
        get => Filter == OperationsFilter.Regular;
        set { if (value) Filter = OperationsFilter.Regular; }
    }

    public bool IsEmpty => Items.Count == 0;

    // Điều khiển run yêu cầu quyền Jobs.RunNow.
    public bool CanControl => _currentUser.HasPermission("Jobs.RunNow");
    public bool CannotControl => !CanControl;

    public async Task RefreshAsync()
    {
        // Guards against overlap when a tick arrives while the previous fetch is still awaiting; a
        // skipped call is not queued. All callers run on the UI thread, so a plain bool is enough.
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        try
        {
            // The store read runs off the UI thread, and the await resumes on the dispatcher, so
            // Apply touches Items on the UI thread.
            var snapshots = await Task.Run(() => _store.GetRecent(FinishedWindow));
            Apply(snapshots);
        }
        catch
        {
            // luồng refresh chạy nền; bỏ qua lỗi tạm
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void Apply(IReadOnlyList<RunSnapshot> snapshots)
    {
        // Dismissed runs stay excluded for the life of this object, because _dismissed is never
        // cleared.
        var visible = snapshots.Where(s => !_dismissed.Contains(s.RunId)).ToList();

        var previous = _all.ToList();
        _all.Clear();
        foreach (var snapshot in visible)
        {
            // Existing instances are reused so bound rows keep their object, and runs the filter
            // hides keep theirs through the previous pass's list.
            var existing = Items.FirstOrDefault(i => i.RunId == snapshot.RunId)
                          ?? previous.FirstOrDefault(i => i.RunId == snapshot.RunId);
            if (existing == null)
            {
                existing = new RunItemViewModel(snapshot, _store, () => CanControl, Dismiss);
            }
            else
            {
                existing.Update(snapshot);
            }

            _all.Add(existing);
        }

        ApplyFilter();

        // Counters cover all runs, not just the filtered Items.
        ActiveCount = _all.Count(s => s.IsActive);
        ActiveVmCount = _all.Count(s => s.IsVm && s.IsActive);
        // CanControl is computed, so it is re-raised each pass in case the user's permissions
        // changed.
        OnPropertyChanged(nameof(CanControl));
        OnPropertyChanged(nameof(CannotControl));
        OnPropertyChanged(nameof(ActiveVmCountText));
        RunsRefreshed?.Invoke();
    }

    /// <summary>
    /// Đồng bộ <see cref="Items"/> theo <see cref="Filter"/>, giữ thứ tự của danh sách run.
    /// </summary>
    private void ApplyFilter()
    {
        var filtered = Filter switch
        {
            OperationsFilter.Vm => _all.Where(i => i.IsVm).ToList(),
            OperationsFilter.Regular => _all.Where(i => !i.IsVm).ToList(),
            _ => _all.ToList()
        };

        // Removals come first so the indexes below only count items that stay.
        foreach (var item in Items.Where(i => filtered.All(x => x.RunId != i.RunId)).ToList())
        {
            Items.Remove(item);
        }

        for (int i = 0; i < filtered.Count; i++)
        {
            var item = filtered[i];
            if (!Items.Contains(item))
            {
                // Clamped so the insert index never exceeds the count: with 2 items and i = 4, the
                // item goes in at 2.
                Items.Insert(Math.Min(i, Items.Count), item);
            }
            else
            {
                var current = Items.IndexOf(item);
                // An item is moved only when the target index exists in the current list.
                if (current != i && i < Items.Count)
                {
                    Items.Move(current, i);
                }
            }
        }

        OnPropertyChanged(nameof(IsEmpty));
    }

    private void Dismiss(RunItemViewModel item)
    {
        // The RunId is remembered so later refreshes keep this run hidden even while the store
        // still returns it.
        _dismissed.Add(item.RunId);
        _all.Remove(item);
        Items.Remove(item);
        ActiveCount = _all.Count(s => s.IsActive);
        ActiveVmCount = _all.Count(s => s.IsVm && s.IsActive);
        OnPropertyChanged(nameof(IsEmpty));
    }
}
