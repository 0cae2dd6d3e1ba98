/*
 * Checks UserService on a fresh database per test: the seeded admin account, the sign-in rules,
 * permission grants as seen through CurrentUserContext, forced password resets and the activity
 * log. Every test builds its own service with NewService, so users and activity do not carry over
 * between tests.
 */
using BackupManager.Core.Config;
using BackupManager.Core.Licensing;
using BackupManager.Core.Users;

namespace BackupManager.Tests;

public class UserTests
{
    /// <summary>
    /// The same database feeds both the user service and its licence service, and the out parameter
    /// lets a test build a second service on it.
    /// </summary>
    private static UserService NewService(out AppDatabase database)
    {
        database = TestData.NewDatabase();
        return new UserService(database, new LicenseService(database));
    }

    [Fact]
    public void First_start_makes_exactly_one_admin_who_must_change_the_initial_password()
    {
        var users = NewService(out var database);
        // A second service on the same database acts like a restart; the admin count must still be
        // one, so first-start seeding must not add another admin.
        _ = new UserService(database, new LicenseService(database));

        var admin = Assert.Single(users.GetAllUsers());
        Assert.Equal(UserRole.Admin, admin.Role);
        var login = users.Login("admin", UserService.InitialAdminPassword);
        Assert.True(login.Success);
        Assert.True(login.User!.MustChangePassword);
        // Signing in also stamps LastLoginUtc on the returned user.
        Assert.NotNull(login.User.LastLoginUtc);
    }

    [Fact]
    public void Sign_in_fails_on_a_wrong_password_an_unknown_name_and_an_inactive_account()
    {
        var users = NewService(out _);
        var clerk = users.CreateUser("clerk", "Clerk", "secret1", UserRole.User, Array.Empty<string>());

        Assert.False(users.Login("clerk", "wrong").Success);
        Assert.False(users.Login("nobody", "secret1").Success);
        // The upper-case name still signs in, so names are matched without regard to case.
        Assert.True(users.Login("CLERK", "secret1").Success);

        users.SetUserActive(clerk.Id, false);
        var refused = users.Login("clerk", "secret1");
        Assert.False(refused.Success);
        Assert.False(string.IsNullOrEmpty(refused.Error));
        // Creating "Clerk" collides with "clerk" regardless of case and throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => users.CreateUser("Clerk", "", "x", UserRole.User, Array.Empty<string>()));
    }

    [Fact]
    public void An_admin_holds_every_permission_and_a_user_only_those_granted()
    {
        var users = NewService(out _);
        var clerk = users.CreateUser("clerk", "Clerk", "secret1", UserRole.User, new[] { "Jobs.View" });
        // The update replaces the granted set: Jobs.View is gone and only History.View remains, as
        // the next checks show.
        users.UpdateUserPermissions(clerk.Id, new[] { "History.View" });
        var context = new CurrentUserContext();

        // With no user set, the context grants nothing.
        Assert.False(context.HasPermission("History.View"));
        context.SetUser(users.Login("clerk", "secret1").User);
        Assert.True(context.HasPermission("History.View"));
        Assert.False(context.HasPermission("Jobs.View"));

        context.SetUser(users.GetAllUsers().Single(u => u.Role == UserRole.Admin));
        // The admin is granted every key in the catalogue, though none was given to it explicitly.
        Assert.All(PermissionKeys.Catalog, p => Assert.True(context.HasPermission(p.Key)));
        // The catalogue is pinned at 17 keys, so adding or removing one breaks this test.
        Assert.Equal(17, PermissionKeys.Catalog.Count);
    }

    [Fact]
    public void A_forced_reset_asks_for_a_change_at_next_sign_in_until_the_user_changes_it()
    {
        var users = NewService(out _);
        var clerk = users.CreateUser("clerk", "Clerk", "secret1", UserRole.User, Array.Empty<string>());
        // After the reset the old password stops working, and forceChange makes the next sign-in
        // return MustChangePassword.
        users.ResetPassword(clerk.Id, "temp1234", forceChange: true);

        Assert.False(users.Login("clerk", "secret1").Success);
        var user = users.Login("clerk", "temp1234").User!;
        Assert.True(user.MustChangePassword);
        Assert.True(users.VerifyPassword(user, "temp1234"));

        // Changing the password oneself clears the flag, as the next sign-in shows.
        users.ChangeOwnPassword(user, "mine5678");
        var again = users.Login("clerk", "mine5678");
        Assert.True(again.Success);
        Assert.False(again.User!.MustChangePassword);
    }

    [Fact]
    public void Activity_comes_back_newest_first_and_capped()
    {
        var users = NewService(out _);
        users.LogActivity(null, "a", "First", "1");
        // The fifth argument false marks this entry as unsuccessful; it is also the one checked
        // for UserId 7.
        users.LogActivity(7, "b", "Second", "2", false);
        users.LogActivity(7, "b", "Third", "3");

        // With a cap of 2, the oldest entry, First, is dropped, and the rest come newest first.
        var recent = users.GetRecentActivity(2).ToList();
        Assert.Equal(new[] { "Third", "Second" }, recent.Select(e => e.Action));
        Assert.False(recent[1].Success);
        Assert.Equal(7, recent[1].UserId);
    }
}
