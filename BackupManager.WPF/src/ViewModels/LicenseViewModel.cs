/*
 * Presents the persisted licence state to a WPF view and lets a user activate a new licence from
 * typed text or text loaded from a file. Refresh takes a status result from the licence service,
 * copies its message, validity and licence into fields, and then calls RebuildDetails.
 * RebuildDetails recomputes the limit and feature lists and raises change notifications for every
 * derived display property, because those getters have no notifications of their own. Activate
 * sends the trimmed code to the service, refreshes, logs the attempt when a user service exists,
 * and reports success or the service's message in a message box. Both constructors end by calling
 * Refresh, so the view starts populated.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using BackupManager.Core.Licensing;
using BackupManager.Core.Users;
using BackupManager.WPF.Common;

namespace BackupManager.WPF.ViewModels;

/// <summary>
/// Shows the licence status, limits and features, and activates a new licence.
/// </summary>
public class LicenseViewModel : ViewModelBase
{
    private readonly LicenseService _licenseService;
    /// <summary>
    /// Null when the single-argument constructor is used; activity logging is then skipped and
    /// CanActivate is true without any permission check.
    /// </summary>
    private readonly UserService? _userService;
    private readonly CurrentUserContext? _currentUserContext;

    public IReadOnlyList<LicenseFact> Limits { get; private set; } = System.Array.Empty<LicenseFact>();
    public IReadOnlyList<LicenseFeatureGroup> FeatureGroups { get; private set; } = System.Array.Empty<LicenseFeatureGroup>();

    /// <summary>
    /// With a user context, activation requires the current user's License.Activate permission, and
    /// every attempt is logged.
    /// </summary>
    public LicenseViewModel(LicenseService licenseService, UserService userService, CurrentUserContext currentUserContext)
    {
        _licenseService = licenseService;
        _userService = userService;
        _currentUserContext = currentUserContext;
        // Read once here; the property is get-only, so it stays fixed for the life of this
        // instance.
        HardwareId = _licenseService.CurrentHardwareId;

        BrowseFileCommand = new RelayCommand(BrowseFile);
        // Enabled only when the permission check passes and the input holds some non-whitespace
        // text.
        ActivateCommand = new RelayCommand(Activate, _ => CanActivate && !string.IsNullOrWhiteSpace(ActivationCodeInput));
        RefreshCommand = new RelayCommand(Refresh);
        CopyHardwareIdCommand = new RelayCommand(_ =>
        {
            // Any exception from the clipboard is swallowed, so a failed copy does nothing
            // visible.
            try { System.Windows.Clipboard.SetText(HardwareId); } catch { }
        });
        Refresh();
    }

    /// <summary>
    /// Without a user context, CanActivate is always true and activation attempts are not logged.
    /// </summary>
    public LicenseViewModel(LicenseService licenseService)
    {
        _licenseService = licenseService;
        _userService = null;
        _currentUserContext = null;
        HardwareId = _licenseService.CurrentHardwareId;

        BrowseFileCommand = new RelayCommand(BrowseFile);
        ActivateCommand = new RelayCommand(Activate, _ => CanActivate && !string.IsNullOrWhiteSpace(ActivationCodeInput));
        RefreshCommand = new RelayCommand(Refresh);
        CopyHardwareIdCommand = new RelayCommand(_ =>
        {
            try { System.Windows.Clipboard.SetText(HardwareId); } catch { }
        });
        Refresh();
    }

    // --- Permission Access -------------------------------------------------

    public bool CanActivate => _currentUserContext == null || _currentUserContext.HasPermission("License.Activate");

    // --- Properties --------------------------------------------------------

    public string HardwareId { get; }

    private string _statusMessage = string.Empty;
    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    private bool _isValid;
    public bool IsValid
    {
        get => _isValid;
        private set => SetProperty(ref _isValid, value);
    }

    private bool _isExpired;
    public bool IsExpired
    {
        get => _isExpired;
        // Heading is computed from IsExpired, so its notification is raised only when IsExpired
        // actually changes.
        private set { if (SetProperty(ref _isExpired, value)) OnPropertyChanged(nameof(Heading)); }
    }

    public string Heading => IsExpired ? Core.Localization.Loc.T("license.title_expired") : Core.Localization.Loc.T("license.title_activate");

    private string? _customerName;
    public string? CustomerName
    {
        get => _customerName;
        private set => SetProperty(ref _customerName, value);
    }

    private string? _edition;
    public string? Edition
    {
        get => _edition;
        private set => SetProperty(ref _edition, value);
    }

    private string _activationCodeInput = string.Empty;
    public string ActivationCodeInput
    {
        get => _activationCodeInput;
        set => SetProperty(ref _activationCodeInput, value);
    }

    private LicenseStatus _status;
    private LicenseInfo? _license;

    public bool HasLicense => _license != null;

    /// <summary>
    /// Maps the status to a style key: Valid gives ok, Expired gives warn, and mismatch, invalid
    /// and heartbeat-required give fail. Suspended and any unlisted status fall through to none.
    /// </summary>
    public string StatusKind => _status switch
    {
        LicenseStatus.Valid => "ok",
        LicenseStatus.Expired => "warn",
        LicenseStatus.HardwareMismatch or LicenseStatus.Invalid or LicenseStatus.HeartbeatRequired => "fail",
        _ => "none"
    };

    /// <summary>
    /// Suspended uses a fixed literal instead of a localization key; any status not listed gets the
    /// not-activated title.
    /// </summary>
    public string StatusTitle => _status switch
    {
        LicenseStatus.Valid => BackupManager.Core.Localization.Loc.T("lic.title_valid"),
        LicenseStatus.Expired => BackupManager.Core.Localization.Loc.T("license.title_expired"),
        LicenseStatus.HardwareMismatch => BackupManager.Core.Localization.Loc.T("lic.title_mismatch"),
        LicenseStatus.Invalid => BackupManager.Core.Localization.Loc.T("lic.title_invalid"),
        LicenseStatus.Suspended => "لایسنس معلق شده",
        LicenseStatus.HeartbeatRequired => BackupManager.Core.Localization.Loc.T("license.server_unknown_title"),
        _ => BackupManager.Core.Localization.Loc.T("lic.title_not_activated"),
    };

    public string RemainingBig
    {
        get
        {
            // No licence shows a dash. A lifetime licence shows the lifetime word, and the
            // expired, suspended and heartbeat-required states show the expired word. Otherwise
            // the day count is shown, with a missing DaysRemaining shown as 0; for example, Valid
            // with 12 days formats 12 through lic.days_fmt and then DisplayFormat.Digits.
            if (_license == null) return "—";
            if (_license.IsLifetime) return BackupManager.Core.Localization.Loc.T("lic.lifetime");
            return _status is LicenseStatus.Expired or LicenseStatus.Suspended or LicenseStatus.HeartbeatRequired ? BackupManager.Core.Localization.Loc.T("lic.expired_word") : DisplayFormat.Digits(BackupManager.Core.Localization.Loc.F("lic.days_fmt", _license.DaysRemaining ?? 0));
        }
    }

    public string RemainingCaption => _license == null ? "" : (_license.IsLifetime ? BackupManager.Core.Localization.Loc.T("lic.no_expiry") : BackupManager.Core.Localization.Loc.T("lic.remaining"));

    /// <summary>True when the current activation is of the Trial edition.</summary>
    public bool IsTrial => string.Equals(_license?.Edition, "Trial", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>"N days left", spelled out, when this activation is a trial.</summary>
    public string TrialRemainingText
    {
        get
        {
            // Empty unless the edition is Trial, compared case-insensitively. A positive day count
            // gives the days-left text, while null or a count of 0 or less gives the trial-ended
            // text.
            if (_license is null || !IsTrial) return string.Empty;
            var days = _license.DaysRemaining;
            return days.HasValue && days.Value > 0
                ? DisplayFormat.Digits(BackupManager.Core.Localization.Loc.F("license.trial_days_left", days.Value))
                : BackupManager.Core.Localization.Loc.T("license.trial_ended");
        }
    }

    /// <summary>
    /// Shows the expiry converted to local time when one is set. A licence without an expiry shows
    /// the lifetime word, and no licence shows a dash.
    /// </summary>
    public string ExpiryText => _license?.ExpiryUtc is { } e ? DisplayFormat.Date(e.ToLocalTime()) : _license is null ? "—" : BackupManager.Core.Localization.Loc.T("lic.lifetime");
    /// <summary>
    /// A default DateTime issue date is treated as unknown and shown as a dash.
    /// </summary>
    public string IssuedText => _license is null || _license.IssuedUtc == default ? "—" : DisplayFormat.Date(_license.IssuedUtc.ToLocalTime());
    /// <summary>
    /// The null-forgiving operators rely on the preceding IsNullOrWhiteSpace check; blank or
    /// whitespace values show a dash.
    /// </summary>
    public string CustomerText => string.IsNullOrWhiteSpace(_license?.CustomerName) ? "—" : _license!.CustomerName!;
    public string EditionText => string.IsNullOrWhiteSpace(_license?.Edition) ? "—" : _license!.Edition!;
    public string LicenseKeyText => string.IsNullOrWhiteSpace(_license?.LicenseKey) ? "—" : _license!.LicenseKey!;

    private static string Num(int value) => DisplayFormat.Digits(value.ToString());
    /// <summary>
    /// Null, zero or negative caps mean unlimited, so 30 becomes "30" via Num while 0 or null
    /// becomes the unlimited word. Num alone is used for users, jobs and destinations, so a 0 there
    /// shows as 0.
    /// </summary>
    private static string Cap(int? value) => value is > 0 ? Num(value.Value) : BackupManager.Core.Localization.Loc.T("lic.unlimited");

    private void RebuildDetails()
    {
        var lic = _license;
        if (lic == null)
        {
            // With no licence both lists are emptied, so the view shows no limits or features.
            Limits = System.Array.Empty<LicenseFact>();
            FeatureGroups = System.Array.Empty<LicenseFeatureGroup>();
        }
        else
        {
            // The lists are replaced rather than mutated, which is why Limits and FeatureGroups
            // are included in the notifications at the end.
            Limits = new System.Collections.Generic.List<LicenseFact>
            {
                new(BackupManager.Core.Localization.Loc.T("lic.max_users"), Num(lic.MaxUsers)),
                new(BackupManager.Core.Localization.Loc.T("lic.max_jobs"), Num(lic.MaxJobs)),
                new(BackupManager.Core.Localization.Loc.T("lic.max_destinations"), Num(lic.MaxBackupDestinations)),
                new(BackupManager.Core.Localization.Loc.T("lic.runs_per_day"), Cap(lic.MaxJobRunsPerDay)),
                new(BackupManager.Core.Localization.Loc.T("lic.runs_per_month"), Cap(lic.MaxJobRunsPerMonth)),
                new(BackupManager.Core.Localization.Loc.T("lic.cloud_quota"), lic.CloudUploadEnabled
                    ? ((lic.CloudQuotaGB is > 0) ? DisplayFormat.Digits(BackupManager.Core.Localization.Loc.F("lic.gb_fmt", lic.CloudQuotaGB.Value)) : BackupManager.Core.Localization.Loc.T("lic.unlimited")) : BackupManager.Core.Localization.Loc.T("lic.not_allowed")),
            };

            // Each feature is enabled when its flag is set in the matching allowed-types flag
            // value of the licence. HasFlag is true only when every bit of the tested flag is
            // present.
            FeatureGroups = new System.Collections.Generic.List<LicenseFeatureGroup>
            {
                new(BackupManager.Core.Localization.Loc.T("lic.grp_jobs"), new System.Collections.Generic.List<LicenseFeature>
                {
                    new(BackupManager.Core.Localization.Loc.T("lic.job_database"), lic.AllowedJobTypes.HasFlag(BackupManager.Licensing.LicensedJobTypes.Database)),
                    new(BackupManager.Core.Localization.Loc.T("lic.job_folder"), lic.AllowedJobTypes.HasFlag(BackupManager.Licensing.LicensedJobTypes.File)),
                }),
                new(BackupManager.Core.Localization.Loc.T("lic.grp_sql"), new System.Collections.Generic.List<LicenseFeature>
                {
                    new("Full", lic.AllowedSqlBackupTypes.HasFlag(BackupManager.Licensing.LicensedSqlBackupTypes.Full)),
                    new("Differential", lic.AllowedSqlBackupTypes.HasFlag(BackupManager.Licensing.LicensedSqlBackupTypes.Differential)),
                    new("Log", lic.AllowedSqlBackupTypes.HasFlag(BackupManager.Licensing.LicensedSqlBackupTypes.Log)),
                }),
                new(BackupManager.Core.Localization.Loc.T("lic.grp_destinations"), new System.Collections.Generic.List<LicenseFeature>
                {
                    new(BackupManager.Core.Localization.Loc.T("lic.dest_local"), lic.AllowedDestinationTypes.HasFlag(BackupManager.Licensing.LicensedDestinationTypes.Local)),
                    new("FTP", lic.AllowedDestinationTypes.HasFlag(BackupManager.Licensing.LicensedDestinationTypes.Ftp)),
                    new("SFTP", lic.AllowedDestinationTypes.HasFlag(BackupManager.Licensing.LicensedDestinationTypes.Sftp)),
                    new(BackupManager.Core.Localization.Loc.T("lic.dest_network"), lic.AllowedDestinationTypes.HasFlag(BackupManager.Licensing.LicensedDestinationTypes.NetworkShare)),
                }),
                new(BackupManager.Core.Localization.Loc.T("lic.grp_extras"), new System.Collections.Generic.List<LicenseFeature>
                {
                    new(BackupManager.Core.Localization.Loc.T("lic.cloud_upload"), lic.CloudUploadEnabled),
                    new(BackupManager.Core.Localization.Loc.T("lic.pitr"), lic.PointInTimeRestoreEnabled),
                    new(BackupManager.Core.Localization.Loc.T("lic.vm_backup"), lic.VmBackupEnabled),
                }),
            };
        }

        // All these getters read _status or _license, so they are re-announced here. Heading is
        // not in the list because the IsExpired setter raises it.
        foreach (var p in new[] { nameof(HasLicense), nameof(StatusKind), nameof(StatusTitle), nameof(RemainingBig), nameof(RemainingCaption),
            nameof(ExpiryText), nameof(IssuedText), nameof(CustomerText), nameof(EditionText), nameof(LicenseKeyText), nameof(Limits), nameof(FeatureGroups), nameof(IsTrial), nameof(TrialRemainingText) })
            OnPropertyChanged(p);
    }

    // --- Commands ----------------------------------------------------------

    public RelayCommand BrowseFileCommand { get; }
    public RelayCommand ActivateCommand { get; }
    public RelayCommand RefreshCommand { get; }
    public RelayCommand CopyHardwareIdCommand { get; private set; }

    /// <summary>Refreshes the displayed status from the persisted activation.</summary>
    public void Refresh(object? _ = null)
    {
        // The notifying setters run first; _status and _license are assigned before RebuildDetails
        // so that the derived notifications see the new values.
        var result = _licenseService.GetStatus();
        StatusMessage = result.Message;
        IsValid = result.IsValid;
        IsExpired = result.Status == LicenseStatus.Expired;
        CustomerName = result.License?.CustomerName;
        Edition = result.License?.Edition;
        _status = result.Status;
        _license = result.License;
        RebuildDetails();
    }

    /// <summary>Shows a neutral informational message.</summary>
    public void ShowInfo(string message) => StatusMessage = message;

    private void BrowseFile(object? _)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Core.Localization.Loc.T("license.file_filter"),
            Title = Core.Localization.Loc.T("license.choose_file_title"),
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // The file's trimmed text replaces whatever code was typed.
            ActivationCodeInput = File.ReadAllText(dlg.FileName).Trim();
        }
        catch (Exception ex)
        {
            // On a read failure the exception message is shown and the current input is left
            // unchanged.
            AppMessageBox.Show(Core.Localization.Loc.F("license.read_failed", ex.Message), Core.Localization.Loc.T("common.error"), System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    private void Activate(object? _)
    {
        // Checks the permission again inside the method, so a direct call without permission does
        // nothing.
        if (!CanActivate) return;
        var result = _licenseService.Activate(ActivationCodeInput.Trim());
        // Refreshes regardless of the outcome, so the view reflects what the service now reports
        // as persisted.
        Refresh();

        // Logs both successes and failures with result.IsValid as the outcome. When no user is
        // logged in, the id is null and the username empty; with the single-argument constructor
        // nothing is logged.
        _userService?.LogActivity(
            _currentUserContext?.User?.Id,
            _currentUserContext?.User?.Username ?? string.Empty,
            "LicenseActivated",
            Core.Localization.Loc.T("license.activation_attempt_log"), result.IsValid);

        if (result.IsValid)
            AppMessageBox.Show(Core.Localization.Loc.T("license.activated_ok"), Core.Localization.Loc.T("license.activation_success_title"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        else
            AppMessageBox.Show(result.Message, Core.Localization.Loc.T("license.activation_failed_title"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
    }
}
