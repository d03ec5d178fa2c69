namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a signing-in user comes from: its type and key name one stored user.
/// </summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string Username { get; }

    Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public record UserDetails(string Username, string Name);

public static class UserType
{
    public const string ManicTimeUser = "ManicTime";
}

public interface IWindowsUserSource : IUserSource
{
    string Sid { get; }
}

public interface ILegacyAccessTokenUserSource : IUserSource
{
    string AccessToken { get; }
}

public interface ILegacyUserIdentifierUserSource : IUserSource
{
    string UserIdentifier { get; }
}
