/*
 * Sign-in, password change and the user accounts, through AuthService as LoginWindow,
 * ChangePasswordWindow, UserManagementWindow and SystemAdminPasswordWindow call it.
 */
using GaldeRio.Services;
using Xunit;

namespace GaldeRio.Tests;

public class AuthTests
{
    private static UserSession NewUser(string role)
    {
        var username = "user" + Guid.NewGuid().ToString("N")[..8];
        AuthService.SaveUser(0, username, "Test " + role, "", role, null);
        return AuthService.GetUsers().Single(user => user.Username == username);
    }

    [Fact]
    public void SeededAdminSignsInWithRoleFlags()
    {
        Assert.True(AuthService.Login(" ADMIN ", "admin123", out _));

        var user = AuthService.CurrentUser!;
        Assert.Equal("System Admin", user.Role);
        Assert.True(user.IsSystemAdmin);
        Assert.False(user.IsAdminAccountant || user.IsTeacher || user.IsHeadTeacher);
        Assert.False(user.MustChangePassword);

        AuthService.Logout();
        Assert.Null(AuthService.CurrentUser);
    }

    [Fact]
    public void WrongPasswordAndUnknownUserFailAlike()
    {
        Assert.False(AuthService.Login("admin", "wrong", out var wrongPassword));
        Assert.False(AuthService.Login("nobody-" + Guid.NewGuid(), "admin123", out var unknownUser));
        Assert.Equal("Invalid username or password.", wrongPassword);
        Assert.Equal(wrongPassword, unknownUser);
    }

    [Fact]
    public void NewAccountGetsDefaultPasswordAndMustChangeIt()
    {
        var user = NewUser("Teacher");
        Assert.True(user.MustChangePassword);
        Assert.True(user.IsTeacher);

        Assert.True(AuthService.Login(user.Username, "password", out _));
        Assert.True(AuthService.CurrentUser!.MustChangePassword);

        Assert.False(AuthService.ChangePassword(user.Id, "12345", out var tooShort));
        Assert.Equal("Password must be at least 6 characters.", tooShort);
        Assert.False(AuthService.ChangePassword(user.Id, "password", out var sameAsDefault));
        Assert.Contains("different from the default", sameAsDefault);

        Assert.True(AuthService.ChangePassword(user.Id, "chalk-board", out _));
        Assert.False(AuthService.CurrentUser!.MustChangePassword);
        Assert.False(AuthService.Login(user.Username, "password", out _));
        Assert.True(AuthService.Login(user.Username, "chalk-board", out _));
        AuthService.Logout();
    }

    [Fact]
    public void EditResetAndDeleteAccount()
    {
        var user = NewUser("Admin");
        Assert.True(user.IsAdminAccountant);
        AuthService.ChangePassword(user.Id, "ledger-book", out _);

        AuthService.SaveUser(user.Id, user.Username, "Head Of School", "", "Head Teacher", null);
        var edited = AuthService.GetUsers().Single(item => item.Id == user.Id);
        Assert.True(edited.IsHeadTeacher);
        Assert.Equal("Head Of School", edited.FullName);
        Assert.True(AuthService.Login(user.Username, "ledger-book", out _));

        AuthService.ResetPassword(user.Id);
        Assert.True(AuthService.CurrentUser!.MustChangePassword);
        Assert.True(AuthService.Login(user.Username, "password", out _));

        AuthService.DeleteUser(user.Id);
        Assert.False(AuthService.Login(user.Username, "password", out _));
        Assert.DoesNotContain(AuthService.GetUsers(), item => item.Id == user.Id);
        AuthService.Logout();
    }

    [Fact]
    public void SystemAdminPasswordGateAcceptsOnlyAnAdminsPassword()
    {
        var teacher = NewUser("Teacher");
        AuthService.ChangePassword(teacher.Id, "not-an-admin", out _);
        var signedIn = AuthService.CurrentUser;

        Assert.True(AuthService.VerifySystemAdminPassword("admin123"));
        Assert.False(AuthService.VerifySystemAdminPassword("not-an-admin"));
        Assert.Same(signedIn, AuthService.CurrentUser);
    }
}
