/*
 * Holds the login form state and performs the login. TryLogin rejects a blank username, asks the
 * user service to authenticate the username and password, and sets an error message on failure. On
 * success it stores the user both in LoggedInUser and in the shared current-user context. The
 * password is passed as an argument rather than held in a bound property.
 */
using BackupManager.Core.Users;
using BackupManager.WPF.Common;

namespace BackupManager.WPF.ViewModels;

public class LoginViewModel : ViewModelBase
{
    private readonly UserService _userService;
    private readonly CurrentUserContext _currentUserContext;

    public LoginViewModel(UserService userService, CurrentUserContext currentUserContext)
    {
        _userService = userService;
        _currentUserContext = currentUserContext;
    }

    private string _username = string.Empty;
    public string Username { get => _username; set => SetProperty(ref _username, value); }

    private string _statusMessage = string.Empty;
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    private bool _isError;
    public bool IsError { get => _isError; private set => SetProperty(ref _isError, value); }

    public UserAccount? LoggedInUser { get; private set; }

    /// <summary>App version shown under the logo on the login screen.</summary>
    public string AppVersion => BackupManager.Core.Utils.AppVersionInfo.DisplayVersion;
    public string AppVersionDetails => BackupManager.Core.Utils.AppVersionInfo.Details;

    public bool TryLogin(string password)
    {
        // A blank or whitespace username is rejected before the user service is called.
        if (string.IsNullOrWhiteSpace(Username))
        {
            StatusMessage = Core.Localization.Loc.T("login.err_username");
            IsError = true;
            return false;
        }

        var result = _userService.Login(Username, password);
        if (!result.Success)
        {
            // The service's own error text is preferred; the generic failure text is used only
            // when it is null.
            StatusMessage = result.Error ?? Core.Localization.Loc.T("login.failed");
            IsError = true;
            return false;
        }

        LoggedInUser = result.User;
        // Setting the shared context is what lets permission checks elsewhere, such as
        // License.Activate, see this user.
        _currentUserContext.SetUser(result.User);
        StatusMessage = string.Empty;
        IsError = false;
        return true;
    }
}
