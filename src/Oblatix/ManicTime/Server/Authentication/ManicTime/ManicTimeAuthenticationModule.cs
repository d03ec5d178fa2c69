using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Autofac;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Sign-in for every authentication type: HTTP Basic, checked against the users table. It stands in
/// for Windows and OpenID Connect sign-in, whose domain and identity provider are not here.
/// </summary>
public class ManicTimeAuthenticationModule : Module
{
    public const string Scheme = "Basic";

    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ManicTimeAuthenticationHandler>();
    }
}

public class ManicTimeAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder,
    IUserDatabase userDatabase, PasswordHasher passwordHasher, ServerRoleDatabase serverRoleDatabase, UserService userService)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) || header.Scheme != ManicTimeAuthenticationModule.Scheme || header.Parameter == null)
        {
            return AuthenticateResult.NoResult();
        }

        var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2);
        var users = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(UserType.ManicTimeUser, credentials[0].ToLowerInvariant()), Context.RequestAborted);
        var user = users.SingleOrDefault(u => u.LockSecret == null);
        if (user?.Password == null || credentials.Length != 2 || !passwordHasher.VerifyPassword(user.Password, credentials[1])
            || (await userService.GetOrCreateUserAsync(new ManicTimeUser(user.Username), Context.RequestAborted)).Result != GetOrCreateUserOperationResult.Success)
        {
            return AuthenticateResult.Fail("Invalid username or password.");
        }

        var roles = await serverRoleDatabase.GetRolesAsync(user.UserId, Context.RequestAborted);
        var operations = roles.Contains(ServerRoleDatabase.Administrators) ? Enum.GetValues<Operation>() : new[] { Operation.UiAccess };
        var claims = operations.Select(o => new Claim(AuthorizationTokenAccessor.OperationClaimType, o.ToString()))
            .Append(new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()))
            .Append(new Claim(ClaimTypes.Name, user.Username));
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme.Name)), Scheme.Name));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.Headers.WWWAuthenticate = "Basic realm=\"server\"";
        return base.HandleChallengeAsync(properties);
    }
}
