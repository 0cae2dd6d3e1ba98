/*
 * Turns stored backup-run records into grid rows, summary counts and licence-usage bars for a WPF
 * history screen. HistoryItemViewModel wraps one BackupHistory and derives display text, status
 * kinds ("ok", "fail", "none", "info") and detail fields from it on every read.
 * HistoryViewModel.RefreshAsync loads the latest 300 records from HistoryStore, rebuilds Items,
 * recomputes totals and today/month usage, reads per-day and per-month caps from LicenseService,
 * and finally calls ApplyFilter. The default collection view over Items is filtered by Matches
 * using StatusFilter and SearchText, and changing either one re-runs ApplyFilter.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using BackupManager.Core.Localization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using BackupManager.Core.History;
using BackupManager.Core.Licensing;
using BackupManager.Core.Models;
using BackupManager.WPF.Common;

namespace BackupManager.WPF.ViewModels;

/// <summary>سطر تاریخچه: عملکرد یک بار اجرای بکاپ. پخش‌شده روی مدل.</summary>
public sealed class HistoryItemViewModel
{
    /// <summary>رکورد خام تاریخچه (برای نمای «جزئیات عملکرد»).</summary>
    public BackupHistory Model { get; }

    /// <summary>
    /// Every property below is computed from Model on each read and nothing is cached, so a row
    /// reflects the record as it is when bound.
    /// </summary>
    public HistoryItemViewModel(BackupHistory model) => Model = model;

    /// <summary>
    /// A null, empty or whitespace-only name shows an em dash instead of an empty cell.
    /// </summary>
    public string JobName => string.IsNullOrWhiteSpace(Model.JobName) ? "—" : DisplayFormat.Bidi(Model.JobName);
    public string DatabaseName => string.IsNullOrWhiteSpace(Model.DatabaseName) ? "—" : DisplayFormat.Bidi(Model.DatabaseName);
    public bool Success => Model.Success;

    // تاریخ و زمان به‌صورت جدا (مطابقت با ستون‌های جدول تاریخچه)
    public string DateText => DisplayFormat.Date(Model.StartTime);
    public string TimeText => DisplayFormat.Time(Model.StartTime, false);
    public string DurationText => DisplayFormat.Duration(Model.Duration);
    public string SizeText => DisplayFormat.Size(Model.FileSize);

    // مهر ردیف: وضعیت نهایی
    public string StatusText => Loc.T(Model.Success ? "common.success" : "common.failure");
    // نماد آپلود ردیف: ok / fail / none
    public string UploadKind => !Model.Uploaded ? "none" : (Model.UploadSuccess ? "ok" : "fail");
    /// <summary>
    /// Maps UploadKind to one of three localized labels. Any value other than "ok" or "fail", which
    /// here can only be "none", gets the no-upload label.
    /// </summary>
    public string UploadText => UploadKind switch
    {
        "ok" => Loc.T("hist.upload_ok"),
        "fail" => Loc.T("hist.upload_failed"),
        _ => Loc.T("hist.upload_none")
    };

    /// <summary>خلاصه خطا برای ردیفی که خطا دارد (خط اول، کوتاه). در موفقیت خالی.</summary>
    public string ErrorSummary
    {
        get
        {
            // Successful runs, and failed runs with a blank message, yield an empty summary, which
            // makes HasError false.
            if (Model.Success || string.IsNullOrWhiteSpace(Model.Message)) return "";
            // Carriage returns are removed before splitting on line feeds, so Windows line endings
            // leave no stray "\r". For example, "\r\nTimeout expired\r\nat X" becomes "Timeout
            // expired".
            var first = Model.Message.Replace("\r", "").Split('\n',
                StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";
            // A first line longer than 160 characters is cut to 160 and an ellipsis is added. A
            // 200-character line therefore comes out as 161 characters.
            return DisplayFormat.Bidi(first.Length <= 160 ? first : first[..160] + "…");
        }
    }
    /// <summary>
    /// Recomputes ErrorSummary, including the split and trim, on every access.
    /// </summary>
    public bool HasError => ErrorSummary.Length > 0;

    public string Kind => Model.Success ? "ok" : "fail";

    // ── فیلدهای جزئیات (دیالوگ «جزئیات عملکرد») ───────────────────
    public string StartFullText => DisplayFormat.DateTimeText(Model.StartTime, true); // تاریخ و زمان کامل
    public string EndFullText => DisplayFormat.DateTimeText(Model.EndTime, true);
    public string CompressionKind => Model.CompressionSuccess ? "ok" : "fail";
    public string CompressionText => Loc.T(Model.CompressionSuccess ? "common.success" : "common.failure");
    /// <summary>
    /// "info" is returned only when the retention step deleted at least one file. Otherwise the
    /// kind is "none" and the text is the nothing-deleted label.
    /// </summary>
    public string RetentionKind => Model.RetentionDeletedFiles > 0 ? "info" : "none";
    public string RetentionText => Model.RetentionDeletedFiles > 0
        ? Loc.F("hist.retention_deleted",
                DisplayFormat.Digits(Model.RetentionDeletedFiles.ToString()),
                DisplayFormat.Size(Model.RetentionFreedBytes))
        : Loc.T("hist.retention_none");
    public string ErrorStageText => string.IsNullOrWhiteSpace(Model.ErrorStage) ? "—" : Model.ErrorStage;
    public string FilePathText => Model.FilePath ?? "";
    public bool HasFilePath => !string.IsNullOrWhiteSpace(Model.FilePath);
    public string FullMessage => Model.Message ?? "";
    /// <summary>
    /// Text direction follows the message's first characters: messages that start with Latin text
    /// lay out left-to-right, and all others right-to-left.
    /// </summary>
    public System.Windows.FlowDirection FullMessageFlow =>
        DisplayFormat.StartsWithLatin(Model.Message)
            ? System.Windows.FlowDirection.LeftToRight
            : System.Windows.FlowDirection.RightToLeft;
    public bool HasMessage => !string.IsNullOrWhiteSpace(Model.Message);

    /// <summary>کلید جست‌وجو: نام کار، نام پایگاه داده، پیام و مسیر فایل.</summary>
    public string SearchKey => $"{Model.JobName} {Model.DatabaseName} {Model.Message} {Model.FilePath}";
}

public class HistoryViewModel : ViewModelBase
{
    private readonly HistoryStore _historyStore;
    private readonly LicenseService _licenseService;
    private bool _isLoading;
    private int _totalCount, _successCount, _failedCount;
    private int _dailyUsed, _monthlyUsed, _dailyMax, _monthlyMax;
    private string _searchText = "";
    private string _statusFilter = "all";
    private string _totalSizeText = "—";
    private string _shownText = "";

    /// <summary>
    /// Items is the source collection that RefreshAsync clears and refills. The UI filters through
    /// View, not Items directly.
    /// </summary>
    public ObservableCollection<HistoryItemViewModel> Items { get; } = new();
    public ICollectionView View { get; }

    public HistoryViewModel(HistoryStore historyStore, LicenseService licenseService)
    {
        _historyStore = historyStore;
        _licenseService = licenseService;

        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        // A null or non-string command parameter resets the filter to "all".
        SetFilterCommand = new RelayCommand(p => StatusFilter = p as string ?? "all");

        // View is the shared default view for Items, so any other binding to Items sees the same
        // filter.
        View = CollectionViewSource.GetDefaultView(Items);
        View.Filter = Matches;
    }

    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }

    public string SearchText
    {
        get => _searchText;
        // ApplyFilter runs only when SetProperty reports a real change, so assigning the same text
        // does not refresh the view.
        set { if (SetProperty(ref _searchText, value)) ApplyFilter(); }
    }
    /// <summary>all / success / failed</summary>
    public string StatusFilter
    {
        get => _statusFilter;
        set { if (SetProperty(ref _statusFilter, value)) ApplyFilter(); }
    }

    public int TotalCount { get => _totalCount; private set => SetProperty(ref _totalCount, value); }
    public int SuccessCount { get => _successCount; private set => SetProperty(ref _successCount, value); }
    public int FailedCount { get => _failedCount; private set => SetProperty(ref _failedCount, value); }
    public string TotalSizeText { get => _totalSizeText; private set => SetProperty(ref _totalSizeText, value); }
    public string ShownText { get => _shownText; private set => SetProperty(ref _shownText, value); }

    // متن‌های آماده نمایش با ارقام فارسی.
    public string TotalCountText => DisplayFormat.Digits(TotalCount.ToString());
    public string SuccessCountText => DisplayFormat.Digits(SuccessCount.ToString());
    public string FailedCountText => DisplayFormat.Digits(FailedCount.ToString());

    public bool IsEmpty => Items.Count == 0;        // تاریخچه کلاً خالی است
    /// <summary>
    /// True only when history has rows but the current filter hides all of them. This distinguishes
    /// "no matches" from IsEmpty.
    /// </summary>
    public bool NoMatches => Items.Count > 0 && !View.Cast<object>().Any(); // نتیجهٔ فیلتر خالی

    /// <summary>مصرف امروز/این ماه نسبت به سقف لایسنس.</summary>
    public int DailyUsed { get => _dailyUsed; set { SetProperty(ref _dailyUsed, value); OnPropertyChanged(nameof(DailyText)); OnPropertyChanged(nameof(DailyPercent)); } }
    public int MonthlyUsed { get => _monthlyUsed; set { SetProperty(ref _monthlyUsed, value); OnPropertyChanged(nameof(MonthlyText)); OnPropertyChanged(nameof(MonthlyPercent)); } }
    public int DailyMax
    {
        get => _dailyMax;
        set { SetProperty(ref _dailyMax, value); OnPropertyChanged(nameof(DailyText)); OnPropertyChanged(nameof(DailyPercent)); OnPropertyChanged(nameof(HasDailyLimit)); OnPropertyChanged(nameof(HasAnyLimit)); OnPropertyChanged(nameof(DailyMaximum)); }
    }
    public int MonthlyMax
    {
        get => _monthlyMax;
        set { SetProperty(ref _monthlyMax, value); OnPropertyChanged(nameof(MonthlyText)); OnPropertyChanged(nameof(MonthlyPercent)); OnPropertyChanged(nameof(HasMonthlyLimit)); OnPropertyChanged(nameof(MonthlyMaximum)); OnPropertyChanged(nameof(HasAnyLimit)); }
    }
    /// <summary>سقف امروز/ماه توسط مجوز تعیین شده یا نشده (صفر یا منفی = نامشخص/نامحدود).</summary>
    public bool HasDailyLimit => DailyMax > 0;
    public bool HasMonthlyLimit => MonthlyMax > 0;
    /// <summary>حداقل یک سقف (امروز یا ماه) تعیین شده است.</summary>
    public bool HasAnyLimit => HasDailyLimit || HasMonthlyLimit;

    /// <summary>مقدار بیشینهٔ نوار برای بایندینگ (Maximum فقط double می‌پذیرد).
    /// اگر سقفی تعیین نشده، 1.</summary>
    public double DailyMaximum => HasDailyLimit ? DailyMax : 1;
    public double MonthlyMaximum => HasMonthlyLimit ? MonthlyMax : 1;

    /// <summary>
    /// Clamped to the 0–100 range. For example, 7 runs against a cap of 5 gives 140, shown as 100,
    /// and 3 against 10 gives 30.
    /// </summary>
    public double DailyPercent => HasDailyLimit ? Math.Clamp(DailyUsed * 100.0 / DailyMax, 0, 100) : 0;
    public double MonthlyPercent => HasMonthlyLimit ? Math.Clamp(MonthlyUsed * 100.0 / MonthlyMax, 0, 100) : 0;
    /// <summary>
    /// When there is no cap, the fixed no-limit wording replaces the maximum.
    /// </summary>
    public string DailyText => DisplayFormat.Digits(DailyUsed.ToString()) + " از " + (HasDailyLimit ? DisplayFormat.Digits(DailyMax.ToString()) : "نامحدود");
    public string MonthlyText => DisplayFormat.Digits(MonthlyUsed.ToString()) + " از " + (HasMonthlyLimit ? DisplayFormat.Digits(MonthlyMax.ToString()) : "نامحدود");

    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand SetFilterCommand { get; }

    /// <summary>
    /// Does all of its work synchronously on the calling thread and returns an already-completed
    /// task.
    /// </summary>
    public Task RefreshAsync()
    {
        IsLoading = true;
        try
        {
            // Counts, total size and usage figures cover only these loaded records.
            var latest = _historyStore.GetLatest(300);
            Items.Clear();
            foreach (var h in latest) Items.Add(new HistoryItemViewModel(h));

            TotalCount = Items.Count;
            SuccessCount = Items.Count(i => i.Success);
            FailedCount = TotalCount - SuccessCount;
            // Only successful runs contribute to the total size.
            TotalSizeText = DisplayFormat.Size(Items.Where(i => i.Success).Sum(i => i.Model.FileSize));

            // مصرف امروز/این ماه از خود فهرست (بکاپ امروز و از اول ماه جاری)
            var today = DateTime.Today;
            var monthStart = new DateTime(today.Year, today.Month, 1);
            // Today's usage compares calendar dates only, while monthly usage counts runs starting
            // on or after the first day of the current month.
            DailyUsed = Items.Count(i => i.Model.StartTime.Date == today);
            MonthlyUsed = Items.Count(i => i.Model.StartTime >= monthStart);

            try
            {
                var st = _licenseService.GetStatus();
                // A status with no License, or any exception thrown by GetStatus, leaves both caps
                // at -1, which the view treats as no limit.
                DailyMax = st.License?.MaxJobRunsPerDay ?? -1;
                MonthlyMax = st.License?.MaxJobRunsPerMonth ?? -1;
            }
            catch { DailyMax = -1; MonthlyMax = -1; }

            // The count texts are raised here because the count setters do not notify them.
            OnPropertyChanged(nameof(TotalCountText));
            OnPropertyChanged(nameof(SuccessCountText));
            OnPropertyChanged(nameof(FailedCountText));
            // Runs last, so the shown count and the empty flags use the rebuilt Items and the new
            // TotalCount.
            ApplyFilter();
            return Task.CompletedTask;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Anything that is not a history row is rejected. "success" hides failures, "failed" hides
    /// successes, and any other filter value lets every status through.
    /// </summary>
    private bool Matches(object o)
    {
        if (o is not HistoryItemViewModel i) return false;
        if (_statusFilter == "success" && !i.Success) return false;
        if (_statusFilter == "failed" && i.Success) return false;
        var q = _searchText.Trim();
        // The query is trimmed and matched case-insensitively in the current culture. A blank
        // query matches every row.
        return q.Length == 0 || i.SearchKey.Contains(q, StringComparison.CurrentCultureIgnoreCase);
    }

    private void ApplyFilter()
    {
        View.Refresh();
        // The count is taken after Refresh so it reflects the filter just applied.
        var shown = View.Cast<object>().Count();
        ShownText = Loc.F("hist.showing", DisplayFormat.Digits(shown.ToString()), DisplayFormat.Digits(TotalCount.ToString()));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(NoMatches));
    }
}
