/*
 * Declares the user service's permission lookup, which maps each user id to its allowed
 * operations. It also declares the Windows user lookups by name or security identifier, and the
 * result type of a get-or-create with its outcome, user and message.
 */
using Oblatix.ManicTime.Server.Plugins.ImportSources.ActiveDirectory;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId,
        CancellationToken cancellationToken = default);
}

public interface IWindowsUserFinder
{
    WindowsUser Find(string username);

    WindowsUser FindBySecurityId(string securityIdentifier);

    Task<ActiveDirectoryUserInfo> TryFindUser(string securityIdentifier, CancellationToken cancellationToken);
}

public enum GetOrCreateUserOperationResult
{
    Success,
    UnknownUser,
    SkippedInLicense
}

public record GetOrCreateUserResult(GetOrCreateUserOperationResult Result, ServerUser User, string Message);
