/*
 * Holds every stored column of a user plus any open password reset. Each change method returns a
 * copy made with a with-expression. The password methods build on each other: ResetPasswordHard
 * clears any pending reset before it sets the new password, token and cookie secret. Unlock does
 * the same and also clears LockSecret.
 */
namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// One stored user. Immutable: every state change returns a changed copy for IUserDatabase.SaveAsync.
/// </summary>
public record ServerUser
{
    /// <summary>
    /// Zero until the user is stored; UserDatabase.SaveAsync inserts a user whose id is zero and
    /// returns the copy it reads back with the new id.
    /// </summary>
    public int UserId { get; init; }
    public string UserType { get; init; }
    public string UserKey { get; init; }
    public string Username { get; init; }
    public string DisplayName { get; init; }
    public string Password { get; init; }
    public string Token { get; init; }
    public string CookieSecret { get; init; }
    public string LockSecret { get; init; }
    public string PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string MailError { get; init; }
    public int? PrimaryTeamId { get; init; }
    public bool IsDisabled { get; init; }
    public bool Deleted { get; init; }

    /// <summary>
    /// Only the type "Windows" gets a source here, built from UserKey and Username; any other type
    /// gives null.
    /// </summary>
    public IUserSource UserSource => UserType == "Windows" ? new Server.Users.WindowsUser(UserKey, Username) : null;

    /// <summary>
    /// The new user has UserId 0, is neither disabled nor deleted, and has no pending password
    /// reset.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string displayName,
        string password = null, string token = null, string cookieSecret = null, string lockSecret = null,
        int accessLevel = 1, int? primaryTeamId = null)
    {
        return new ServerUser
        {
            UserType = userType, UserKey = userKey, Username = username, DisplayName = displayName,
            Password = password, Token = token, CookieSecret = cookieSecret, LockSecret = lockSecret,
            PrimaryTeamId = primaryTeamId,
        };
    }

    public ServerUser Update(string username, string displayName, string userKey) =>
        this with { Username = username, DisplayName = displayName, UserKey = userKey };

    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    /// <summary>
    /// For example, a locked user who is unlocked gets the new credentials, no reset secret or
    /// date, and a null LockSecret.
    /// </summary>
    public ServerUser Unlock(string password, string token, string cookieSecret) =>
        ResetPasswordHard(password, token, cookieSecret) with { LockSecret = null };

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    public ServerUser ResetPassword(string password, string token, string cookieSecret) =>
        ResetPasswordHard(password, token, cookieSecret);

    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) =>
        RemoveResetPassword() with { Password = password, Token = token, CookieSecret = cookieSecret };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser SetMailError(string mailError) => this with { MailError = mailError };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };

    /// <summary>
    /// Archive and Deactivate both set only IsDisabled, so the stored row is the same either way.
    /// </summary>
    public ServerUser Archive() => this with { IsDisabled = true };

    public ServerUser Deactivate() => this with { IsDisabled = true };

    public ServerUser Delete() => this with { Deleted = true };
}
