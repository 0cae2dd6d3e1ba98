/*
 * Backs the settings window: it edits a working copy of the application settings that it reads
 * from the settings service, and its bindable properties write straight into that copy and raise
 * change notifications. A snapshot taken at load and after each save serves as the baseline. Save
 * compares the baseline with the working copy to build a confirmation list, checks destination
 * limits against the license, and saves strictly. After a successful save it applies logging,
 * autostart and the server password backup. The central bot configuration loads in the background
 * and is applied on the UI dispatcher. Storage-target and close-behavior changes made elsewhere
 * flow into both the working copy and the baseline, and the close behavior itself is persisted as
 * soon as it is picked.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Licensing;
using BackupManager.Core.Localization;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Users;
using BackupManager.Core.Notifications;
using BackupManager.Core.Panel;
using BackupManager.WPF.Common;
using BackupManager.WPF.Services;

namespace BackupManager.WPF.ViewModels;

public class SettingsViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly UserService _userService;
    private readonly CurrentUserContext _currentUserContext;
    private readonly PanelApiClient _panelApiClient;
    private readonly BackupManager.Core.Licensing.LicenseService _licenseService;
    private readonly BackupManager.Core.History.HistoryStore _historyStore;
    private readonly CloseBehaviorService _closeBehaviorService;
    private readonly NotificationConfigService _notificationConfigService;
    /// <summary>
    /// Stays null until the background load in the constructor or a manual refresh finishes; while
    /// null, CenterCode and CenterName fall back to local settings and BotStatusText shows the
    /// "none" state.
    /// </summary>
    private NotificationBotConfig? _botConfig;
    /// <summary>
    /// Working copy taken from the settings service. Every bindable property mutates it in place,
    /// and nothing reaches storage until Save, except the close behavior.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// Snapshot of the settings as last loaded or saved. Save diffs it against _settings, and the
    /// reload handlers patch it so that outside changes are not listed as user edits.
    /// </summary>
    private AppSettings _baseline = null!;
    private string _selectedTab = "general";
    private string _statusMessage = null!;
    private bool _panelTestSucceeded;
    private string _searchText = "";
    /// <summary>
    /// Last rendered report image, reused by ReportImagePreview while _previewCacheKey still
    /// matches; cleared whenever the image-mode switch changes.
    /// </summary>
    private BitmapSource? _previewCache;
    private string _previewCacheKey = "";
    /// <summary>
    /// Set only after a recovery code was sent successfully; ShowPasswordAsync refuses to verify a
    /// code before that.
    /// </summary>
    private bool _recoveryRequested;

    /// <summary>
    /// Fixed set of choices offered for LogLevel.
    /// </summary>
    public string[] LogLevels { get; } = { "Debug", "Info", "Warning", "Error" };

    public SettingsViewModel(ISettingsService settingsService, UserService userService, CurrentUserContext currentUserContext,
        PanelApiClient panelApiClient, BackupManager.Core.Licensing.LicenseService licenseService, BackupManager.Core.History.HistoryStore historyStore,
        StorageTargetSettingsService storageTargets, CloseBehaviorService closeBehavior, NotificationConfigService notificationConfigService)
    {
        _settingsService = settingsService;
        _userService = userService;
        _currentUserContext = currentUserContext;
        _panelApiClient = panelApiClient;
        _licenseService = licenseService;
        _historyStore = historyStore;
        _settings = settingsService.Get();
        // When the master switch was off, each channel is switched off first, so forcing the
        // master switch on below cannot revive channels that were silent before.
        if (!_settings.Notifications.Enabled)
        {
            _settings.Notifications.Bale.Enabled = false;
            _settings.Notifications.Telegram.Enabled = false;
            _settings.Notifications.Webhook.Enabled = false;
            _settings.Notifications.Email.Enabled = false;
        }
        // ارسال گزارش از طریق ربات مرکزی همیشه روشن است؛ هر مقصد جداگانه فعال می‌شود.
        _settings.Notifications.Enabled = true;
        // The baseline is taken after the normalization above, so those forced flags never show up
        // as pending changes in Save's confirmation list.
        _baseline = SettingsChangeReview.Snapshot(_settings);
        _notificationConfigService = notificationConfigService;
        _botConfig = null;
        // Loads the bot config on a pool thread so construction does not block. The field and its
        // dependent notifications are then set on the UI dispatcher. With no running WPF
        // application, only the field is assigned.
        _ = Task.Run(async () =>
        {
            var cfg = notificationConfigService.Load();
            var app = Application.Current;
            if (app == null) { _botConfig = cfg; return; }
            await app.Dispatcher.InvokeAsync(() =>
            {
                _botConfig = cfg;
                OnPropertyChanged(nameof(CenterCode));
                OnPropertyChanged(nameof(CenterName));
                OnPropertyChanged(nameof(BotStatusText));
                OnPropertyChanged(nameof(BotUsernameText));
                OnPropertyChanged(nameof(HasBotUsername));
                OnPropertyChanged(nameof(BotReady));
                RaiseAllPreviewsChanged();
            });
        });
        // Destinations and close behavior can change outside this window; these handlers pull the
        // new values into both the working copy and the baseline.
        storageTargets.Changed += ReloadStorageTargets;
        _closeBehaviorService = closeBehavior;
        closeBehavior.Changed += ReloadCloseBehavior;

        // The predicate disables the button without the edit permission, and Save checks it again
        // itself.
        SaveCommand = new RelayCommand(Save, _ => CanEdit);
        // The command parameter must be a string; any other type throws on the cast.
        SelectTabCommand = new RelayCommand(t => SelectedTab = (string)t!);
        SelectTemplateTargetCommand = new RelayCommand(t => SelectedTemplateTarget = (string)t!);
        ResetTemplateCommand = new RelayCommand(ResetTemplate);
        // درخواست افزودن شورت‌کد به ویرایشگر قالب (View رسیدگی می‌کند)
        InsertPlaceholderCommand = new RelayCommand(token => InsertPlaceholderRequested?.Invoke(this, (string)token!));
        // These async commands report progress and results through StatusMessage or their own
        // result properties, not through return values.
        TestPanelConnectionCommand = new RelayCommand(async _ => await TestPanelConnectionAsync());
        RefreshBotConfigCommand = new RelayCommand(async _ => await RefreshBotConfigAsync());
        RequestPasswordRecoveryCommand = new RelayCommand(async _ => await RequestPasswordRecoveryAsync());
        ShowPasswordCommand = new RelayCommand(async _ => await ShowPasswordAsync());
        // کارت‌های صفحه مقصدها به زیرتب‌ها (FTP/اشتراک/ابر) هدایت می‌کنند
        SelectDestCommand = new RelayCommand(p => { DestTab = (string)p!; });
    }

    /// <summary>
    /// Re-reads the stored settings but copies only the FTP, share, private cloud and Google Drive
    /// sections, so unsaved edits in other sections survive. The baseline gets clones, so later
    /// edits to _settings cannot also change the baseline objects. Only the FTP and share
    /// properties are raised because they are the ones bound here.
    /// </summary>
    private void ReloadStorageTargets()
    {
        var latest = _settingsService.Get();
        _settings.Ftp = latest.Ftp;
        _settings.Share = latest.Share;
        _settings.PrivateCloud = latest.PrivateCloud;
        _settings.GoogleDrive = latest.GoogleDrive;
        _baseline.Ftp = SettingsChangeReview.Clone(_settings.Ftp);
        _baseline.Share = SettingsChangeReview.Clone(_settings.Share);
        _baseline.PrivateCloud = SettingsChangeReview.Clone(_settings.PrivateCloud);
        _baseline.GoogleDrive = SettingsChangeReview.Clone(_settings.GoogleDrive);
        foreach (var property in new[]
        {
            nameof(FtpEnabled), nameof(FtpUseSftp), nameof(FtpHost), nameof(FtpPort), nameof(FtpUsername),
            nameof(FtpPassword), nameof(FtpUseSsl), nameof(FtpRemotePath), nameof(ShareEnabled),
            nameof(SharePath), nameof(ShareUsername), nameof(SharePassword)
        }) OnPropertyChanged(property);
    }

    /// <summary>
    /// Takes the externally stored close behavior into both copies; it is a string, so sharing the
    /// value between them is enough.
    /// </summary>
    private void ReloadCloseBehavior()
    {
        _settings.CloseBehavior = _closeBehaviorService.Get();
        _baseline.CloseBehavior = _settings.CloseBehavior;
        OnPropertyChanged(nameof(CloseBehaviorAsk));
        OnPropertyChanged(nameof(CloseBehaviorTray));
        OnPropertyChanged(nameof(CloseBehaviorExit));
    }

    /// <summary>
    /// Evaluated on every read, so a permission change takes effect the next time the command is
    /// re-queried.
    /// </summary>
    public bool CanEdit => _currentUserContext.HasPermission("Settings.Edit");

    // درخواست افزودن شورت‌کد به ویرایشگر قالب (View به کنترل‌ها دسترسی دارد)
    public event EventHandler<string>? InsertPlaceholderRequested;

    public string SelectedTab
    {
        get => _selectedTab;
        // The preview getter returns null outside the templates tab, so entering that tab must
        // raise it to get an image rendered.
        set { if (SetProperty(ref _selectedTab, value) && string.Equals(value, "templates", StringComparison.Ordinal)) OnPropertyChanged(nameof(ReportImagePreview)); }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            SetProperty(ref _statusMessage, value);
            // The error flag comes from a keyword scan of the text: any of three Persian failure
            // words, or "failed" in any case. For example, a saved_failed message counts as an
            // error. It is recomputed and raised even when the message text is unchanged.
            StatusIsError = value != null && (value.Contains("ناموفق", StringComparison.Ordinal) || value.Contains("خطا", StringComparison.Ordinal) ||
                value.Contains("نشده", StringComparison.Ordinal) || value.Contains("failed", StringComparison.OrdinalIgnoreCase));
            OnPropertyChanged(nameof(StatusIsError));
        }
    }

    public bool StatusIsError { get; private set; }

    // جستجوی سراسری تنظیمات — فیلتر دسته‌بندی‌های ناوبری
    public string SearchText { get => _searchText; set { SetProperty(ref _searchText, value); RaiseNavVisibility(); } }

    // زیرتب تنظیمات مقصدها؛ انتخاب آن به بخش «مقصدها» می‌رود
    private string _destTab = "ftp";
    /// <summary>
    /// Every set also switches the main tab to destinations, even if the sub-tab value is
    /// unchanged, so a card click always lands on that page.
    /// </summary>
    public string DestTab
    {
        get => _destTab;
        set { SetProperty(ref _destTab, value); SelectedTab = "destinations"; }
    }

    public RelayCommand SelectDestCommand { get; }

    /// <summary>
    /// Raised on each keystroke in the search box, because every visibility property depends on the
    /// search text.
    /// </summary>
    private void RaiseNavVisibility()
    {
        OnPropertyChanged(nameof(GeneralNavVisible));
        OnPropertyChanged(nameof(CompressionNavVisible));
        OnPropertyChanged(nameof(FtpNavVisible));
        OnPropertyChanged(nameof(ShareNavVisible));
        OnPropertyChanged(nameof(CloudNavVisible));
        OnPropertyChanged(nameof(NotificationsNavVisible));
        OnPropertyChanged(nameof(TemplatesNavVisible));
        OnPropertyChanged(nameof(SecurityNavVisible));
        OnPropertyChanged(nameof(LoggingNavVisible));
        OnPropertyChanged(nameof(ServiceNavVisible));
        OnPropertyChanged(nameof(PanelNavVisible));
        OnPropertyChanged(nameof(IsSearching));
    }
    public bool IsSearching => !string.IsNullOrWhiteSpace(_searchText);
    /// <summary>
    /// With a blank query every section is shown. Otherwise the trimmed query is matched
    /// case-insensitively as a substring of the keyword title, the tab key, or the localized
    /// "settings."+tab title. For example, "zip" shows compression through its keywords, and "ftp"
    /// matches both the title and the key of the FTP section.
    /// </summary>
    private bool NavMatch(string title, string tab)
    {
        if (string.IsNullOrWhiteSpace(_searchText)) return true;
        var q = _searchText.Trim();
        return title.Contains(q, StringComparison.OrdinalIgnoreCase) || tab.Contains(q, StringComparison.OrdinalIgnoreCase)
            || Loc.T("settings." + tab).Contains(q, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Each title string carries keywords in Persian and English, so a search in either language
    /// finds the section.
    /// </summary>
    public Visibility GeneralNavVisible => NavMatch("عمومی", "general") ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CompressionNavVisible => NavMatch("فشرده‌سازی compression zip 7z", "compression") ? Visibility.Visible : Visibility.Collapsed;
    public Visibility FtpNavVisible => NavMatch("FTP SFTP آپلود ftp", "ftp") ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ShareNavVisible => NavMatch("Share شبکه share", "share") ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CloudNavVisible => NavMatch("ابر cloud پارس پک", "companycloud") ? Visibility.Visible : Visibility.Collapsed;
    public Visibility NotificationsNavVisible => NavMatch("اعلان بله ایمیل تلگرام وب‌هوک email telegram webhook", "notifications") ? Visibility.Visible : Visibility.Collapsed;
    public Visibility TemplatesNavVisible => NavMatch("قالب پیام template", "templates") ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SecurityNavVisible => NavMatch("امنیت رمزنگاری رمز encryption password", "security") ? Visibility.Visible : Visibility.Collapsed;
    public Visibility LoggingNavVisible => NavMatch("لاگ log", "logging") ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ServiceNavVisible => NavMatch("سرویس service ویندوز", "service") ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PanelNavVisible => NavMatch("پنل مدیریت panel", "panelapi") ? Visibility.Visible : Visibility.Collapsed;

    public RelayCommand SaveCommand { get; }
    public RelayCommand SelectTabCommand { get; }

    // --- تنظیمات عمومی ---
    public string ApplicationName { get => _settings.ApplicationName; set { _settings.ApplicationName = value; OnPropertyChanged(nameof(ApplicationName)); } }
    public string BackupPath { get => _settings.BackupPath; set { _settings.BackupPath = value; OnPropertyChanged(nameof(BackupPath)); } }
    public string TempPath { get => _settings.TempPath; set { _settings.TempPath = value; OnPropertyChanged(nameof(TempPath)); } }
    // کد/نام مرکز از پیکربندی ربات مرکزی؛ در نبود آن از تنظیمات محلی (فقط نمایش)
    public string CenterCode => (string.IsNullOrWhiteSpace(_botConfig?.CenterCode) ? _settings.CenterCode : _botConfig!.CenterCode);
    public string CenterName => (string.IsNullOrWhiteSpace(_botConfig?.CenterName) ? _settings.CenterName : _botConfig!.CenterName);
    /// <summary>
    /// The four text previews embed the center code and name, so they are raised whenever the bot
    /// config changes.
    /// </summary>
    private void RaiseAllPreviewsChanged() { OnPropertyChanged(nameof(BackupSuccessPreview)); OnPropertyChanged(nameof(BackupFailedPreview)); OnPropertyChanged(nameof(UploadSuccessPreview)); OnPropertyChanged(nameof(UploadFailedPreview)); }
    public int SchedulerIntervalMinutes { get => _settings.SchedulerIntervalMinutes; set { _settings.SchedulerIntervalMinutes = value; OnPropertyChanged(nameof(SchedulerIntervalMinutes)); } }
    public int MaxConcurrentJobs { get => _settings.MaxConcurrentJobs; set { _settings.MaxConcurrentJobs = value; OnPropertyChanged(nameof(MaxConcurrentJobs)); } }

    // --- فشرده‌سازی ---
    public bool CompressionEnabled { get => _settings.Compression.Enabled; set { _settings.Compression.Enabled = value; OnPropertyChanged(nameof(CompressionEnabled)); } }
    /// <summary>
    /// Zip is simply the negation of 7z, so any stored format other than "7z" reads as Zip. Setting
    /// Zip to true clears 7z, which raises both; setting it to false does nothing, so switching to
    /// 7z depends on the 7z option being set.
    /// </summary>
    public bool CompressionFormatZip { get => !CompressionFormat7z; set { if (value) CompressionFormat7z = false; } }
    public bool CompressionFormat7z { get => string.Equals(_settings.Compression.Format, "7z", StringComparison.OrdinalIgnoreCase); set { _settings.Compression.Format = value ? "7z" : "zip"; OnPropertyChanged(nameof(CompressionFormat7z)); OnPropertyChanged(nameof(CompressionFormatZip)); OnPropertyChanged(nameof(SevenZipMissingVisible)); } }
    // فرمت 7z انتخاب شده اما موتور 7z در دسترس نیست
    public bool SevenZipMissingVisible => CompressionFormat7z && !BackupManager.Core.Compression.SevenZipService.IsAvailable;
    public int CompressionLevel { get => _settings.Compression.Level; set { _settings.Compression.Level = value; OnPropertyChanged(nameof(CompressionLevel)); } }
    public bool CompressionPasswordProtected { get => _settings.Compression.PasswordProtected; set { _settings.Compression.PasswordProtected = value; OnPropertyChanged(nameof(CompressionPasswordProtected)); } }
    public string CompressionPassword { get => _settings.Compression.Password; set { _settings.Compression.Password = value; OnPropertyChanged(nameof(CompressionPassword)); } }

    // تقسیم خروجی به چند بخش
    public bool CompressionSplitEnabled { get => _settings.Compression.SplitEnabled; set { _settings.Compression.SplitEnabled = value; OnPropertyChanged(nameof(CompressionSplitEnabled)); } }
    /// <summary>
    /// Both split sizes are clamped to at least 1 MB, so entering 0 or -5 stores 1. The
    /// notification lets the binding read back the clamped value.
    /// </summary>
    public int CompressionSplitThresholdMb { get => _settings.Compression.SplitThresholdMb; set { _settings.Compression.SplitThresholdMb = Math.Max(1, value); OnPropertyChanged(nameof(CompressionSplitThresholdMb)); } }
    public int CompressionSplitPartSizeMb { get => _settings.Compression.SplitPartSizeMb; set { _settings.Compression.SplitPartSizeMb = Math.Max(1, value); OnPropertyChanged(nameof(CompressionSplitPartSizeMb)); } }

    // --- آدرس پنل مدیریت (نمایشی) ---
    public string PanelApiBaseUrl => _settings.PanelApi.BaseUrl;

    public RelayCommand TestPanelConnectionCommand { get; }

    private string _panelTestResult = "";
    public string PanelTestResult { get => _panelTestResult; private set { _panelTestResult = value; OnPropertyChanged(nameof(PanelTestResult)); OnPropertyChanged(nameof(HasPanelTestResult)); } }
    public bool HasPanelTestResult => !string.IsNullOrEmpty(PanelTestResult);
    public bool PanelTestSucceeded { get => _panelTestSucceeded; private set { _panelTestSucceeded = value; OnPropertyChanged(nameof(PanelTestSucceeded)); } }

    /// <summary>
    /// Shows the sending text and clears the success flag first, so an earlier success is not shown
    /// during the new attempt. The check-in uses the unsaved panel settings together with the
    /// license and history services.
    /// </summary>
    private async Task TestPanelConnectionAsync()
    {
        PanelTestResult = Loc.T("settings.sending");
        PanelTestSucceeded = false;
        var test = await _panelApiClient.CheckInWithResultAsync(_settings.PanelApi, _licenseService, _historyStore);
        PanelTestSucceeded = test.Success;
        PanelTestResult = test.Message;
    }

    // --- FTP ---
    public bool FtpEnabled { get => _settings.Ftp.Enabled; set { _settings.Ftp.Enabled = value; OnPropertyChanged(nameof(FtpEnabled)); } }
    public bool FtpUseSftp { get => _settings.Ftp.UseSftp; set { _settings.Ftp.UseSftp = value; OnPropertyChanged(nameof(FtpUseSftp)); } }
    public string FtpHost { get => _settings.Ftp.Host; set { _settings.Ftp.Host = value; OnPropertyChanged(nameof(FtpHost)); } }
    public int FtpPort { get => _settings.Ftp.Port; set { _settings.Ftp.Port = value; OnPropertyChanged(nameof(FtpPort)); } }
    public string FtpUsername { get => _settings.Ftp.Username; set { _settings.Ftp.Username = value; OnPropertyChanged(nameof(FtpUsername)); } }
    public string FtpPassword { get => _settings.Ftp.Password; set { _settings.Ftp.Password = value; OnPropertyChanged(nameof(FtpPassword)); } }
    public bool FtpUseSsl { get => _settings.Ftp.UseSsl; set { _settings.Ftp.UseSsl = value; OnPropertyChanged(nameof(FtpUseSsl)); } }
    public string FtpRemotePath { get => _settings.Ftp.RemotePath; set { _settings.Ftp.RemotePath = value; OnPropertyChanged(nameof(FtpRemotePath)); } }

    // --- اشتراک شبکه ---
    public bool ShareEnabled { get => _settings.Share.Enabled; set { _settings.Share.Enabled = value; OnPropertyChanged(nameof(ShareEnabled)); } }

    // اجازه آپلود ابری طبق لایسنس
    public bool IsCloudUploadAllowedByLicense => _licenseService.GetStatus().License?.CloudUploadEnabled ?? false;
    public bool CompanyCloudUploadEnabled { get => _settings.CompanyCloudUpload.Enabled; set { _settings.CompanyCloudUpload.Enabled = value; OnPropertyChanged(nameof(CompanyCloudUploadEnabled)); } }
    public string SharePath { get => _settings.Share.Path; set { _settings.Share.Path = value; OnPropertyChanged(nameof(SharePath)); } }
    public string ShareUsername { get => _settings.Share.Username; set { _settings.Share.Username = value; OnPropertyChanged(nameof(ShareUsername)); } }
    public string SharePassword { get => _settings.Share.Password; set { _settings.Share.Password = value; OnPropertyChanged(nameof(SharePassword)); } }

    // --- Retry ---
    public bool UploadRetryEnabled { get => _settings.UploadRetry.Enabled; set { _settings.UploadRetry.Enabled = value; OnPropertyChanged(nameof(UploadRetryEnabled)); } }
    public int UploadRetryMaxAttempts { get => _settings.UploadRetry.MaxAttempts; set { _settings.UploadRetry.MaxAttempts = value; OnPropertyChanged(nameof(UploadRetryMaxAttempts)); } }
    public int UploadRetryDelaySeconds { get => _settings.UploadRetry.DelaySeconds; set { _settings.UploadRetry.DelaySeconds = value; OnPropertyChanged(nameof(UploadRetryDelaySeconds)); } }

    // --- هشدار ---
    public bool SendNotificationsAsImage { get => _settings.Notifications.SendAsImage; set { _settings.Notifications.SendAsImage = value; _previewCache = null; OnPropertyChanged(nameof(SendNotificationsAsImage)); OnPropertyChanged(nameof(ReportImagePreview)); } }

    // پیش‌نمایش تصویری گزارش برای قالب انتخاب‌شده؛ فقط در تب قالب‌ها
    public BitmapSource? ReportImagePreview
    {
        get
        {
            // Nothing is rendered unless image mode is on and the templates tab is open; in every
            // other case the result is null.
            if (!SendNotificationsAsImage || !string.Equals(_selectedTab, "templates", StringComparison.Ordinal)) return null;
            // The key covers every value passed to the image builder, so a change in target, code
            // or name causes a re-render.
            var key = $"{_selectedTemplateTarget}|{CenterCode}|{CenterName}";
            if (_previewCache != null && _previewCacheKey == key) return _previewCache;
            // "uploadFailed" and any unrecognized target both fall through to the failed-upload
            // image.
            var b = _selectedTemplateTarget switch
            {
                "backupSuccess" => ReportBuilder.PreviewBackupImage(true, CenterCode, CenterName),
                "backupFailed" => ReportBuilder.PreviewBackupImage(false, CenterCode, CenterName),
                "uploadSuccess" => ReportBuilder.PreviewUploadImage(true, CenterCode, CenterName),
                _ => ReportBuilder.PreviewUploadImage(false, CenterCode, CenterName)
            };
            // A null result is not reused: the cache check needs a non-null image, so the builder
            // runs again on the next read.
            if (b == null) { _previewCache = null; _previewCacheKey = key; return null; }
            var bi = new BitmapImage();
            using var ms = new MemoryStream(b);
            bi.BeginInit();
            // OnLoad makes EndInit read the whole stream, so the MemoryStream can be disposed when
            // the getter returns. Freezing makes the bitmap immutable and usable off the UI
            // thread.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = ms;
            bi.EndInit();
            bi.Freeze();
            _previewCache = bi; _previewCacheKey = key;
            return bi;
        }
    }

    public bool BaleEnabled { get => _settings.Notifications.Bale.Enabled; set { _settings.Notifications.Bale.Enabled = value; OnPropertyChanged(nameof(BaleEnabled)); } }

    // --- اطلاع‌رسانی ایمیل (SMTP) ---
    public bool EmailEnabled { get => _settings.Notifications.Email.Enabled; set { _settings.Notifications.Email.Enabled = value; OnPropertyChanged(nameof(EmailEnabled)); } }
    /// <summary>
    /// A null coming from the binding is stored as an empty string here and in the other text
    /// setters that use ??.
    /// </summary>
    public string EmailSmtpHost { get => _settings.Notifications.Email.SmtpHost; set { _settings.Notifications.Email.SmtpHost = value ?? ""; OnPropertyChanged(nameof(EmailSmtpHost)); } }
    public int EmailSmtpPort { get => _settings.Notifications.Email.SmtpPort; set { _settings.Notifications.Email.SmtpPort = value; OnPropertyChanged(nameof(EmailSmtpPort)); } }
    public bool EmailUseSsl { get => _settings.Notifications.Email.UseSsl; set { _settings.Notifications.Email.UseSsl = value; OnPropertyChanged(nameof(EmailUseSsl)); } }
    public string EmailUsername { get => _settings.Notifications.Email.Username; set { _settings.Notifications.Email.Username = value ?? ""; OnPropertyChanged(nameof(EmailUsername)); } }
    public string EmailPassword { get => _settings.Notifications.Email.Password; set { _settings.Notifications.Email.Password = value ?? ""; OnPropertyChanged(nameof(EmailPassword)); } }
    public string EmailFromAddress { get => _settings.Notifications.Email.FromAddress; set { _settings.Notifications.Email.FromAddress = value ?? ""; OnPropertyChanged(nameof(EmailFromAddress)); } }
    /// <summary>
    /// Stored as a list and shown joined with ", ". Input is split on commas, trimmed, and emptied
    /// of blank entries; for example " a, ,b " becomes [a, b] and reads back as "a, b".
    /// </summary>
    public string EmailToAddresses { get => string.Join(", ", _settings.Notifications.Email.ToAddresses); set { _settings.Notifications.Email.ToAddresses = (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(); OnPropertyChanged(nameof(EmailToAddresses)); } }

    public bool TelegramEnabled { get => _settings.Notifications.Telegram.Enabled; set { _settings.Notifications.Telegram.Enabled = value; OnPropertyChanged(nameof(TelegramEnabled)); } }
    public string TelegramBotToken { get => _settings.Notifications.Telegram.BotToken; set { _settings.Notifications.Telegram.BotToken = value ?? ""; OnPropertyChanged(nameof(TelegramBotToken)); } }
    /// <summary>
    /// Same comma parsing as the email recipients: " 1, ,2" becomes [1, 2].
    /// </summary>
    public string TelegramChatIds { get => string.Join(", ", _settings.Notifications.Telegram.ChatIds); set { _settings.Notifications.Telegram.ChatIds = (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(); OnPropertyChanged(nameof(TelegramChatIds)); } }

    public bool WebhookEnabled { get => _settings.Notifications.Webhook.Enabled; set { _settings.Notifications.Webhook.Enabled = value; OnPropertyChanged(nameof(WebhookEnabled)); } }
    public string WebhookUrl { get => _settings.Notifications.Webhook.Url; set { _settings.Notifications.Webhook.Url = value ?? ""; OnPropertyChanged(nameof(WebhookUrl)); } }

    // --- اعلان از طریق ربات مرکزی ---
    public RelayCommand RefreshBotConfigCommand { get; }
    public RelayCommand RequestPasswordRecoveryCommand { get; }
    public RelayCommand ShowPasswordCommand { get; }
    /// <summary>
    /// True only when a config has been loaded and it reports itself usable.
    /// </summary>
    public bool BotReady => _botConfig?.IsUsable == true;
    /// <summary>
    /// Three states: nothing loaded yet, loaded and usable, or loaded but not usable.
    /// </summary>
    public string BotStatusText => _botConfig is null
        ? Loc.T("settings.bot_status_none")
        : (_botConfig.IsUsable ? Loc.T("settings.bot_status_ready") : Loc.T("settings.bot_status_disabled"));
    public string BotUsernameText => string.IsNullOrWhiteSpace(_botConfig?.BotUsername)
        ? "" : Loc.F("settings.bot_open_hint", "@" + _botConfig!.BotUsername!.TrimStart('@'));
    public bool HasBotUsername => !string.IsNullOrEmpty(BotUsernameText);

    private string _botRefreshResult = "";
    public string BotRefreshResult { get => _botRefreshResult; private set { _botRefreshResult = value; OnPropertyChanged(nameof(BotRefreshResult)); OnPropertyChanged(nameof(HasBotRefreshResult)); } }
    public bool HasBotRefreshResult => !string.IsNullOrEmpty(BotRefreshResult);

    /// <summary>
    /// The refresh runs on a pool thread. The stored config is then reloaded whatever the outcome,
    /// so after a failed refresh the view still shows the last stored config, and the result text
    /// reports success or failure separately.
    /// </summary>
    private async Task RefreshBotConfigAsync()
    {
        BotRefreshResult = Loc.T("settings.sending");
        var ok = await Task.Run(() => _notificationConfigService.RefreshAsync(default));
        _botConfig = _notificationConfigService.Load();
        OnPropertyChanged(nameof(BotReady));
        OnPropertyChanged(nameof(BotStatusText));
        OnPropertyChanged(nameof(BotUsernameText));
        OnPropertyChanged(nameof(HasBotUsername));
        OnPropertyChanged(nameof(CenterCode));
        OnPropertyChanged(nameof(CenterName));
        RaiseAllPreviewsChanged();
        BotRefreshResult = ok ? Loc.T("settings.bot_refresh_ok") : Loc.T("settings.bot_refresh_failed");
    }
    /// <summary>
    /// Parsed like the other comma lists, but a null value is not replaced with "" first.
    /// </summary>
    public string BaleChatIds { get => string.Join(", ", _settings.Notifications.Bale.ChatIds); set { _settings.Notifications.Bale.ChatIds = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(); OnPropertyChanged(nameof(BaleChatIds)); } }

    // --- امنیت ---
    public bool EncryptEnabled { get => _settings.Security.EncryptEnabled; set { _settings.Security.EncryptEnabled = value; OnPropertyChanged(nameof(EncryptEnabled)); } }
    public string EncryptPassword { get => _settings.Security.Password; set { _settings.Security.Password = value ?? ""; OnPropertyChanged(nameof(EncryptPassword)); } }

    // بازیابی رمز رمزنگاری از طریق سرور: چون رمز فقط روی همین سیستم
    // ذخیره می‌شود، اگر سیستم عوض یا فرمت شود دسترسی به بکاپ‌های رمزدار قبلی از دست می‌رود،
    // مگر اینکه رمز قبلاً روی سرور پشتیبان گرفته شده باشد.
    private string _recoveryCode = "";
    /// <summary>
    /// Raises HasRecoveryCode too, so controls gated on an entered code update as the user types.
    /// </summary>
    public string RecoveryCode { get => _recoveryCode; set { SetProperty(ref _recoveryCode, value); OnPropertyChanged(nameof(HasRecoveryCode)); } }
    public bool HasRecoveryCode => !string.IsNullOrWhiteSpace(_recoveryCode);

    /// <summary>
    /// Needs an active license key. The key and this machine's hardware id are sent, and the server
    /// answers with the address the code went to, or null on failure. Only a non-null answer
    /// enables the show-password step.
    /// </summary>
    private async Task RequestPasswordRecoveryAsync()
    {
        var licenseKey = _licenseService.GetStatus().License?.LicenseKey;
        if (string.IsNullOrWhiteSpace(licenseKey)) { StatusMessage = "لایسنس فعال نیست؛ بازیابی رمز ممکن نیست."; return; }
        StatusMessage = "در حال ارسال کد بازیابی…";
        var email = await _panelApiClient.RequestBackupPasswordRecoveryAsync(licenseKey, _licenseService.CurrentHardwareId);
        if (email == null) { StatusMessage = "ارسال کد ناموفق بود. ایمیل حساب را چک کنید و اینترنت/سرور را بررسی کنید."; return; }
        _recoveryRequested = true;
        StatusMessage = $"کد بازیابی به {email} ارسال شد. کد را وارد و «نمایش رمز» را بزنید.";
    }

    /// <summary>
    /// Must follow a successful code request. The entered code is trimmed before checking, and a
    /// missing license key ends the method without a message.
    /// </summary>
    private async Task ShowPasswordAsync()
    {
        if (!_recoveryRequested) { StatusMessage = "اول «ارسال کد بازیابی» را بزنید."; return; }
        var licenseKey = _licenseService.GetStatus().License?.LicenseKey;
        if (string.IsNullOrWhiteSpace(licenseKey)) return;
        StatusMessage = "در حال بررسی کد…";
        var password = await _panelApiClient.VerifyBackupPasswordRecoveryAsync(licenseKey, _licenseService.CurrentHardwareId, RecoveryCode.Trim());
        if (password == null) { StatusMessage = "کد نامعتبر است یا منقضی شده. کد جدید درخواست کنید."; return; }
        // The recovered password goes into the working copy only, with encryption switched on; it
        // is not stored until the user saves.
        EncryptPassword = password;
        EncryptEnabled = true;
        StatusMessage = "رمز بازیابی شد و در فرم گذاشته شد. ذخیره کنید.";
        AppMessageBox.Show($"رمز رمزنگاری شما:\n{password}", "بازیابی رمز رمزنگاری", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // پشتیبان‌گیری از رمز رمزنگاری روی سرور، فقط برای همین سیستم (لایسنس+سخت‌افزار)؛
    // نتیجه فقط لاگ می‌شود و روی ذخیره محلی تنظیمات اثری ندارد
    private void UploadBackupPasswordToServer(AppSettings saved)
    {
        if (!saved.Security.EncryptEnabled || string.IsNullOrWhiteSpace(saved.Security.Password)) return;
        var licenseKey = _licenseService.GetStatus().License?.LicenseKey;
        if (string.IsNullOrWhiteSpace(licenseKey)) return;
        var password = saved.Security.Password;
        _ = Task.Run(async () =>
        {
            var ok = await _panelApiClient.SaveBackupPasswordAsync(licenseKey, _licenseService.CurrentHardwareId, password);
            AppLogger.Info(ok ? "Backup password synced to server" : "Backup password sync failed");
        });
    }

    // --- قالب‌های پیام ---
    private string _selectedTemplateTarget = "backupSuccess";
    public string SelectedTemplateTarget
    {
        get => _selectedTemplateTarget;
        // The placeholder list and the image preview both depend on the target, so they are raised
        // only on a real change.
        set { if (SetProperty(ref _selectedTemplateTarget, value)) { OnPropertyChanged(nameof(ActivePlaceholders)); OnPropertyChanged(nameof(ReportImagePreview)); } }
    }

    public RelayCommand SelectTemplateTargetCommand { get; }
    public RelayCommand InsertPlaceholderCommand { get; }
    public RelayCommand ResetTemplateCommand { get; }

    /// <summary>
    /// A new collection is built on each read. The two upload targets get the upload placeholders,
    /// and every other target gets the backup ones.
    /// </summary>
    public ObservableCollection<PlaceholderInfo> ActivePlaceholders =>
        new(_selectedTemplateTarget == "uploadSuccess" || _selectedTemplateTarget == "uploadFailed"
            ? NotificationPlaceholders.Upload
            : NotificationPlaceholders.Backup);

    /// <summary>
    /// Each template setter also raises its own text preview, so the preview follows every edit.
    /// </summary>
    public string BackupSuccessTemplate { get => _settings.Notifications.Templates.BackupSuccess; set { _settings.Notifications.Templates.BackupSuccess = value; OnPropertyChanged(nameof(BackupSuccessTemplate)); OnPropertyChanged(nameof(BackupSuccessPreview)); } }
    public string BackupFailedTemplate { get => _settings.Notifications.Templates.BackupFailed; set { _settings.Notifications.Templates.BackupFailed = value; OnPropertyChanged(nameof(BackupFailedTemplate)); OnPropertyChanged(nameof(BackupFailedPreview)); } }
    public string UploadSuccessTemplate { get => _settings.Notifications.Templates.UploadSuccess; set { _settings.Notifications.Templates.UploadSuccess = value; OnPropertyChanged(nameof(UploadSuccessTemplate)); OnPropertyChanged(nameof(UploadSuccessPreview)); } }
    public string UploadFailedTemplate { get => _settings.Notifications.Templates.UploadFailed; set { _settings.Notifications.Templates.UploadFailed = value; OnPropertyChanged(nameof(UploadFailedTemplate)); OnPropertyChanged(nameof(UploadFailedPreview)); } }

    public string BackupSuccessPreview => ReportBuilder.PreviewBackupReport(BackupSuccessTemplate, true, CenterCode, CenterName);
    public string BackupFailedPreview => ReportBuilder.PreviewBackupReport(BackupFailedTemplate, false, CenterCode, CenterName);
    public string UploadSuccessPreview => ReportBuilder.PreviewUploadReport(UploadSuccessTemplate, true, CenterCode, CenterName);
    public string UploadFailedPreview => ReportBuilder.PreviewUploadReport(UploadFailedTemplate, false, CenterCode, CenterName);

    /// <summary>
    /// A string parameter takes priority over the current selection, and unknown keys are ignored.
    /// The reset goes through the property setters so that the bindings and previews update.
    /// </summary>
    private void ResetTemplate(object? target)
    {
        var key = target as string ?? _selectedTemplateTarget;
        switch (key)
        {
            case "backupSuccess": BackupSuccessTemplate = DefaultTemplates.BackupSuccess; break;
            case "backupFailed": BackupFailedTemplate = DefaultTemplates.BackupFailed; break;
            case "uploadSuccess": UploadSuccessTemplate = DefaultTemplates.UploadSuccess; break;
            case "uploadFailed": UploadFailedTemplate = DefaultTemplates.UploadFailed; break;
        }
    }

    // --- لاگ ---
    public bool EnableLogging { get => _settings.EnableLogging; set { _settings.EnableLogging = value; OnPropertyChanged(nameof(EnableLogging)); } }
    /// <summary>
    /// Takes effect only after Save, which reconfigures the logger with the saved values.
    /// </summary>
    public string LogLevel { get => _settings.LogLevel; set { _settings.LogLevel = value; OnPropertyChanged(nameof(LogLevel)); } }

    // --- سرویس ---
    public string ServiceExePath { get => _settings.ServiceExePath; set { _settings.ServiceExePath = value; OnPropertyChanged(nameof(ServiceExePath)); } }
    public string ServiceName { get => _settings.ServiceName; set { _settings.ServiceName = value; OnPropertyChanged(nameof(ServiceName)); } }

    // --- ظاهر ---
    public IReadOnlyList<LanguageInfo> Languages => Loc.Languages;

    public LanguageInfo SelectedLanguage
    {
        // Matches the stored code ignoring case; an unknown code shows the first language in the
        // list.
        get => Languages.FirstOrDefault(l => string.Equals(l.Code, _settings.Language, StringComparison.OrdinalIgnoreCase)) ?? Languages.FirstOrDefault()!;
        set
        {
            // A null selection is ignored, so clearing the selection cannot erase the stored
            // language.
            if (value is null) return;
            _settings.Language = value.Code;
            OnPropertyChanged(nameof(SelectedLanguage));
        }
    }

    public bool AutoUpdate { get => _settings.AutoUpdate; set { _settings.AutoUpdate = value; OnPropertyChanged(nameof(AutoUpdate)); } }
    public bool StartWithWindows { get => _settings.StartWithWindows; set { _settings.StartWithWindows = value; OnPropertyChanged(nameof(StartWithWindows)); } }
    public bool StartMinimizedToTray { get => _settings.StartMinimizedToTray; set { _settings.StartMinimizedToTray = value; OnPropertyChanged(nameof(StartMinimizedToTray)); } }

    // رفتار دکمه X: پرسیدن / پنهان در پس‌زمینه / بسته شدن واقعی
    public bool CloseBehaviorAsk { get => CloseBehaviors.Normalize(_settings.CloseBehavior) == CloseBehaviors.Ask; set { if (value) SetCloseBehavior(CloseBehaviors.Ask); } }
    public bool CloseBehaviorTray { get => CloseBehaviors.Normalize(_settings.CloseBehavior) == CloseBehaviors.Tray; set { if (value) SetCloseBehavior(CloseBehaviors.Tray); } }
    public bool CloseBehaviorExit { get => CloseBehaviors.Normalize(_settings.CloseBehavior) == CloseBehaviors.Exit; set { if (value) SetCloseBehavior(CloseBehaviors.Exit); } }

    /// <summary>
    /// Persisted at once through the close-behavior service. On failure the message appears in
    /// StatusMessage, but the working copy has already changed and the three options are still
    /// raised.
    /// </summary>
    private void SetCloseBehavior(string behavior)
    {
        _settings.CloseBehavior = behavior;
        // تنظیم مستقل رفتار بستن باید آنی ذخیره شود و به Save دکمه «ذخیره» گره نخورد
        try { _closeBehaviorService.Set(behavior); }
        catch (Exception ex) { StatusMessage = Loc.T("settings.close_behavior_save_failed") + ex.Message; }
        OnPropertyChanged(nameof(CloseBehaviorAsk));
        OnPropertyChanged(nameof(CloseBehaviorTray));
        OnPropertyChanged(nameof(CloseBehaviorExit));
    }

    private void Save(object? parameter)
    {
        // Checked again here because the command can be executed without going through its enabled
        // check.
        if (!CanEdit) return;
        // An empty diff against the baseline means nothing is saved and only an information box is
        // shown.
        var changed = SettingsChangeReview.ChangedLines(_baseline, _settings);
        if (changed.Count == 0)
        {
            AppMessageBox.Show("تغییری برای ذخیره نیست.", "ذخیره تنظیمات", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var message = "تغییرات زیر اعمال خواهد شد. ذخیره شود؟" + "\n" + "\n" +
                      string.Join("\n", changed.Select(x => "• " + x));
        // Long change lists are cut to 1600 characters plus an ellipsis line so the dialog stays a
        // usable size.
        if (message.Length > 1600) message = message[..1600] + "\n" + "…";
        // The default button is No, so dismissing the dialog or pressing Enter does not save.
        var confirmation = AppMessageBox.Show(
            message, "تأیید ذخیره تنظیمات", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (confirmation != MessageBoxResult.Yes) return;
        // بررسی محدودیت تعداد مقصدها طبق لایسنس
        var toSave = _settings;
        // Destination limits are checked only when the destinations group changed and a license
        // exists; a violation blocks the save and shows the license message.
        if (SettingsChangeReview.ChangedLines(_baseline, toSave, "destinations").Count > 0)
        {
            var limitLicense = _licenseService.GetStatus().License;
            if (limitLicense is not null && !BackupManager.Core.Licensing.LicenseEnforcement.ValidateDestinations(limitLicense, toSave, out var limitMsg))
            {
                StatusMessage = limitMsg ?? string.Empty;
                AppMessageBox.Show(limitMsg ?? string.Empty, Loc.T("jobs.license_limit_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        try
        {
            // SaveStrict reports failure by throwing. In that case nothing after it runs and the
            // baseline is kept, so the edits stay pending for another attempt.
            _settingsService.SaveStrict(toSave);
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.T("settings.saved_failed") + ex.Message;
            AppMessageBox.Show(Loc.T("settings.saved_failed") + ex.Message, Loc.T("common.error"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Logging, the success message, the password backup, autostart and the activity log are
        // applied only after a successful write.
        AppLogger.Configure(toSave.EnableLogging, toSave.LogLevel);
        StatusMessage = Loc.T("settings.saved_ok");
        UploadBackupPasswordToServer(toSave);
        try
        {
            // An autostart failure replaces the success message, although the settings are already
            // saved.
            StartupManager.Apply(toSave.StartWithWindows);
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.T("settings.saved_autostart_failed") + ex.Message;
        }
        // The entry is logged with an empty username when no user is signed in.
        _userService.LogActivity(_currentUserContext.User?.Id, _currentUserContext.User?.Username ?? string.Empty, "SettingsChanged", Loc.T("settings.saved_log"), true);
        // Re-baselines from the saved values, so the next Save only lists edits made after this
        // point.
        _baseline = SettingsChangeReview.Snapshot(toSave);
        // تغییر زبان با راه‌اندازی مجدد برنامه اعمال می‌شود
        if (!string.Equals(toSave.Language, Loc.CurrentLanguage, StringComparison.OrdinalIgnoreCase))
        {
            var restart = AppMessageBox.Show(Loc.T("settings.language_restart_prompt"), Loc.T("settings.language_restart_title"), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (restart == MessageBoxResult.Yes) LanguageService.ChangeLanguageAndRestart(toSave.Language);
        }
    }
}
