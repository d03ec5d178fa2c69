using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Security;

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

/// <summary>
/// Reads the token of the current request from the claims that sign-in gave its user.
/// </summary>
public class AuthorizationTokenAccessor(IHttpContextAccessor httpContextAccessor) : IAuthorizationTokenAccessor
{
    public const string OperationClaimType = "operation";

    public AuthorizationToken Token
    {
        get
        {
            var user = httpContextAccessor.HttpContext?.User;
            if (user?.Identity?.IsAuthenticated != true)
            {
                return AuthorizationToken.NotSet;
            }
            return new AuthorizationToken(int.Parse(user.FindFirstValue(ClaimTypes.NameIdentifier)),
                user.FindAll(OperationClaimType).Select(c => Enum.Parse<Operation>(c.Value)));
        }
    }
}
