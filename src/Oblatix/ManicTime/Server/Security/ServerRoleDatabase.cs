/*
 * Reads, adds and removes rows of the ServerRoleMembers table, keyed by user id and role name.
 * Each method runs one parameterized statement through the injected connection, and the class
 * keeps no other state.
 */
using Oblatix.ManicTime.Server.Core.Database;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Server role memberships in the ServerRoleMembers table.
/// </summary>
public class ServerRoleDatabase(ManicTimeDbConnection db)
{
    public const string Administrators = "Administrators";

    public async Task<string[]> GetRolesAsync(int userId, CancellationToken cancellationToken)
    {
        return (await db.QueryAsync("SELECT RoleName FROM ServerRoleMembers WHERE UserId = @id", r => r.GetString(0), cancellationToken, ("@id", userId))).ToArray();
    }

    public Task AddUserToRoleAsync(int userId, string roleName, CancellationToken cancellationToken)
    {
        // INSERT IGNORE skips a row the database rejects, such as a duplicate under a unique key,
        // instead of failing the call.
        return db.ExecuteAsync("INSERT IGNORE INTO ServerRoleMembers (RoleName, UserId) VALUES (@role, @id)", cancellationToken, ("@role", roleName), ("@id", userId));
    }

    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        // Removes every role the user holds, not only Administrators.
        return db.ExecuteAsync("DELETE FROM ServerRoleMembers WHERE UserId = @id", cancellationToken, ("@id", userId));
    }
}
