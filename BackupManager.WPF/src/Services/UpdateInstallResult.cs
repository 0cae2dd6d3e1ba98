/*
 * Outcome of an update install, with an optional version and fallback URL.
 */
namespace BackupManager.WPF.Services;

public sealed record UpdateInstallResult(
    UpdateInstallStatus Status,
    string? Version = null,
    string? FallbackUrl = null);
