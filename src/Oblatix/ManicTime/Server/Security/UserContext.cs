using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Whom the code runs for: the user, its rights and its settings scopes.
/// </summary>
public record UserContext(ServerUser User, AuthorizationToken Token, SettingsScope[] SettingsScopes);

public interface IUserContextScopeFactory
{
    IDisposable Create(UserContext userContext);
}

/// <summary>
/// Makes a user context current for the calling flow until the scope is disposed.
/// </summary>
public class UserContextScopeFactory : IUserContextScopeFactory
{
    private static readonly AsyncLocal<UserContext> CurrentContext = new();

    public static UserContext Current => CurrentContext.Value;

    public IDisposable Create(UserContext userContext)
    {
        var previous = CurrentContext.Value;
        CurrentContext.Value = userContext;
        return new Scope(() => CurrentContext.Value = previous);
    }

    private sealed class Scope(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
