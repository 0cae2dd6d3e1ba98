namespace BackupManager.Core.Users;

public enum UserRole
{
    User,
    Admin
}

/// <summary>An account of the desktop console.</summary>
public class UserAccount
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string? DisplayName { get; set; }
    public UserRole Role { get; set; }
    public bool IsActive { get; set; } = true;
    public bool MustChangePassword { get; set; }
    public DateTime? LastLoginUtc { get; set; }
    public List<string> Permissions { get; set; } = new();
}

public class LoginResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public UserAccount? User { get; init; }
}

public class ActivityLogEntry
{
    public DateTime TimestampUtc { get; set; }
    public int? UserId { get; set; }
    public string? Username { get; set; }
    public string Action { get; set; } = "";
    public string? Details { get; set; }
    public bool Success { get; set; }
}

/// <summary>The signed-in account of this desktop session.</summary>
public class CurrentUserContext
{
    public UserAccount? User { get; private set; }

    public void SetUser(UserAccount? user) => User = user;

    /// <summary>An Admin holds every permission; a User only those granted.</summary>
    public bool HasPermission(string permission) =>
        User is { } user && (user.Role == UserRole.Admin || user.Permissions.Contains(permission));
}
