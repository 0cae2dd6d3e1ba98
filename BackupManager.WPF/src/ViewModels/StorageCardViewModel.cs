/*
 * Turns one StorageStatusInfo into the display text for a storage card. Error results become an
 * error card that keeps the default dashes. Otherwise byte counts are formatted as sizes, and the
 * total, free and percent fields are replaced by an "unknown" text or a dash when the storage
 * reports no capacity.
 */
using BackupManager.Core.Localization;
using BackupManager.Core.Models;
using BackupManager.Core.Utils;

namespace BackupManager.WPF.ViewModels;

/// <summary>
/// View model for a single storage card (used by both the dashboard grid and the Storage tab).
/// </summary>
public class StorageCardViewModel
{
    public string Title { get; init; } = "";
    public string IconText { get; init; } = "";
    public string TotalText { get; init; } = "-";
    public string UsedText { get; init; } = "-";
    public string FreeText { get; init; } = "-";
    public string PercentText { get; init; } = "0";
    public double UsedPercent { get; init; }
    public bool HasCapacity { get; init; }
    public bool IsError { get; init; }
    public string ErrorText { get; init; } = "";
    public string Note { get; init; } = "";

    /// <summary>
    /// Both results copy the title and icon unchanged. Only the properties set in each branch
    /// differ from the defaults above.
    /// </summary>
    public static StorageCardViewModel FromInfo(string title, string icon, StorageStatusInfo info)
    {
        // An error card sets no capacity fields, so HasCapacity stays false and the texts keep
        // their defaults. A null error message is replaced by a localized generic error.
        if (info.IsError)
            return new StorageCardViewModel
            {
                Title = title,
                IconText = icon,
                IsError = true,
                ErrorText = info.ErrorMessage ?? Loc.T("storage.unknown_error")
            };
        // UsedText is formatted even without capacity, so used space still shows. PercentText uses
        // "0.#", so 42.57 becomes "42.6" and 50 becomes "50".
        return new StorageCardViewModel
        {
            Title = title,
            IconText = icon,
            HasCapacity = info.HasCapacity,
            TotalText = info.HasCapacity ? FileSizeFormatter.Format(info.TotalBytes) : Loc.T("common.unknown"),
            UsedText = FileSizeFormatter.Format(info.UsedBytes),
            FreeText = info.HasCapacity ? FileSizeFormatter.Format(info.FreeBytes) : Loc.T("common.unknown"),
            PercentText = info.HasCapacity ? info.UsedPercent.ToString("0.#") : "-",
            UsedPercent = info.UsedPercent,
            Note = info.Note ?? ""
        };
    }
}
