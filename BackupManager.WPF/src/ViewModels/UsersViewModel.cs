/*
 * Backs a user-management page. It lists application accounts from UserService and edits each
 * account's permissions against PermissionKeys.Catalog, tracking unsaved changes. It runs account
 * actions (add, activate or deactivate, reset password, delete) and shows a searchable activity
 * log. It also maintains network credential profiles stored in the settings from ISettingsService.
 * Each account action calls LogActivity and then Refresh and RefreshActivityLog. Selecting a row
 * rebuilds the permission options, and each option's Changed event recomputes HasChanges against
 * the loaded baseline. Status messages clear themselves after six seconds.
 */
using BackupManager.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using BackupManager.Core.Users;
using BackupManager.Core.Localization;
using BackupManager.WPF.Common;
using BackupManager.WPF.Views;

namespace BackupManager.WPF.ViewModels;

public class UsersViewModel : ViewModelBase
{
    private readonly UserService _userService;
    private readonly CurrentUserContext _currentUserContext;
    /// <summary>
    /// Works as a one-shot timer: Tick stops it and clears the message. The StatusMessage setter
    /// restarts it for every new non-empty message, so each message gets the full six seconds.
    /// </summary>
    private readonly DispatcherTimer _statusTimer;
    private UserRowViewModel? _selectedRow;
    private string? _statusMessage;
    private bool _hasChanges;
    /// <summary>
    /// Set for the whole of a permission rebuild, so that Changed events raised while options are
    /// built do not recompute HasChanges.
    /// </summary>
    private bool _loadingPermissions;
    /// <summary>
    /// Holds the selected account's permission keys as they were loaded, compared ordinally, so
    /// keys differing only in case count as different.
    /// </summary>
    private HashSet<string> _baselineKeys = new(StringComparer.Ordinal);

    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Derived from collection counts, so nothing raises change notification for these
    /// automatically; Refresh and RefreshActivityLog raise it by name after repopulating.
    /// </summary>
    public string UsersCountText => Common.DisplayFormat.Digits(Users.Count.ToString());
    public string ActivityCountText => Common.DisplayFormat.Digits(ActivityLog.Count.ToString());

    private string _selectedTab = "users";
    private string _activitySearch = "";

    public UsersViewModel(UserService userService, CurrentUserContext currentUserContext, ISettingsService settingsService)
    {
        _userService = userService;
        _currentUserContext = currentUserContext;
        _settingsService = settingsService;

        Users = new ObservableCollection<UserRowViewModel>();
        ActivityLog = new ObservableCollection<ActivityItemViewModel>();
        PermissionOptions = new ObservableCollection<PermissionOptionViewModel>();
        PermissionGroups = new ObservableCollection<PermissionGroupViewModel>();

        // The filter reads _activitySearch each time it runs, so a new search term only takes
        // effect after ActivityView.Refresh. An empty term passes every item. Otherwise SearchKey
        // is matched case-insensitively, so "del" matches a key containing "Deleted".
        ActivityView = CollectionViewSource.GetDefaultView(ActivityLog);
        ActivityView.Filter = o => o is ActivityItemViewModel a &&
            (_activitySearch.Length == 0 || a.SearchKey.Contains(_activitySearch, StringComparison.CurrentCultureIgnoreCase));

        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        _statusTimer.Tick += (_, _) =>
        {
            _statusTimer.Stop();
            StatusMessage = null;
        };

        RefreshCommand = new RelayCommand(Refresh);
        AddUserCommand = new RelayCommand(AddUser);
        // The parameter is cast with as, so a missing or wrong-typed parameter arrives as null,
        // and each handler returns early on null.
        ToggleActiveCommand = new RelayCommand(param => ToggleActive(param as UserRowViewModel));
        ResetPasswordCommand = new RelayCommand(param => ResetPassword(param as UserRowViewModel));
        DeleteUserCommand = new RelayCommand(param => DeleteUser(param as UserRowViewModel));
        SavePermissionsCommand = new RelayCommand(SavePermissions, () => SelectedUser != null && HasChanges);
        DiscardPermissionsCommand = new RelayCommand(LoadPermissionOptions, () => HasChanges);
        RefreshActivityLogCommand = new RelayCommand(RefreshActivityLog);
        // A null or non-string parameter falls back to the "users" tab.
        SelectTabCommand = new RelayCommand(p => SelectedTab = p as string ?? "users");
        DismissStatusCommand = new RelayCommand(() => StatusMessage = null);

        // The network-user commands are null until this call, so it must run before anything uses
        // them. Refresh then selects a row, which in turn loads that user's permission options.
        InitNetworkUserCommands();
        LoadNetworkUsers();
        Refresh();
        RefreshActivityLog();
    }

    public ObservableCollection<UserRowViewModel> Users { get; }
    public ObservableCollection<ActivityItemViewModel> ActivityLog { get; }
    public ObservableCollection<PermissionOptionViewModel> PermissionOptions { get; }
    public ObservableCollection<PermissionGroupViewModel> PermissionGroups { get; }

    /// <summary>
    /// Filterable view over <see cref="ActivityLog"/>, backing the Activity
    /// tab's search box.
    /// </summary>
    public ICollectionView ActivityView { get; }

    public UserRowViewModel? SelectedRow
    {
        get => _selectedRow;
        set
        {
            // SetProperty returns false for the same row, so reselecting the current row keeps
            // unsaved permission edits. Selecting any other row rebuilds the options from the
            // account, discarding those edits.
            if (!SetProperty(ref _selectedRow, value))
            {
                return;
            }

            LoadPermissionOptions();
            OnPropertyChanged(nameof(SelectedUser));
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(IsStandardUserSelected));
            OnPropertyChanged(nameof(IsAdminSelected));
        }
    }

    public UserAccount? SelectedUser => _selectedRow?.Account;

    public bool HasSelection => _selectedRow != null;

    /// <summary>
    /// With no selection both this and IsAdminSelected are false, because the comparison with a
    /// null role fails.
    /// </summary>
    public bool IsStandardUserSelected => SelectedUser?.Role == UserRole.User;

    public bool IsAdminSelected => SelectedUser?.Role == UserRole.Admin;

    public bool HasChanges
    {
        get => _hasChanges;
        // Only LoadPermissionOptions and OnOptionChanged set this value.
        private set => SetProperty(ref _hasChanges, value);
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set
        {
            // Setting the same text again changes nothing, so the timer is not restarted. Setting
            // null or empty stops the timer without starting it.
            if (!SetProperty(ref _statusMessage, value))
            {
                return;
            }

            _statusTimer.Stop();
            if (!string.IsNullOrEmpty(value))
            {
                _statusTimer.Start();
            }
        }
    }

    /// <summary>
    /// Current tab of the page.
    /// </summary>
    public string SelectedTab { get => _selectedTab; set => SetProperty(ref _selectedTab, value); }

    /// <summary>
    /// Free-text search over the Activity tab log.
    /// </summary>
    public string ActivitySearch
    {
        get => _activitySearch;
        set
        {
            // Null is stored as "", so the filter's Length check never sees null.
            if (SetProperty(ref _activitySearch, value ?? ""))
            {
                ActivityView.Refresh();
                OnPropertyChanged(nameof(ActivityNoMatches));
            }
        }
    }

    /// <summary>
    /// True only when the log has entries but the filter hides all of them, which sets it apart
    /// from ActivityEmpty.
    /// </summary>
    public bool ActivityNoMatches =>
        ActivityLog.Count > 0 && !ActivityView.Cast<object>().Any();

    public bool ActivityEmpty => ActivityLog.Count == 0;

    public RelayCommand RefreshCommand { get; }

    public RelayCommand AddUserCommand { get; }

    public RelayCommand ToggleActiveCommand { get; }

    public RelayCommand ResetPasswordCommand { get; }

    public RelayCommand DeleteUserCommand { get; }

    public RelayCommand SavePermissionsCommand { get; }

    public RelayCommand DiscardPermissionsCommand { get; }

    public RelayCommand RefreshActivityLogCommand { get; }

    public RelayCommand SelectTabCommand { get; }

    public RelayCommand DismissStatusCommand { get; }

    public void Refresh()
    {
        // Only the Id is kept, because every row object is recreated below and the old row cannot
        // be found again by reference.
        var selectedId = SelectedRow?.Id;
        var allUsers = _userService.GetAllUsers();
        // A row is flagged as the last active admin when it is an active admin and at most one
        // active admin exists. For example, with two active admins neither row is flagged; after
        // one is deactivated, the remaining one is.
        var activeAdminCount = allUsers.Count(u => u.IsActive && u.Role == UserRole.Admin);
        var currentUserId = _currentUserContext.User?.Id;
        Users.Clear();
        foreach (var user in allUsers)
        {
            Users.Add(new UserRowViewModel(
                user,
                user.Id == currentUserId,
                user.Role == UserRole.Admin && user.IsActive && activeAdminCount <= 1));
        }

        // Restores the selection by Id, falling back to the first row if that user is gone, or
        // null when the list is empty. Because the row object is new, the SelectedRow setter
        // always reloads the permissions, which resets HasChanges.
        SelectedRow = selectedId == null
            ? Users.FirstOrDefault()
            : Users.FirstOrDefault(u => u.Id == selectedId.Value) ?? Users.FirstOrDefault();
        OnPropertyChanged(nameof(UsersCountText));
    }

    public void RefreshActivityLog()
    {
        ActivityLog.Clear();
        // Shows at most 500 of the most recent entries.
        foreach (var entry in _userService.GetRecentActivity(500))
        {
            ActivityLog.Add(new ActivityItemViewModel(entry));
        }
        // Reapplies the current search to the new items, then notifies the count and
        // empty/no-match properties, which derive from the collections.
        ActivityView.Refresh();
        OnPropertyChanged(nameof(ActivityCountText));
        OnPropertyChanged(nameof(ActivityNoMatches));
        OnPropertyChanged(nameof(ActivityEmpty));
    }

    private void LoadPermissionOptions()
    {
        _loadingPermissions = true;
        try
        {
            // Detaches the old options before they are dropped, so they cannot call
            // OnOptionChanged later.
            foreach (var option in PermissionOptions)
            {
                option.Changed -= OnOptionChanged;
            }
            PermissionOptions.Clear();
            PermissionGroups.Clear();

            // Cleared before the null check, so with no selection the baseline is empty.
            _baselineKeys = new HashSet<string>(StringComparer.Ordinal);

            if (SelectedUser == null)
            {
                HasChanges = false;
                return;
            }

            // One option is built per catalog entry and checked if its key is in the account's
            // permissions. Permissions on the account that are not in the catalog get no option.
            _baselineKeys = new HashSet<string>(SelectedUser.Permissions, StringComparer.Ordinal);
            foreach (var item in PermissionKeys.Catalog)
            {
                var option = new PermissionOptionViewModel(
                    item.Key, item.Category, item.DisplayName, _baselineKeys.Contains(item.Key));
                option.Changed += OnOptionChanged;
                PermissionOptions.Add(option);
            }

            // GroupBy keeps categories in the order they first appear in the catalog, and each
            // group receives its options.
            foreach (var group in PermissionOptions.GroupBy(o => o.Category))
            {
                PermissionGroups.Add(new PermissionGroupViewModel(group.Key, group));
            }

            // A freshly loaded state always matches the baseline.
            HasChanges = false;
        }
        finally
        {
            _loadingPermissions = false;
        }
    }

    private void OnOptionChanged()
    {
        if (_loadingPermissions)
        {
            return;
        }

        // Group total checkbox is derived from its items.
        foreach (var group in PermissionGroups)
        {
            group.Refresh();
        }

        // The baseline is cut down to catalog keys first, so account keys with no option never
        // count as a change. For example, baseline {a, x} with catalog {a, b} and {a} checked
        // compares {a} with {a}, giving no changes.
        var current = PermissionOptions.Where(p => p.IsChecked).Select(p => p.Key)
            .ToHashSet(StringComparer.Ordinal);
        var baseline = _baselineKeys.Where(k => PermissionOptions.Any(p => p.Key == k))
            .ToHashSet(StringComparer.Ordinal);
        HasChanges = !current.SetEquals(baseline);
    }

    private void AddUser()
    {
        // Opens a modal dialog owned by the main window; any result other than true, such as
        // cancel or close, ends here.
        var window = new UserEditWindow { Owner = Application.Current.MainWindow };
        if (window.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // New accounts start with no permissions. If CreateUser throws, nothing is logged and
            // the exception message is shown in the catch below.
            _userService.CreateUser(
                window.ResultUsername, window.ResultDisplayName,
                window.ResultPassword, window.ResultRole,
                Enumerable.Empty<string>());
            _userService.LogActivity(
                _currentUserContext.User?.Id,
                _currentUserContext.User?.Username ?? string.Empty,
                "UserCreated",
                Loc.F("users.created_log", window.ResultUsername),
                true);
            Refresh();

            // Refresh kept the previous selection, so the new account is looked up by username,
            // ignoring case, and selected. Its permission options are then shown.
            var created = Users.FirstOrDefault(u =>
                string.Equals(u.Username, window.ResultUsername, StringComparison.OrdinalIgnoreCase));
            if (created != null)
            {
                SelectedRow = created;
            }

            // Only standard users get the message asking for permissions to be set.
            StatusMessage = window.ResultRole == UserRole.User
                ? Loc.T("usr.created_set_permissions")
                : Loc.T("users.created_ok");
            RefreshActivityLog();
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(ex.Message, Loc.T("common.error"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ToggleActive(UserRowViewModel? row)
    {
        if (row == null)
        {
            return;
        }

        var user = row.Account;
        // An account cannot deactivate itself.
        if (user.Id == _currentUserContext.User?.Id)
        {
            AppMessageBox.Show(Loc.T("users.cannot_disable_self"), Loc.T("common.error"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Deactivating the last active admin is refused. Activating is still allowed, because
        // IsActive must be true for this check to block.
        if (row.IsActive && row.IsLastActiveAdmin)
        {
            AppMessageBox.Show(Loc.T("usr.cannot_remove_last_admin"), Loc.T("common.error"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // An InvalidOperationException is shown under the license-limit title. Other
            // exceptions are not caught here.
            _userService.SetUserActive(user.Id, !user.IsActive);
        }
        catch (InvalidOperationException ex)
        {
            AppMessageBox.Show(ex.Message, Loc.T("jobs.license_limit_title"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _userService.LogActivity(
            _currentUserContext.User?.Id,
            _currentUserContext.User?.Username ?? string.Empty,
            user.IsActive ? "UserDeactivated" : "UserActivated",
            Loc.F("users.status_changed_log", user.Username),
            true);
        Refresh();
        RefreshActivityLog();
    }

    private void ResetPassword(UserRowViewModel? row)
    {
        if (row == null)
        {
            return;
        }

        var user = row.Account;
        if (AppMessageBox.Show(
                Loc.F("usr.confirm_reset", user.Username),
                Loc.T("users.reset_title"), MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes)
        {
            return;
        }

        // The administrator must be able to hand the temporary password to
        // the user, so we generate it locally and show it once.
        var temporaryPassword = GenerateTemporaryPassword();
        // Passing forceChange: true with the generated password means the user is expected to
        // change it.
        _userService.ResetPassword(user.Id, temporaryPassword, forceChange: true);
        _userService.LogActivity(
            _currentUserContext.User?.Id,
            _currentUserContext.User?.Username ?? string.Empty,
            "PasswordReset",
            Loc.F("users.reset_log", user.Username),
            true);
        // The status and log update before the password dialog opens. The password is shown only
        // in that dialog.
        StatusMessage = Loc.T("users.reset_ok");
        RefreshActivityLog();

        var tempWindow = new TempPasswordWindow(user.Username, temporaryPassword) { Owner = Application.Current.MainWindow };
        tempWindow.ShowDialog();
    }

    private void DeleteUser(UserRowViewModel? row)
    {
        if (row == null)
        {
            return;
        }

        var user = row.Account;
        if (user.Id == _currentUserContext.User?.Id)
        {
            AppMessageBox.Show(Loc.T("users.cannot_delete_self"), Loc.T("common.error"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // IsLastActiveAdmin is only set for active admins, so an inactive admin can still be
        // deleted.
        if (row.IsLastActiveAdmin)
        {
            AppMessageBox.Show(Loc.T("usr.cannot_remove_last_admin"), Loc.T("common.error"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (AppMessageBox.Show(
                Loc.F("users.confirm_delete", user.Username),
                Loc.T("users.delete_title"), MessageBoxButton.YesNo, MessageBoxImage.Warning)
            != MessageBoxResult.Yes)
        {
            return;
        }

        // The account is deleted only after the self, last-admin and confirmation checks all pass.
        _userService.DeleteUser(user.Id);
        _userService.LogActivity(
            _currentUserContext.User?.Id,
            _currentUserContext.User?.Username ?? string.Empty,
            "UserDeleted",
            Loc.F("users.deleted_log", user.Username),
            true);
        Refresh();
        RefreshActivityLog();
    }

    private void SavePermissions()
    {
        if (SelectedUser == null)
        {
            return;
        }

        // Only checked catalog keys, in catalog order, are sent, so the list never holds keys
        // outside the catalog.
        var permissions = PermissionOptions.Where(p => p.IsChecked).Select(p => p.Key).ToList();
        // The name is captured first for the log message. Refresh then rebuilds the rows,
        // reselects this user by Id and reloads the options from the updated account, so
        // HasChanges returns to false.
        var username = SelectedUser.Username;
        _userService.UpdateUserPermissions(SelectedUser.Id, permissions);
        _userService.LogActivity(
            _currentUserContext.User?.Id,
            _currentUserContext.User?.Username ?? string.Empty,
            "PermissionsChanged",
            Loc.F("users.permissions_changed_log", username),
            true);
        StatusMessage = Loc.T("users.permissions_saved");
        Refresh();
        RefreshActivityLog();
    }

    private static string GenerateTemporaryPassword()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";
        // Each of the eight characters is an index drawn uniformly from
        // RandomNumberGenerator.GetInt32.
        return new string(Enumerable.Range(0, 8)
            .Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)])
            .ToArray());
    }

    // ================================================================
    //  Network users (shared credential profiles)
    // ================================================================

    private ObservableCollection<NetworkUserRow> _networkUsers = new();
    /// <summary>
    /// LoadNetworkUsers replaces the whole collection, so the setter raises the count-based
    /// properties. Adding to the same collection would not raise them.
    /// </summary>
    public ObservableCollection<NetworkUserRow> NetworkUsers
    {
        get => _networkUsers;
        private set
        {
            if (SetProperty(ref _networkUsers, value))
            {
                OnPropertyChanged(nameof(HasNetworkUsers));
                OnPropertyChanged(nameof(HasNoNetworkUsers));
                OnPropertyChanged(nameof(NetworkUsersCountText));
            }
        }
    }
    public bool HasNetworkUsers => NetworkUsers.Count > 0;
    public bool HasNoNetworkUsers => NetworkUsers.Count == 0;
    public string NetworkUsersCountText => Common.DisplayFormat.Digits(NetworkUsers.Count.ToString());

    private NetworkUserRow? _selectedNetworkUser;
    /// <summary>
    /// Selecting a profile copies its name and username into the edit fields but clears the
    /// password field; saving with that field empty keeps the stored password.
    /// </summary>
    public NetworkUserRow? SelectedNetworkUser
    {
        get => _selectedNetworkUser;
        set
        {
            if (SetProperty(ref _selectedNetworkUser, value))
            {
                NetworkUserName = value?.Name ?? "";
                NetworkUserUsername = value?.Username ?? "";
                NetworkUserPassword = "";
                // True whenever an existing profile is selected; false means a save creates a new
                // profile.
                IsEditingNetworkUser = value != null;
            }
        }
    }

    private string _networkUserName = "";
    public string NetworkUserName { get => _networkUserName; set => SetProperty(ref _networkUserName, value); }

    private string _networkUserUsername = "";
    public string NetworkUserUsername { get => _networkUserUsername; set => SetProperty(ref _networkUserUsername, value); }

    private string _networkUserPassword = "";
    public string NetworkUserPassword { get => _networkUserPassword; set => SetProperty(ref _networkUserPassword, value); }

    private bool _isEditingNetworkUser;
    public bool IsEditingNetworkUser
    {
        get => _isEditingNetworkUser;
        private set => SetProperty(ref _isEditingNetworkUser, value);
    }

    /// <summary>
    /// These stay null until InitNetworkUserCommands runs in the constructor.
    /// </summary>
    public RelayCommand AddNetworkUserCommand { get; private set; } = null!;
    public RelayCommand SaveNetworkUserCommand { get; private set; } = null!;
    public RelayCommand DeleteNetworkUserCommand { get; private set; } = null!;
    public RelayCommand CancelNetworkUserCommand { get; private set; } = null!;

    public sealed record NetworkUserRow(Guid Id, string Name, string Username, string Password);

    private void InitNetworkUserCommands()
    {
        // When SelectedNetworkUser is already null, its setter makes no changes, so the fields are
        // cleared explicitly as well. Add and Cancel both return the form to the new-profile
        // state.
        AddNetworkUserCommand = new RelayCommand(_ =>
        {
            SelectedNetworkUser = null;
            NetworkUserName = "";
            NetworkUserUsername = "";
            NetworkUserPassword = "";
            IsEditingNetworkUser = false;
        });
        SaveNetworkUserCommand = new RelayCommand(_ => SaveNetworkUser());
        DeleteNetworkUserCommand = new RelayCommand(_ => DeleteNetworkUser());
        CancelNetworkUserCommand = new RelayCommand(_ =>
        {
            SelectedNetworkUser = null;
            NetworkUserName = "";
            NetworkUserUsername = "";
            NetworkUserPassword = "";
            IsEditingNetworkUser = false;
        });
    }

    private void LoadNetworkUsers()
    {
        var settings = _settingsService.Get();
        // A missing list in the settings is treated as empty.
        var profiles = settings.NetworkUsers ?? new List<Core.Models.NetworkCredentialProfile>();
        NetworkUsers = new ObservableCollection<NetworkUserRow>(profiles.Select(u => new NetworkUserRow(u.Id, u.Name, u.Username, u.Password)));
        var sel = SelectedNetworkUser;
        // The selection is kept only if its Id still exists after the reload; it still refers to
        // the old record instance.
        if (sel != null && NetworkUsers.All(x => x.Id != sel.Id))
        {
            SelectedNetworkUser = null;
            NetworkUserName = "";
            NetworkUserUsername = "";
            NetworkUserPassword = "";
            IsEditingNetworkUser = false;
        }
    }

    private void SaveNetworkUser()
    {
        // Validate up front so a failed validation never touches
        // the settings object.
        var name = (NetworkUserName ?? "").Trim();
        var username = (NetworkUserUsername ?? "").Trim();
        // Name and username must be non-blank after trimming; the password may be empty.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(username))
        {
            StatusMessage = Loc.T("svc.netuser_required");
            return;
        }

        var settings = _settingsService.Get();
        settings.NetworkUsers ??= new List<Core.Models.NetworkCredentialProfile>();

        var existing = SelectedNetworkUser;
        Core.Models.NetworkCredentialProfile profile;
        if (existing != null)
        {
            // If the selected profile is no longer in the settings, a profile with the same Id is
            // created and added back, so the edit is not lost.
            profile = settings.NetworkUsers.FirstOrDefault(x => x.Id == existing.Id) ?? new Core.Models.NetworkCredentialProfile { Id = existing.Id };
            if (settings.NetworkUsers.All(x => x.Id != profile.Id))
            {
                settings.NetworkUsers.Add(profile);
            }

            profile.Name = name;
            profile.Username = username;
            // An empty password field keeps the stored password.
            if (!string.IsNullOrEmpty(NetworkUserPassword))
            {
                profile.Password = NetworkUserPassword;
            }
        }
        else
        {
            // The new profile's Id is not set here, so it is whatever NetworkCredentialProfile
            // gives by default.
            profile = new Core.Models.NetworkCredentialProfile
            {
                Name = name,
                Username = username,
                Password = NetworkUserPassword ?? ""
            };
            settings.NetworkUsers.Add(profile);
        }

        try
        {
            // On failure the status shows the exception message, and the method returns before the
            // list is reloaded.
            _settingsService.SaveStrict(settings);
            StatusMessage = Loc.T("winsvc.ok");
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            return;
        }

        // The saved profile is reselected by Id, which refills the fields and clears the password
        // field.
        LoadNetworkUsers();
        SelectedNetworkUser = NetworkUsers.FirstOrDefault(x => x.Id == profile.Id);
    }

    private void DeleteNetworkUser()
    {
        var row = SelectedNetworkUser;
        if (row == null)
        {
            return;
        }

        var settings = _settingsService.Get();
        // When the list or the profile is missing, nothing is removed, but the settings are still
        // saved.
        var profile = (settings.NetworkUsers ?? new List<Core.Models.NetworkCredentialProfile>()).FirstOrDefault(x => x.Id == row.Id);
        if (profile != null)
        {
            settings.NetworkUsers!.Remove(profile);
        }
        try
        {
            _settingsService.SaveStrict(settings);
            StatusMessage = Loc.T("winsvc.ok");
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }

        // The list is reloaded and the form reset whether or not the save succeeded.
        LoadNetworkUsers();
        SelectedNetworkUser = null;
        NetworkUserName = "";
        NetworkUserUsername = "";
        NetworkUserPassword = "";
        IsEditingNetworkUser = false;
    }
}
