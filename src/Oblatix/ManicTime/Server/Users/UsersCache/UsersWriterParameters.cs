using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.UsersCache;

/// <summary>
/// One change to one stored user, written by UserService.UpdateTableAndInvalidateCache.
/// </summary>
public record UsersWriterParameters(int UserId, Func<ServerUser, ServerUser> Change)
{
    public static UsersWriterParameters DeactivateUserFor(int userId) => new(userId, user => user.Deactivate());

    public static UsersWriterParameters SetDisplayNameFor(int userId, string displayName) =>
        new(userId, user => user.Update(user.Username, displayName, user.UserKey));
}
