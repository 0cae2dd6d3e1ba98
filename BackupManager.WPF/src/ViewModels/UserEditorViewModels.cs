/*
 * Row and item view models for user administration and the activity log. Each user row reads a
 * UserAccount and takes its guard flags from the caller, which decide whether toggling or deleting
 * is offered. Permission groups sum up the checkbox state of their options, and Refresh must be
 * called after single items change so the count and select-all bindings update. Activity rows
 * format log entries, and an action without a localization key shows its raw name.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BackupManager.Core.Localization;
using BackupManager.Core.Users;
using BackupManager.WPF.Common;

namespace BackupManager.WPF.ViewModels;

/// <summary>
/// List row for a console account: avatar initial, role / status badges, last login and the guard flags
/// that decide whether the toggle and delete actions are offered.
/// </summary>
public sealed class UserRowViewModel
{
    public UserRowViewModel(UserAccount account, bool isCurrentUser, bool isLastActiveAdmin)
    {
        Account = account;
        IsCurrentUser = isCurrentUser;
        IsLastActiveAdmin = isLastActiveAdmin;
    }

    public UserAccount Account { get; }
    public bool IsCurrentUser { get; }
    public bool IsLastActiveAdmin { get; }

    public int Id => Account.Id;
    public string Username => Account.Username;
    public string UsernameText => "@" + Account.Username;

    /// <summary>
    /// A display name that is empty or only whitespace falls back to the username.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Account.DisplayName) ? Account.Username : Account.DisplayName;

    public string Initial
    {
        get
        {
            var text = DisplayName.Trim();
            // A display name of " alice" yields "A". "?" appears only when the username fallback
            // is also blank.
            return text.Length == 0 ? "?" : char.ToUpperInvariant(text[0]).ToString();
        }
    }

    public bool IsAdmin => Account.Role == UserRole.Admin;
    public bool IsActive => Account.IsActive;
    public string RoleText => Loc.T(IsAdmin ? "usr.role_admin" : "usr.role_standard");
    /// <summary>
    /// Kind values are fixed tokens, not localized text, so they stay the same in every language.
    /// </summary>
    public string RoleKind => IsAdmin ? "accent" : "info";
    public string StatusText => Loc.T(IsActive ? "usr.status_active" : "usr.status_disabled");
    public string StatusKind => IsActive ? "ok" : "none";

    public string LastLoginText => Account.LastLoginUtc is { } value
        ? Loc.F("usr.last_login", DisplayFormat.DateTimeText(value.ToLocalTime(), false))
        : Loc.T("usr.never_logged_in");

    /// <summary>
    /// Admins always show the full-access text, whatever is stored in Permissions. Other roles show
    /// the number of entries.
    /// </summary>
    public string PermissionsSummary => IsAdmin
        ? Loc.T("usr.perm_full")
        : Loc.F("usr.perm_count", DisplayFormat.Digits(Account.Permissions.Count.ToString()));

    public string ToggleTooltip => Loc.T(IsActive ? "usr.tip_disable" : "usr.tip_enable");

    /// <summary>The currently signed-in operator cannot be disabled; neither can the last active admin.</summary>
    public bool CanToggle => !IsCurrentUser && (!IsActive || !IsLastActiveAdmin);

    /// <summary>
    /// Unlike CanToggle, an inactive account gets no exception here. A row flagged as last active
    /// admin, or the signed-in user's own row, is never deletable.
    /// </summary>
    public bool CanDelete => !IsCurrentUser && !IsLastActiveAdmin;
}

/// <summary>One permission category with its id/name rows and a select-all checkbox.</summary>
public sealed class PermissionGroupViewModel : ViewModelBase
{
    public PermissionGroupViewModel(string category, IEnumerable<PermissionOptionViewModel> items)
    {
        Category = category;
        Items = new ObservableCollection<PermissionOptionViewModel>(items);
    }

    public string Category { get; }
    public ObservableCollection<PermissionOptionViewModel> Items { get; }

    /// <summary>
    /// With 3 of 5 items checked this gives "3/5", passed through DisplayFormat.Digits.
    /// </summary>
    public string CountText => DisplayFormat.Digits($"{Items.Count(i => i.IsChecked)}/{Items.Count}");

    public bool AllChecked
    {
        // An empty group reports false, so the select-all box is never shown checked when there
        // are no items.
        get => Items.Count > 0 && Items.All(i => i.IsChecked);
        set
        {
            // Writing every item and then calling Refresh once updates the group's derived
            // properties. Item changes made elsewhere do not notify the group.
            foreach (var item in Items) item.IsChecked = value;
            Refresh();
        }
    }

    /// <summary>Re-raises the derived properties after any item toggles.</summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(AllChecked));
    }
}

/// <summary>A single read-only row of the activity log table.</summary>
public sealed class ActivityItemViewModel
{
    public ActivityItemViewModel(ActivityLogEntry entry) => Entry = entry;

    public ActivityLogEntry Entry { get; }

    public string DateText => DisplayFormat.Date(Entry.TimestampUtc.ToLocalTime());
    public string TimeText => DisplayFormat.Time(Entry.TimestampUtc.ToLocalTime(), true);
    public string Username => string.IsNullOrWhiteSpace(Entry.Username) ? Loc.T("users.unknown_actor") : Entry.Username;

    public string ActionText
    {
        get
        {
            // An action "login" looks up "usr.act_login". Without that key, the raw action text is
            // shown.
            var key = "usr.act_" + Entry.Action;
            return Loc.Has(key) ? Loc.T(key) : Entry.Action;
        }
    }

    /// <summary>
    /// Null details become an empty string. HasDetails also treats whitespace-only details as
    /// absent.
    /// </summary>
    public string Details => Entry.Details ?? "";
    public bool HasDetails => !string.IsNullOrWhiteSpace(Entry.Details);
    public bool Success => Entry.Success;
    public string Kind => Entry.Success ? "ok" : "fail";
    public string ResultText => Loc.T(Entry.Success ? "common.success" : "common.failure");
    /// <summary>
    /// Both the raw and the localized action are included, so a search matches either one. The raw
    /// username is used, so the unknown-actor text is never searchable.
    /// </summary>
    public string SearchKey => $"{Entry.Username} {Entry.Action} {ActionText} {Entry.Details}";
}
