/*
 * Stores users in the Users table and keeps any open password reset as one row of PasswordResets.
 * GetAsync builds a filtered SELECT from a UserDatabaseQuery. Every other read goes through it,
 * and SaveAsync also reads the saved user back through it. SaveAsync writes the user row first and
 * then brings the PasswordResets row in line with the user's reset secret. GetOrAddUserAsync finds
 * a user by type and key, or creates one, and it creates one only for sources that are not
 * ManicTime users.
 */
using System.Data.Common;
using Oblatix.ManicTime.Server.Core.Database;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Users in the Users table; an open password reset is a row of PasswordResets that expires one
/// day after it was asked for.
/// </summary>
public class UserDatabase(ManicTimeDbConnection db) : IUserDatabase
{
    private const string Columns = "UserType, UserKey, Username, DisplayName, Password, Token, CookieSecret, LockSecret, MailError, PrimaryTeamId, IsDisabled, Deleted";

    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
    {
        var where = new List<string>();
        var parameters = new List<(string, object)>();
        // Archived users are left out only when the query asks for it; deleted users are left out
        // unless it asks for them.
        if (!query.IncludeArchived) where.Add("u.IsDisabled = 0");
        if (!query.IncludeMarkedAsDeleted) where.Add("u.Deleted = 0");
        if (query.UserType != null)
        {
            where.Add("u.UserType = @type AND u.UserKey = @key");
            parameters.Add(("@type", query.UserType));
            parameters.Add(("@key", query.UserKey));
        }
        if (query.UserIds != null)
        {
            // For ids [5, 9] this gives "u.UserId IN (@id0, @id1)". An empty list becomes "0 = 1"
            // instead, which returns no rows.
            var names = query.UserIds.Select((id, i) => "@id" + i).ToArray();
            where.Add(names.Length == 0 ? "0 = 1" : $"u.UserId IN ({string.Join(", ", names)})");
            parameters.AddRange(query.UserIds.Select((id, i) => ("@id" + i, (object)id)));
        }
        // Each column gets the "u." prefix. The LEFT JOIN keeps users without a reset, whose
        // Secret and Requested read as NULL.
        var sql = "SELECT u.UserId, u." + Columns.Replace(", ", ", u.") + ", r.Secret, r.Requested FROM Users u LEFT JOIN PasswordResets r ON r.UserId = u.UserId"
                  + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + " ORDER BY u.UserId";
        return (await db.QueryAsync(sql, Read, cancellationToken, parameters.ToArray())).ToArray();
    }

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds)
    {
        return GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);
    }

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        var values = new (string, object)[]
        {
            ("@UserType", user.UserType), ("@UserKey", user.UserKey), ("@Username", user.Username), ("@DisplayName", user.DisplayName),
            ("@Password", user.Password), ("@Token", user.Token), ("@CookieSecret", user.CookieSecret), ("@LockSecret", user.LockSecret),
            ("@MailError", user.MailError), ("@PrimaryTeamId", user.PrimaryTeamId), ("@IsDisabled", user.IsDisabled), ("@Deleted", user.Deleted),
            ("@UserId", user.UserId),
        };
        var userId = user.UserId;
        // An id of 0 means the user is new. The INSERT and SELECT LAST_INSERT_ID() run in one
        // command, so the same call returns the generated id.
        if (userId == 0)
        {
            var sql = $"INSERT INTO Users ({Columns}) VALUES (@{Columns.Replace(", ", ", @")}); SELECT LAST_INSERT_ID();";
            userId = (await db.QueryAsync(sql, r => Convert.ToInt32(r.GetValue(0)), cancellationToken, values)).Single();
        }
        else
        {
            var sql = "UPDATE Users SET " + string.Join(", ", Columns.Split(", ").Select(c => $"{c} = @{c}")) + " WHERE UserId = @UserId";
            await db.ExecuteAsync(sql, cancellationToken, values);
        }

        // A null reset secret removes any reset row. Otherwise REPLACE writes the one row, which
        // expires one day after it was requested: requested at 08:00, it expires at 08:00 the next
        // day.
        if (user.PasswordResetSecret == null)
        {
            await db.ExecuteAsync("DELETE FROM PasswordResets WHERE UserId = @id", cancellationToken, ("@id", userId));
        }
        else
        {
            // A missing request time is taken as the current UTC time.
            var requested = user.PasswordResetDate ?? DateTime.UtcNow;
            await db.ExecuteAsync("REPLACE INTO PasswordResets (UserId, Secret, Requested, Expires) VALUES (@id, @secret, @requested, @expires)",
                cancellationToken, ("@id", userId), ("@secret", user.PasswordResetSecret), ("@requested", requested), ("@expires", requested.AddDays(1)));
        }

        // Deleted users are included so that a user saved with Deleted set is still returned.
        // Single throws if no row has the id.
        return (await GetAsync(UserDatabaseQuery.All.WithUserId(userId) with { IncludeMarkedAsDeleted = true }, cancellationToken)).Single();
    }

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // Deletes the user's reset rows first and then the user row itself.
        await db.ExecuteAsync("DELETE FROM PasswordResets WHERE UserId = @id; DELETE FROM Users WHERE UserId = @id", cancellationToken, ("@id", userId));
    }

    public Task DeleteUserAsync(int userId, CancellationToken cancellationToken)
    {
        // Only sets the flag, so queries hide the user unless they include users marked as
        // deleted.
        return db.ExecuteAsync("UPDATE Users SET Deleted = 1 WHERE UserId = @id", cancellationToken, ("@id", userId));
    }

    public async Task<(bool Created, ServerUser User)> GetOrAddUserAsync(IUserSource userSource, Func<CancellationToken, Task<bool>> hasUserLicenseAsync,
        CancellationToken cancellationToken)
    {
        var user = (await GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken)).SingleOrDefault();
        // A null username counts as "". A found user whose stored username differs is saved under
        // the source's username.
        if (user != null && user.Username != (userSource.Username ?? ""))
        {
            user = await SaveAsync(user.Update(userSource.Username ?? "", user.DisplayName, user.UserKey), cancellationToken);
        }
        // A found user comes back with Created false. A ManicTime user who is not found comes back
        // as (false, null) and is not created.
        if (user != null || userSource is ManicTimeUser)
        {
            return (false, user);
        }
        // Waits up to ten seconds for the details. If there are no details, the display name falls
        // back to the username, then to "".
        var details = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
        var newUser = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", details?.Name ?? userSource.Username ?? "");
        // Archive new user if there is no available license; checked before saving, so it is not counted yet.
        return (true, await SaveAsync(await hasUserLicenseAsync(cancellationToken) ? newUser : newUser.Archive(), cancellationToken));
    }

    private static ServerUser Read(DbDataReader r)
    {
        // `as string` turns a DBNull column into null.
        string S(string column) => r[column] as string;
        return new ServerUser
        {
            UserId = Convert.ToInt32(r["UserId"]), UserType = S("UserType"), UserKey = S("UserKey"), Username = S("Username"),
            DisplayName = S("DisplayName"), Password = S("Password"), Token = S("Token"), CookieSecret = S("CookieSecret"),
            LockSecret = S("LockSecret"), MailError = S("MailError"), PrimaryTeamId = r["PrimaryTeamId"] as int?,
            IsDisabled = Convert.ToBoolean(r["IsDisabled"]), Deleted = Convert.ToBoolean(r["Deleted"]),
            PasswordResetSecret = S("Secret"), PasswordResetDate = r["Requested"] as DateTime?,
        };
    }
}
