using BackupManager.Core.Localization;
using BackupManager.WPF.Common;

namespace BackupManager.WPF.ViewModels;

/// <summary>
/// One checkbox row for a permission key in the user editor.
/// </summary>
public class PermissionOptionViewModel : ViewModelBase
{
    private bool _isChecked;

    public PermissionOptionViewModel(string key, string category, string displayName, bool isChecked)
    {
        Key = key;
        Category = category;
        DisplayName = displayName;
        _isChecked = isChecked;
    }

    public string Key { get; }
    public string Category { get; }
    public string DisplayName { get; }

    /// <summary>Nhãn hiển thị trong danh sách, ví dụ "Cau hinh — Sua cai dat".</summary>
    public string Label => $"{Category} — {DisplayName}";

    /// <summary>Phát khi quyền này được tích/bỏ.</summary>
    public event Action? Changed;

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            if (SetProperty(ref _isChecked, value))
            {
                // Raised only on a real change, because SetProperty returns false when the value
                // is the same.
                Changed?.Invoke();
            }
        }
    }
}
