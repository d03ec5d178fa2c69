using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user who signs in with an e-mail username and a password kept by this server. The key is the
/// username in lower case.
/// </summary>
public class ManicTimeUser(string username, string displayName = null, string password = null, string token = null,
    string cookieSecret = null, string lockSecret = null, string passwordResetSecret = null) : IUserSource
{
    public string UserType => Users.UserType.ManicTimeUser;
    public string UserKey => Username?.ToLowerInvariant();
    public string Username { get; } = username;
    public string DisplayName { get; } = displayName;
    public string Password { get; } = password;
    public string Token { get; } = token;
    public string CookieSecret { get; } = cookieSecret;
    public string LockSecret { get; } = lockSecret;
    public string PasswordResetSecret { get; } = passwordResetSecret;
    public DateTime? PasswordResetDate { get; init; }

    public bool ValidateEmail() => MailAddress.TryCreate(Username, out var address) && address.Address == Username;

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        return Task.FromResult(new UserDetails(Username, DisplayName));
    }
}
