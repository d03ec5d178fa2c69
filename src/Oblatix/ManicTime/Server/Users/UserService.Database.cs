/*
 * Handles the database side of user management: deactivating users, checking permitted operations
 * against the license limit, purging expired password resets, deleting a user's working-time
 * settings and timeline data, and refreshing display names from Active Directory. Each data method
 * resolves a ManicTimeDbConnection from the Autofac lifetime scope and runs its SQL through
 * ExecuteWithTransaction. User table changes go through UsersWriterParameters and
 * UpdateTableAndInvalidateCache, so the write and the cache refresh stay paired.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Server.Core.Database;
using Oblatix.ManicTime.Server.Users.UsersCache;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Database;
using Oblatix.ManicTime.Shared.Database.Data;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService(
	ILifetimeScope lifetimeScope) : IUserService
{
	/// <summary>
	/// Only builds a ManicTimeUser from the arguments and touches no database; any optional value
	/// left out is passed on as null.
	/// </summary>
	public IUserSource CreateUserSource(
		string  username,
		string  displayName         = null,
		string  password            = null,
		string  token               = null,
		string  cookieSecret        = null,
		string  lockSecret          = null,
		string  passwordResetSecret = null) =>
		new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);

	public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
	{
		// The deactivation is a flag update on the existing row.
		var usersParameters = UsersWriterParameters.DeactivateUserFor(serverUser.UserId);

		// The table write and cache invalidation finish before the copy is built, so an exception
		// here means no deactivated copy is returned.
		await UpdateTableAndInvalidateCache(usersParameters, cancellationToken);

		// The record with-expression returns a new instance with Deleted set, and the caller's
		// serverUser object is left unchanged.
		return serverUser with
		{
			Deleted = true,
		};
	}

	/// <summary>
	/// Passes false as the internal method's flag; other callers may pass a different value.
	/// </summary>
	public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default) => await IsUserCountBelowLicenseLimitInternalAsync(false, cancellationToken);

	public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId,
		CancellationToken cancellationToken = default)
	{
		// The child scope ends when the method returns, which releases the resolved permissions
		// service along with it.
		using var scope = lifetimeScope.BeginLifetimeScope();

		var userPermissionsService = scope.Resolve<IUserPermissionsService>();

		// The license check runs again on every call, so the permission result reflects the
		// current user count.
		var hasLicenseOne = await IsUserCountBelowLicenseLimitAsync(cancellationToken);

		var result = await userPermissionsService.GetAllowedOperationsAsync(users, currentUserId, hasLicenseOne, cancellationToken);
		return result;
	}

	public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation,
		CancellationToken cancellationToken = default)
	{
		using var scope = lifetimeScope.BeginLifetimeScope();

		var userPermissionsService = scope.Resolve<IUserPermissionsService>();

		var hasLicenseOne = await IsUserCountBelowLicenseLimitAsync(cancellationToken);

		var result = await userPermissionsService.CheckAllowedOperationsAsync(user, currentUserId, serverUserOperation,
			hasLicenseOne, cancellationToken);
		return result;
	}

	public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
	{
		// The using declaration disposes the connection when the method exits, after the
		// transaction has completed.
		using var connection = lifetimeScope.Resolve<ManicTimeDbConnection>();

		// The cast picks the asynchronous overload of ExecuteWithTransaction.
		await connection.ExecuteWithTransaction((Func<IDbCommand, CancellationToken, Task>)(async (command, cancellationToken) =>
		{
			command.CommandText = "DELETE FROM PasswordResets WHERE Expires <= @now";

			// Rows whose Expires equals the current UTC time are also removed, because the filter
			// uses <=.
			command.Parameters.AddWithValue(parameterName: "@now", DateTimeOffset.UtcNow.ToUtcDateTime());

			await command.ExecuteNonQueryAsync(cancellationToken);
		}), cancellationToken);
	}

	private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
	{
		using var connection = lifetimeScope.Resolve<ManicTimeDbConnection>();
		await connection.ExecuteWithTransaction(async (command, cancellationToken) =>
		{
			command.CommandText = @"DELETE FROM WorkingTimes Where UserId = @userId";

			command.Parameters.AddWithValue("@userId", userId);

			await command.ExecuteNonQueryAsync(cancellationToken);
		}, cancellationToken);
	}

	private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
	{
		using var connection = lifetimeScope.Resolve<ManicTimeDbConnection>();

		// All statements run on one command object, so the @userId parameter added once below is
		// reused by every later command text that references it.
		await connection.ExecuteWithTransaction(async (command, cancellationToken) =>
		{
			command.CommandText = @"delete from TimelineGroupMappings WHERE TimelineId IN (SELECT TimelineId FROM Timelines where UserId = @userId);";
			command.Parameters.AddWithValue("@userId", userId);
			await command.ExecuteNonQueryAsync(cancellationToken);

			// The tag mappings are removed before the orphan sweeps that follow, because those
			// sweeps delete rows that are no longer referenced by any mapping.
			command.CommandText = @"delete from TimelineTagMappings WHERE TimelineId IN (SELECT TimelineId FROM Timelines where UserId = @userId);";
			await command.ExecuteNonQueryAsync(cancellationToken);
			// This sweep and the later tag, tag-combination and version sweeps are not limited to
			// this user: they remove any unreferenced row left in the whole table.
			command.CommandText = @"delete from TimelineGroups WHERE GroupId not IN (select GroupId from TimelineGroupMappings);";
			await command.ExecuteNonQueryAsync(cancellationToken);
			command.CommandText = @"delete from TimelineTagCombinations WHERE TagCombinationId in
                                                        (select tm.TagCombinationId
                                                        from TimelineTagCombinations as tm
                                                                 left join TimelineTagMappings ttm on tm.TagCombinationId = ttm.TagCombinationId
                                                        where ttm.TagCombinationId is null)";
			await command.ExecuteNonQueryAsync(cancellationToken);
			command.CommandText = @"delete from Tags WHERE TagId not IN (select TagId from TimelinetagMappings);";
			await command.ExecuteNonQueryAsync(cancellationToken);
			// Breaks and timelines are deleted before the version and establishment cleanup,
			// because that cleanup checks for references from these tables.
			command.CommandText = @"delete FROM dbo.Breaks where UserId = @userId;";
			await command.ExecuteNonQueryAsync(cancellationToken);
			command.CommandText = @"DELETE FROM dbo.Timelines where UserId = @userId;";
			await command.ExecuteNonQueryAsync(cancellationToken);
			// Removes versions that no remaining timeline points to, using the left join with a
			// null check.
			command.CommandText = @"DELETE v FROM dbo.Versions as v left join Timelines as t ON t.VersionId = v.VersionId where t.VersionId is null;";
			await command.ExecuteNonQueryAsync(cancellationToken);
			// An establishment of this user is kept if any break or timeline, from any user, still
			// references it.
			command.CommandText = @"DELETE FROM dbo.Establishments WHERE UserId = @userId
                                    AND EstablishmentId NOT IN (SELECT EstablishmentId FROM dbo.Breaks)
                                    AND EstablishmentId NOT IN (SELECT EstablishmentId FROM dbo.Timelines)";
			await command.ExecuteNonQueryAsync(cancellationToken);
		}, cancellationToken);
	}

	/// <summary>
	/// Only supported on Windows and binds to the domain of the current machine.
	/// </summary>
	[SupportedOSPlatform("windows")]
	private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
	{

		using var context = new PrincipalContext(ContextType.Domain);
		// Matches the user's Username against the SAM account name.
		using var userPrincipal = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, user.Username);

		// If no domain account matches, nothing is written and the stored name stays as it is.
		if (userPrincipal is not null)
		{
			var parameters = UsersWriterParameters.SetDisplayNameFor(user.UserId, userPrincipal.DisplayName);
			await UpdateTableAndInvalidateCache(parameters, cancellationToken);
		}
	}
}
