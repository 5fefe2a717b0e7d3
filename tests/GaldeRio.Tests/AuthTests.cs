/*
 * Sign-in, password change and the user accounts, through AuthService as LoginWindow,
 * ChangePasswordWindow, UserManagementWindow and SystemAdminPasswordWindow call it.
 */
using GaldeRio.Services;
using Xunit;

namespace GaldeRio.Tests;

/// <summary>
/// Tests sign-in, password change and account upkeep through AuthService, the calls the login,
/// password and user windows make. Each test creates its own accounts under random user names, and
/// only the seeded admin account is shared. Login sets AuthService.CurrentUser and Logout clears
/// it, so the sign-in state carries from one step to the next inside a test.
/// </summary>
public class AuthTests
{
    /// <summary>
    /// Same as the overload below, for tests that don't need the temporary password.
    /// </summary>
    private static UserSession NewUser(string role) => NewUser(role, out _);

    private static UserSession NewUser(string role, out string temporaryPassword)
    {
        // Eight hex characters of a new Guid, such as "user3f9a0c1b", keep the names of different
        // tests and runs apart in the shared database.
        var username = "user" + Guid.NewGuid().ToString("N")[..8];
        // An id of 0 creates the account, and the returned text is its temporary password, as the
        // next test confirms by signing in with it.
        temporaryPassword = AuthService.SaveUser(0, username, "Test " + role, "", role, null);
        // The account is read back to get its stored Id and flags; Single throws unless exactly
        // one row has the name.
        return AuthService.GetUsers().Single(user => user.Username == username);
    }

    [Fact]
    public void SeededAdminSignsInWithRoleFlags()
    {
        // The padded, upper-case name still signs in, which shows that Login trims and ignores
        // case in user names.
        Assert.True(AuthService.Login(" ADMIN ", "admin123", out _));

        var user = AuthService.CurrentUser!;
        Assert.Equal("System Admin", user.Role);
        Assert.True(user.IsSystemAdmin);
        // Only the flag for the account's own role is set.
        Assert.False(user.IsAdminAccountant || user.IsTeacher || user.IsHeadTeacher);
        // The seeded password must be changed at the first sign-in.
        Assert.True(user.MustChangePassword);

        AuthService.Logout();
        Assert.Null(AuthService.CurrentUser);
    }

    [Fact]
    public void WrongPasswordAndUnknownUserFailAlike()
    {
        // The wrong-password and unknown-user cases must give the same text, so the message never
        // tells which part was wrong.
        Assert.False(AuthService.Login("admin", "wrong", out var wrongPassword));
        Assert.False(AuthService.Login("nobody-" + Guid.NewGuid(), "admin123", out var unknownUser));
        Assert.Equal("Invalid username or password.", wrongPassword);
        Assert.Equal(wrongPassword, unknownUser);
    }

    [Fact]
    public void NewAccountGetsItsOwnTemporaryPasswordAndMustChangeIt()
    {
        var user = NewUser("Teacher", out var temporary);
        NewUser("Teacher", out var otherTemporary);
        Assert.True(user.MustChangePassword);
        Assert.True(user.IsTeacher);
        // Two new accounts get different temporary passwords, and the plain word "password" is not
        // accepted in place of one.
        Assert.NotEqual(temporary, otherTemporary);
        Assert.False(AuthService.Login(user.Username, "password", out _));

        Assert.True(AuthService.Login(user.Username, temporary, out _));
        Assert.True(AuthService.CurrentUser!.MustChangePassword);

        // Five characters are refused, so six is the minimum.
        Assert.False(AuthService.ChangePassword(user.Id, "12345", out var tooShort));
        Assert.Equal("Password must be at least 6 characters.", tooShort);
        Assert.False(AuthService.ChangePassword(user.Id, temporary, out var sameAsTemporary));
        Assert.Contains("different from the current", sameAsTemporary);

        Assert.True(AuthService.ChangePassword(user.Id, "chalk-board", out _));
        // The signed-in session is this user's, from the login above, so it shows the cleared flag
        // at once.
        Assert.False(AuthService.CurrentUser!.MustChangePassword);
        Assert.False(AuthService.Login(user.Username, temporary, out _));
        Assert.True(AuthService.Login(user.Username, "chalk-board", out _));
        AuthService.Logout();
    }

    [Fact]
    public void EditResetAndDeleteAccount()
    {
        var user = NewUser("Admin");
        Assert.True(user.IsAdminAccountant);
        // A known password is set first so the edit below can be shown to keep it.
        AuthService.ChangePassword(user.Id, "ledger-book", out _);

        Assert.Equal("", AuthService.SaveUser(user.Id, user.Username, "Head Of School", "", "Head Teacher", null));
        var edited = AuthService.GetUsers().Single(item => item.Id == user.Id);
        Assert.True(edited.IsHeadTeacher);
        Assert.Equal("Head Of School", edited.FullName);
        Assert.True(AuthService.Login(user.Username, "ledger-book", out _));

        // An edit with a new password stores it.
        AuthService.SaveUser(user.Id, user.Username, "Head Of School", "chalk-dust", "Head Teacher", null);
        Assert.False(AuthService.Login(user.Username, "ledger-book", out _));
        Assert.True(AuthService.Login(user.Username, "chalk-dust", out _));

        var temporary = AuthService.ResetPassword(user.Id);
        Assert.True(AuthService.CurrentUser!.MustChangePassword);
        Assert.True(AuthService.Login(user.Username, temporary, out _));

        AuthService.DeleteUser(user.Id);
        Assert.False(AuthService.Login(user.Username, temporary, out _));
        Assert.DoesNotContain(AuthService.GetUsers(), item => item.Id == user.Id);
        AuthService.Logout();
    }

    [Fact]
    public void SystemAdminPasswordGateAcceptsOnlyAnAdminsPassword()
    {
        var teacher = NewUser("Teacher");
        AuthService.ChangePassword(teacher.Id, "not-an-admin", out _);
        var signedIn = AuthService.CurrentUser;

        // Only the seeded admin's password passes. The check must not change who is signed in, so
        // the same session object is expected before and after.
        Assert.True(AuthService.VerifySystemAdminPassword("admin123"));
        Assert.False(AuthService.VerifySystemAdminPassword("not-an-admin"));
        Assert.Same(signedIn, AuthService.CurrentUser);
    }
}
