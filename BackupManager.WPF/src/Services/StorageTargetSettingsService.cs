/*
 * Reads and saves the FTP, network share, S3-compatible private cloud and Google Drive backup
 * targets. Getters return copies filled from freshly loaded settings, so callers edit detached
 * objects. Each save first checks the Settings.Edit permission. It then applies the values to a
 * fresh load and checks them against the license before saving strictly. Only after that does it
 * mirror them into the shared live AppSettings, log the activity and raise Changed. A failed check
 * or save therefore leaves the live settings and the activity log untouched.
 */
using BackupManager.Core.Interfaces;
using BackupManager.Core.Localization;
using BackupManager.Core.Licensing;
using BackupManager.Core.Models;
using BackupManager.Core.Users;

namespace BackupManager.WPF.Services;

public class StorageTargetSettingsService(
    ISettingsService settingsService,
    AppSettings liveSettings,
    UserService userService,
    CurrentUserContext currentUser,
    LicenseService licenseService)
{
    public event Action? Changed;
    public bool CanEdit => currentUser.HasPermission("Settings.Edit");
    /// <summary>
    /// Copying into a new object means edits to the result reach nothing until it is passed to
    /// SaveFtp.
    /// </summary>
    public FtpSettings GetFtp() => CopyFtp(settingsService.Get().Ftp, new());
    public ShareSettings GetShare() => CopyShare(settingsService.Get().Share, new());

    /// <summary>
    /// The logged activity text depends only on the Enabled flag of the submitted values.
    /// </summary>
    public void SaveFtp(FtpSettings values) => UpdateFtp(values, values.Enabled ? Loc.T("storage.ftp_saved_enabled") : Loc.T("storage.ftp_disabled"));
    public void SaveShare(ShareSettings values) => UpdateShare(values, values.Enabled ? Loc.T("storage.share_saved_enabled") : Loc.T("storage.share_disabled"));
    /// <summary>
    /// Reloads the stored values and saves them back with Enabled off, so the host and credentials
    /// are kept.
    /// </summary>
    public void DisableFtp() { var f = GetFtp(); f.Enabled = false; SaveFtp(f); }
    public void DisableShare() { var s = GetShare(); s.Enabled = false; SaveShare(s); }

    private void UpdateFtp(FtpSettings values, string activity)
    {
        EnsureCanEdit();
        // The values are copied twice, first onto the fresh load that is persisted, then onto the
        // live object, because the two are separate instances.
        var fresh = settingsService.Get(); CopyFtp(values, fresh.Ftp); EnsureDestinationsLicensed(fresh); settingsService.SaveStrict(fresh); CopyFtp(values, liveSettings.Ftp); Log(activity); Changed?.Invoke();
    }

    private void UpdateShare(ShareSettings values, string activity)
    {
        EnsureCanEdit();
        var fresh = settingsService.Get(); CopyShare(values, fresh.Share); EnsureDestinationsLicensed(fresh); settingsService.SaveStrict(fresh); CopyShare(values, liveSettings.Share); Log(activity); Changed?.Invoke();
    }

    // --- Private cloud (S3-compatible: Arvan, Liara, Cloudflare R2, MinIO, …) ---
    public PrivateCloudSettings GetPrivateCloud() => CopyPrivateCloud(settingsService.Get().PrivateCloud ?? new(), new());
    /// <summary>
    /// A missing Google Drive section becomes defaults, so its FolderName comes back as
    /// "BackupYar".
    /// </summary>
    public GoogleDriveSettings GetGoogleDrive() => CopyDrive(settingsService.Get().GoogleDrive ?? new(), new());

    /// <summary>
    /// The ??= creates a missing PrivateCloud section on both the fresh and the live settings
    /// before copying.
    /// </summary>
    public void SavePrivateCloud(PrivateCloudSettings values) => Update(f => CopyPrivateCloud(values, f.PrivateCloud ??= new()), live => CopyPrivateCloud(values, live.PrivateCloud ??= new()), values.Enabled ? Loc.T("pcloud.saved_enabled") : Loc.T("pcloud.disabled"));
    public void SaveGoogleDrive(GoogleDriveSettings values) => Update(f => CopyDrive(values, f.GoogleDrive ??= new()), live => CopyDrive(values, live.GoogleDrive ??= new()), values.Enabled ? Loc.T("gdrive.saved_enabled") : Loc.T("gdrive.disabled"));

    /// <summary>Turns the cloud target off but keeps the credentials (temporarily disable).</summary>
    public void DisablePrivateCloud() { var p = GetPrivateCloud(); p.Enabled = false; SavePrivateCloud(p); }
    /// <summary>
    /// Keeps the refresh token and account, unlike DisconnectGoogleDrive, which blanks them.
    /// </summary>
    public void DisableGoogleDrive() { var g = GetGoogleDrive(); g.Enabled = false; SaveGoogleDrive(g); }
    /// <summary>Clears every Google account credential and disables the integration.</summary>
    public void DisconnectGoogleDrive() { var g = GetGoogleDrive(); g.Enabled = false; g.RefreshToken = g.AccountEmail = g.FolderId = string.Empty; SaveGoogleDrive(g); }

    /// <summary>
    /// Generic form of UpdateFtp and UpdateShare; delegates let each section be applied to the
    /// fresh and the live objects.
    /// </summary>
    private void Update(Action<AppSettings> applyToFresh, Action<AppSettings> applyToLive, string activity)
    {
        EnsureCanEdit();
        var fresh = settingsService.Get();
        applyToFresh(fresh);
        EnsureDestinationsLicensed(fresh);
        settingsService.SaveStrict(fresh);
        applyToLive(liveSettings);
        Log(activity);
        Changed?.Invoke();
    }

    private static PrivateCloudSettings CopyPrivateCloud(PrivateCloudSettings from, PrivateCloudSettings to)
    {
        to.Enabled = from.Enabled;
        to.Endpoint = (from.Endpoint ?? string.Empty).Trim();
        // A blank region falls back to "us-east-1"; otherwise it is trimmed, e.g. " eu " becomes
        // "eu".
        to.Region = string.IsNullOrWhiteSpace(from.Region) ? "us-east-1" : from.Region.Trim();
        to.Bucket = (from.Bucket ?? string.Empty).Trim();
        to.AccessKey = (from.AccessKey ?? string.Empty).Trim();
        // The secret is stored as given, without trimming.
        to.SecretKey = from.SecretKey ?? string.Empty;
        // Outer slashes are removed after trimming, e.g. " /backups/daily/ " becomes
        // "backups/daily".
        to.PathPrefix = (from.PathPrefix ?? string.Empty).Trim().Trim('/');
        to.UsePathStyle = from.UsePathStyle;
        return to;
    }

    private static GoogleDriveSettings CopyDrive(GoogleDriveSettings from, GoogleDriveSettings to)
    {
        to.Enabled = from.Enabled;
        to.ClientId = (from.ClientId ?? string.Empty).Trim();
        to.ClientSecret = from.ClientSecret ?? string.Empty;
        to.RefreshToken = from.RefreshToken ?? string.Empty;
        to.AccountEmail = from.AccountEmail ?? string.Empty;
        to.FolderName = string.IsNullOrWhiteSpace(from.FolderName) ? "BackupYar" : from.FolderName.Trim();
        to.FolderId = from.FolderId ?? string.Empty;
        to.ApiBaseUrl = from.ApiBaseUrl;
        return to;
    }

    private void EnsureDestinationsLicensed(AppSettings candidate)
    {
        var license = licenseService.GetStatus().License;
        // Without a loaded license, no destination limits are checked.
        if (license is null) return;
        if (LicenseEnforcement.ValidateDestinations(license, candidate, out var error)) return;
        throw new InvalidOperationException(error);
    }

    private void EnsureCanEdit() { if (!CanEdit) throw new UnauthorizedAccessException(Loc.T("common.no_edit_settings_permission")); }
    /// <summary>
    /// With no signed-in user, the entry has a null id and an empty username.
    /// </summary>
    private void Log(string message) => userService.LogActivity(currentUser.User?.Id, currentUser.User?.Username ?? string.Empty, "SettingsChanged", message, true);

    private static FtpSettings CopyFtp(FtpSettings from, FtpSettings to)
    {
        to.Enabled = from.Enabled; to.UseSftp = from.UseSftp; to.Host = (from.Host ?? string.Empty).Trim(); to.Port = from.Port;
        to.Username = from.Username ?? string.Empty; to.Password = from.Password ?? string.Empty; to.UseSsl = from.UseSsl;
        // A blank remote path becomes "/"; the username and password are kept exactly as entered.
        to.RemotePath = string.IsNullOrWhiteSpace(from.RemotePath) ? "/" : from.RemotePath.Trim(); return to;
    }

    private static ShareSettings CopyShare(ShareSettings from, ShareSettings to)
    {
        to.Enabled = from.Enabled; to.Path = (from.Path ?? string.Empty).Trim();
        to.Username = from.Username ?? string.Empty; to.Password = from.Password ?? string.Empty; return to;
    }
}
