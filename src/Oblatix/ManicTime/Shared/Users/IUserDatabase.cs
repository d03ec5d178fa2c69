namespace Oblatix.ManicTime.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

    /// <summary>
    /// Inserts a user with no id yet, updates any other, and returns the user as stored.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);

    /// <summary>
    /// Marks the user as deleted; RemoveAllDeletedUserReferencesAsync removes it later.
    /// </summary>
    Task DeleteUserAsync(int userId, CancellationToken cancellationToken);

    /// <summary>
    /// Finds the user of the source, or adds it when the source may add users (any but a
    /// ManicTime user, who is only invited), archived when hasUserLicenseAsync says there is no room;
    /// true when it was added. A found user whose username changed is saved with the new one.
    /// </summary>
    Task<(bool Created, ServerUser User)> GetOrAddUserAsync(IUserSource userSource, Func<CancellationToken, Task<bool>> hasUserLicenseAsync,
        CancellationToken cancellationToken);

    async Task<ServerUser> GetUserAsync(int userId, CancellationToken cancellationToken) =>
        (await GetUsersAsync(cancellationToken, userId)).SingleOrDefault();

    Task<ServerUser[]> GetAllAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

    async Task<int> GetUsersCountAsync(CancellationToken cancellationToken) => (await GetAllAsync(cancellationToken)).Length;

    /// <summary>
    /// Null values keep what is stored.
    /// </summary>
    async Task UpdateBasicUserDataAsync(int userId, string username, string userKey, string displayName, CancellationToken cancellationToken)
    {
        var user = await GetUserAsync(userId, cancellationToken);
        await SaveAsync(user.Update(username ?? user.Username, displayName ?? user.DisplayName, userKey ?? user.UserKey), cancellationToken);
    }
}
