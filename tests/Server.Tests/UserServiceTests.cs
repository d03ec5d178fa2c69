/*
 * Exercises UserService through the shared server's container, and checks its effects through
 * IUserDatabase, raw SQL counts and HTTP sign-in status codes. All tests share the "server"
 * collection fixture, so users and rows from other tests stay in the database. That is why emails
 * carry a fresh GUID and why several tests first create TrialMaxUsers users to reach the license
 * limit. UserWithDataAsync and AssertNoDataLeftAsync pair up: the first seeds a row in every table
 * the second inspects, plus a screenshots folder and settings entries.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Core.Database;
using Oblatix.ManicTime.Server.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

[Collection("server")]
public class UserServiceTests(ServerFixture server)
{
    /// <summary>
    /// Resolved from the container on every access rather than cached in a field.
    /// </summary>
    private UserService Users => server.Services.GetRequiredService<UserService>();
    private IUserDatabase Database => server.Services.GetRequiredService<IUserDatabase>();
    private ManicTimeDbConnection Db => server.Services.GetRequiredService<ManicTimeDbConnection>();

    /// <summary>
    /// An invitation carries an email, a display name and a lock secret, but no password.
    /// </summary>
    private static ManicTimeUser Invitation(string email, string lockSecret = "lock") => new(email, "Name " + email, lockSecret: lockSecret);

    /// <summary>
    /// An activation carries the password, token "token", a cookie and the lock secret that must
    /// match the invitation's.
    /// </summary>
    private static ManicTimeUser Activation(string email, string password, string lockSecret = "lock") => new(email, null, password, "token", "cookie", lockSecret);

    /// <summary>
    /// Any authenticated UI endpoint serves as a probe: 200 means the credentials sign in and 401
    /// means they do not.
    /// </summary>
    private async Task<HttpStatusCode> SignInAsync(string email, string password) =>
        (await server.Client(email, password).GetAsync("ui-api/my-timelines")).StatusCode;

    private async Task<long> CountAsync(string table, int userId) =>
        (await Db.QueryAsync($"SELECT COUNT(*) FROM {table} WHERE UserId = @id", r => r.GetInt64(0), default, ("@id", userId))).Single();

    [Fact]
    public async Task InvitedUsersAreLockedUntilActivatedAndOnlyActiveUsersSignIn()
    {
        // Fills the trial license so that the later steps run with the user count at the limit.
        for (var i = 0; i < LicenseInfo.TrialMaxUsers; i++) await server.CreateUserAsync();
        var email = $"us-{Guid.NewGuid():N}@example.com";
        var invited = await Users.CreateUserAsync(Invitation(email), default);
        Assert.True(invited.IsDisabled);
        Assert.NotNull(invited.LockSecret);
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync(email, "Pass-1"));

        // A wrong lock secret makes the unlock return null instead of activating.
        Assert.Null(await Users.UnlockUserAsync(Activation(email, "Pass-1", "wrong"), default));
        var active = await Users.UnlockUserAsync(Activation(email, "Pass-1"), default);
        Assert.Null(active.LockSecret);
        // The stored token is encrypted, and decrypting it gives back the plain value from the
        // activation.
        Assert.Equal("token", TripleDesCipher.Decrypt(active.Token));
        // Even after a successful unlock, this account still cannot sign in.
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync(email, "Pass-1"));

        var user = await server.CreateUserAsync();
        Assert.Equal(HttpStatusCode.OK, await SignInAsync(user.Username, ServerFixture.UserPassword));
        // Deactivation returns the user marked Deleted, and its credentials stop working at once.
        Assert.True((await Users.DeactivateAsync(user, default)).Deleted);
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync(user.Username, ServerFixture.UserPassword));

        await Assert.ThrowsAsync<ArgumentException>(() => Users.CreateUserAsync(Invitation("not-an-email"), default));
        // Invitations without a lock secret are rejected just like a malformed email.
        await Assert.ThrowsAsync<ArgumentException>(() => Users.CreateUserAsync(Invitation(email, lockSecret: null), default));
    }

    [Fact]
    public async Task LockAndPasswordResetsChangeWhoCanSignIn()
    {
        var user = await server.CreateUserAsync();
        // The reset request carries secret "reset" and a current date; later password resets must
        // present the same secret.
        var reset = new ManicTimeUser(user.Username, passwordResetSecret: "reset") { PasswordResetDate = DateTime.UtcNow };
        await Users.ForgetPasswordAsync(reset, default);
        // A mismatched secret returns null and leaves the password unchanged.
        Assert.Null(await Users.ResetPasswordAsync(new ManicTimeUser(user.Username, null, "Pass-2", "t", "c", passwordResetSecret: "other"), default));
        await Users.ResetPasswordAsync(new ManicTimeUser(user.Username, null, "Pass-2", "t", "c", passwordResetSecret: "reset"), default);
        Assert.Equal(HttpStatusCode.OK, await SignInAsync(user.Username, "Pass-2"));
        // A successful reset clears the stored secret, so it cannot be used twice.
        Assert.Null((await Database.GetUserAsync(user.UserId, default)).PasswordResetSecret);

        // The hard reset changes the password without any reset secret.
        await Users.ResetPasswordHardAsync(new ManicTimeUser(user.Username, null, "Pass-3", "t", "c"), default);
        Assert.Equal(HttpStatusCode.OK, await SignInAsync(user.Username, "Pass-3"));

        await Users.ForgetPasswordAsync(reset, default);
        // Backdating the request by two days makes it count as expired for the cleanup that
        // follows.
        await Database.SaveAsync((await Database.GetUserAsync(user.UserId, default)) with { PasswordResetDate = DateTime.UtcNow.AddDays(-2) }, default);
        await Users.RemoveAllExpiredPasswordResetsAsync(default);
        Assert.Null((await Database.GetUserAsync(user.UserId, default)).PasswordResetSecret);

        // Locking goes through an invitation-shaped user and blocks sign-in with a password that
        // worked just before.
        await Users.LockUserAsync(Invitation(user.Username), default);
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync(user.Username, "Pass-3"));
    }

    [Fact]
    public async Task AccountChangesAreStored()
    {
        var user = await server.CreateUserAsync();
        var email = $"us-{Guid.NewGuid():N}@example.com";
        // Changing the email rewrites both Username and UserKey and issues a new Token.
        await Users.ChangeUserEmailAsync(user.UserId, email, default);
        var changed = await Database.GetUserAsync(user.UserId, default);
        Assert.Equal((email, email), (changed.Username, changed.UserKey));
        Assert.NotEqual(user.Token, changed.Token);

        var windows = await Database.SaveAsync(ServerUser.CreateNew("Windows", "S-1-5-21-" + Guid.NewGuid(), "DOMAIN\\someone", "Someone"), default);
        // Windows accounts cannot change email and raise UserNotFoundException; an unknown id
        // raises NotFoundException instead.
        await Assert.ThrowsAsync<UserNotFoundException>(() => Users.ChangeUserEmailAsync(windows.UserId, email, default));
        await Assert.ThrowsAsync<NotFoundException>(() => Users.ChangeUserEmailAsync(-1, email, default));

        // Recording a mail error is refused for an already active user and accepted for an invited
        // one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Users.SetMailErrorAsync(user.UserId, "bounced", default));
        var invitedEmail = $"us-{Guid.NewGuid():N}@example.com";
        var invited = await Users.CreateUserAsync(Invitation(invitedEmail), default);
        await Users.SetMailErrorAsync(invited.UserId, "bounced", default);
        Assert.Equal("bounced", (await Database.GetUserAsync(invited.UserId, default)).MailError);

        Assert.Equal(7, (await Users.SetPrimaryTeamAsync(user.UserId, 7, default)).PrimaryTeamId);
        // SetPrimaryTeamAsync returns the updated user, or null when the id does not exist.
        Assert.Null(await Users.SetPrimaryTeamAsync(-1, 7, default));

    }

    /// <summary>
    /// Creates a user with a row in every table that AssertNoDataLeftAsync checks. It also adds a
    /// screenshots folder, a user-scoped setting and a global custom work time entry that names the
    /// user.
    /// </summary>
    private async Task<ServerUser> UserWithDataAsync()
    {
        var user = await server.CreateUserAsync();
        var id = user.UserId;
        await TimelineTests.CreateTimelineAsync(server, id, "ManicTime/Tags", null, TimelineTests.Activity(1, TimelineTests.Day, TimeSpan.FromHours(1), "name", "Tag"));
        await server.Services.GetRequiredService<ServerRoleDatabase>().AddUserToRoleAsync(id, ServerRoleDatabase.Administrators, default);
        // Inserts the team and reads its generated id in one command, so LAST_INSERT_ID refers to
        // this insert.
        var teamId = (await Db.QueryAsync("INSERT INTO Teams (Name) VALUES ('Team'); SELECT LAST_INSERT_ID();", r => Convert.ToInt32(r.GetValue(0)), default)).Single();
        foreach (var sql in new[] { "INSERT INTO TeamMembers (TeamId, UserId) VALUES (@team, @id)", "INSERT INTO Leaves (UserId) VALUES (@id)",
                     "INSERT INTO Notifications (UserId, Kind, Created) VALUES (@id, 'Welcome', NOW())", "INSERT INTO WorkingTimes (UserId) VALUES (@id)",
                     "INSERT INTO Assignments (UserId) VALUES (@id)", "INSERT INTO AnnualLeaves (UserId, Year, Days) VALUES (@id, 2024, 20)" })
        {
            // Every statement gets both parameters; only the TeamMembers insert uses @team.
            await Db.ExecuteAsync(sql, default, ("@id", id), ("@team", teamId));
        }
        Directory.CreateDirectory(Path.Combine(server.Services.GetRequiredService<IGlobalAppSettingsSnapshot>().DataDir(), "Screenshots", id.ToString()));
        var settings = server.Services.GetRequiredService<GlobalAppSettings>();
        using (var updater = await settings.GetUpdaterAsync([new SettingsScope("User", id.ToString())], null, default))
        {
            updater.Set("Theme", "dark");
            await updater.CommitAsync();
        }
        // Read-modify-write of the global list, so existing custom work time items are kept and
        // this user's entry is appended.
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        {
            var items = updater.GetWorkTimeCustomWorkTime();
            items.Add(new CustomWorkTimeItem(new UserScope(UserRestriction.Users, [id])));
            updater.SetWorkTimeCustomWorkTime(items);
            await updater.CommitAsync();
        }
        return user;
    }

    private async Task AssertNoDataLeftAsync(int id)
    {
        // The table name is passed as the assert message so that a failure names the table still
        // holding rows.
        foreach (var table in new[] { "Users", "Timelines", "ServerRoleMembers", "TeamMembers", "Leaves", "Notifications", "WorkingTimes", "Assignments", "AnnualLeaves" })
        {
            Assert.True(await CountAsync(table, id) == 0, table);
        }
        Assert.False(Directory.Exists(Path.Combine(server.Services.GetRequiredService<IGlobalAppSettingsSnapshot>().DataDir(), "Screenshots", id.ToString())));
        using var userSettings = await server.Services.GetRequiredService<GlobalAppSettings>().GetUpdaterAsync([new SettingsScope("User", id.ToString())], null, default);
        Assert.Empty(userSettings.GetAllRootKeys());
        // Deletion must also take the user id out of every global custom work time scope, not only
        // the user-scoped settings.
        Assert.DoesNotContain(server.Services.GetRequiredService<GlobalAppSettings>().GetSnapshot().GetWorkTimeCustomWorkTime(), i => i.UserScope.UserIds.Contains(id));
    }

    [Fact]
    public async Task DeletingAUserRemovesAllItsDataAndLeavesOtherUsersAlone()
    {
        var deleted = await UserWithDataAsync();
        // A second seeded user checks that deletion touches only the target's rows.
        var other = await UserWithDataAsync();
        // Delete removes everything immediately, whereas DeleteAsync below only marks the user and
        // leaves its Users row in place.
        await Users.Delete(deleted.UserId, default);
        await AssertNoDataLeftAsync(deleted.UserId);

        var markedLater = await UserWithDataAsync();
        await Users.DeleteAsync(markedLater.UserId, default);
        Assert.True(await CountAsync("Users", markedLater.UserId) == 1);
        // The cleanup pass removes the data of users marked as deleted.
        await Users.RemoveAllDeletedUserReferencesAsync(default);
        await AssertNoDataLeftAsync(markedLater.UserId);

        foreach (var table in new[] { "Users", "Timelines", "ServerRoleMembers", "TeamMembers", "Leaves", "Notifications", "WorkingTimes", "Assignments", "AnnualLeaves" })
        {
            Assert.True(await CountAsync(table, other.UserId) > 0, table);
        }
    }

    [Fact]
    public async Task WindowsUsersAreCreatedOnceArchivedBeyondTheLicenseAndRenamedWithWelcomeAndLeaveBalances()
    {
        // With the license full, a first-time Windows account is created disabled and reported as
        // SkippedInLicense.
        for (var i = 0; i < LicenseInfo.TrialMaxUsers; i++) await server.CreateUserAsync();
        var sid = "S-1-5-21-" + Guid.NewGuid();
        var first = await Users.GetOrCreateUserAsync(new WindowsUser(sid, @"DOMAIN\someone"), default);
        Assert.Equal((GetOrCreateUserOperationResult.SkippedInLicense, true), (first.Result, first.User.IsDisabled));
        await Database.SaveAsync(first.User with { IsDisabled = false }, default);
        var source = new WindowsUser(sid, @"DOMAIN\renamed");
        // The same SID under a new account name maps to the existing user id and renames it; an
        // unseen SID creates a separate user.
        var again = await Users.GetOrCreateUsersAsync([source, new WindowsUser("S-1-5-21-" + Guid.NewGuid(), @"DOMAIN\other")], default);
        Assert.Equal((first.User.UserId, @"DOMAIN\renamed"), (again[0].UserId, (await Database.GetUserAsync(first.User.UserId, default)).Username));
        Assert.NotEqual(first.User.UserId, again[1].UserId);
        Assert.Equal(GetOrCreateUserOperationResult.Success, (await Users.GetOrCreateUserAsync(source, default)).Result);
        Assert.Equal(1, await CountAsync("AnnualLeaves", first.User.UserId));
        // Polls up to 50 times at 100 ms (about 5 s) because the welcome notification may be
        // written after the call returns.
        for (var i = 0; i < 50 && await CountAsync("Notifications", first.User.UserId) == 0; i++) await Task.Delay(100);
        Assert.Equal(1, await CountAsync("Notifications", first.User.UserId));

        // Once the user is archived, the full license makes the lookup report SkippedInLicense
        // again.
        await Database.SaveAsync(first.User.Archive(), default);
        Assert.Equal(GetOrCreateUserOperationResult.SkippedInLicense, (await Users.GetOrCreateUserAsync(source, default)).Result);
        // An email that matches no user gives UnknownUser instead of creating one.
        Assert.Equal(GetOrCreateUserOperationResult.UnknownUser, (await Users.GetOrCreateUserAsync(new ManicTimeUser($"{Guid.NewGuid():N}@x.com"), default)).Result);
    }

    [Fact]
    public async Task AllowedOperationsFollowTheCurrentUserTheUserTypeAndTheLicense()
    {
        for (var i = 0; i < LicenseInfo.TrialMaxUsers; i++) await server.CreateUserAsync();
        var current = await server.CreateUserAsync();
        var other = await server.CreateUserAsync();
        var archived = await Database.SaveAsync(other.Archive(), default);
        var windows = await Database.SaveAsync(ServerUser.CreateNew("Windows", "S-1-5-21-" + Guid.NewGuid(), "DOMAIN\\x", "X"), default);

        Assert.False(await Users.IsUserCountBelowLicenseLimitAsync());
        Assert.True(await Users.NewUsersRestrictionReachedAsync(default));
        // Users cannot delete themselves.
        Assert.DoesNotContain(ServerUserOperation.Delete, await Users.GetAllowedOperationsAsync(current, current.UserId));
        var all = await Users.GetAllowedOperationsForUsersAsync([archived, windows], current.UserId);
        // Order sorts by enum value, so the expected list is in declaration order of
        // ServerUserOperation.
        Assert.Equal([ServerUserOperation.Edit, ServerUserOperation.Delete, ServerUserOperation.Lock, ServerUserOperation.ResetPassword, ServerUserOperation.ChangeEmail],
            all[archived.UserId].Order());
        // Windows accounts have no password to reset.
        Assert.DoesNotContain(ServerUserOperation.ResetPassword, all[windows.UserId]);
        Assert.True(await Users.CheckAllowedOperationsAsync(archived, current.UserId, ServerUserOperation.Lock));
        // With the license filled, Restore is not allowed for the archived user.
        Assert.False(await Users.IsAllowedAsync(current.UserId, archived, ServerUserOperation.Restore, default));
        // A deleted user allows no operations at all.
        Assert.Empty(await Users.GetAllowedOperationsAsync(archived with { Deleted = true }, current.UserId));
    }

    [Fact]
    public async Task DuplicateUsernamesAreRenamedAndDirectoryLookupsChangeNothingHere()
    {
        var name = $"dup-{Guid.NewGuid():N}@example.com";
        var copies = new List<ServerUser>();
        for (var i = 0; i < 3; i++)
        {
            // The first copy keeps the lower-case name, and the other two differ from it only in
            // case.
            copies.Add(await Database.SaveAsync(ServerUser.CreateNew(UserType.ManicTimeUser, name, i == 0 ? name : name.ToUpperInvariant(), "Dup"), default));
        }
        await Users.RenameDuplicateUsernames(default);
        // Duplicates differing only by case keep the first name unchanged; the others get "_old",
        // then "_old1", with the counter growing per extra copy.
        Assert.Equal([name, name.ToUpperInvariant() + "_old", name.ToUpperInvariant() + "_old1"],
            (await Database.GetUsersAsync(default, copies.Select(c => c.UserId).ToArray())).Select(u => u.Username));

        var windows = await Database.SaveAsync(ServerUser.CreateNew("Windows", "S-1-5-21-1-2-3-" + Random.Shared.Next(), "DOMAIN\\w", "Dup"), default);
        await Users.RenameDuplicateUsernamesAsync(default);
        await Users.UpdateNamesFromActiveDirectoryAsync([windows], default);
        await Users.UpdateNamesFromActiveDirectory([windows], default);
        await Users.UpdateNameFromActiveDirectory(windows, default);
        // Record equality shows that none of the directory calls above changed the stored Windows
        // user.
        Assert.Equal(windows, await Database.GetUserAsync(windows.UserId, default));
        // In this environment the finder resolves neither the account name nor the SID.
        Assert.Null(new WindowsUserFinder().Find("someone"));
        Assert.Null(await new WindowsUserFinder().TryFindUser(windows.UserKey, default));
    }
}
