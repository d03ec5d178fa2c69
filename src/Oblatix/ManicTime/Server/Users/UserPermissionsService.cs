/*
 * Decides which operations the current user may perform on other user accounts.
 * UserPermissionsService reads the authentication type from a fresh settings snapshot on each
 * call, wraps a UserAllowedOperationsBuilder in a UsersAllowedOperationsBuilder, and evaluates
 * each user. The license flag comes from the caller. The single-operation check tests membership
 * in the same set, and no state is kept between calls.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// What the current user may do with another user's account.
/// </summary>
public enum ServerUserOperation
{
    Edit,
    Delete,
    Lock,
    ResetPassword,
    ChangeEmail,
    Restore
}

/// <summary>
/// The operations allowed on one user: nothing on a deleted user; no delete or lock of oneself;
/// password and e-mail changes only for ManicTime users under ManicTime authentication; an
/// archived user is restored only while the license has room.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool hasValidLicense)
{
    /// <summary>
    /// Example: current user 5 under ManicTime authentication, viewing user 5, who is a ManicTime
    /// user and not disabled, gets {Edit, ResetPassword, ChangeEmail}.
    /// </summary>
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>();
        if (user.Deleted)
        {
            // A deleted user gets an empty set, so even Restore is withheld.
            return operations;
        }
        operations.Add(ServerUserOperation.Edit);
        if (user.UserId != currentUserId)
        {
            operations.Add(ServerUserOperation.Delete);
            operations.Add(ServerUserOperation.Lock);
        }
        // Both the server's authentication type and the user's own type must equal
        // UserType.ManicTimeUser.
        if (authenticationType == UserType.ManicTimeUser && user.UserType == UserType.ManicTimeUser)
        {
            operations.Add(ServerUserOperation.ResetPassword);
            operations.Add(ServerUserOperation.ChangeEmail);
        }
        // Restore is added alongside the other operations, not in place of them.
        if (user.IsDisabled && hasValidLicense)
        {
            operations.Add(ServerUserOperation.Restore);
        }
        return operations;
    }
}

/// <summary>
/// Delegates to the single-user builder without changing its result.
/// </summary>
public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userBuilder)
{
    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) => userBuilder.Build(user);
}

public interface IUserPermissionsService
{
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, bool hasValidLicense, CancellationToken cancellationToken);

    Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation operation, bool hasValidLicense, CancellationToken cancellationToken);
}

public class UserPermissionsService(GlobalAppSettings globalAppSettings) : IUserPermissionsService
{
    public Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, bool hasValidLicense, CancellationToken cancellationToken)
    {
        var builder = CreateBuilder(currentUserId, hasValidLicense);
        // ToDictionary throws ArgumentException if two users share a UserId.
        return Task.FromResult(users.ToDictionary(u => u.UserId, builder.GetAllowedOperations));
    }

    public Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation operation, bool hasValidLicense, CancellationToken cancellationToken)
    {
        // A new builder is made for each check, so every check reads the settings snapshot again.
        return Task.FromResult(CreateBuilder(currentUserId, hasValidLicense).GetAllowedOperations(user).Contains(operation));
    }

    /// <summary>
    /// Because the snapshot is read on each call, a change of authentication type affects the next
    /// call.
    /// </summary>
    private UsersAllowedOperationsBuilder CreateBuilder(int currentUserId, bool hasValidLicense) =>
        new(new UserAllowedOperationsBuilder(globalAppSettings.GetSnapshot().AuthenticationType(), currentUserId, hasValidLicense));
}
