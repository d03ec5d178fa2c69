/*
 * Finds one user by user type and key, and builds the set of allowed operations for each user in a
 * list. Authentication type, the current user's id and the license check are computed once and
 * shared by every user's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("UserService.GetAsync"))
		{
			var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
			var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
			// Returns null when nothing matches, and throws if more than one user has this type
			// and key.
			return users.SingleOrDefault();
		}
	}

	public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsForUsersAsync(
		IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
	{
		var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
		var hasValidLicense = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

		var usersOperationBuilder = new UsersAllowedOperationsBuilder(
			new UserAllowedOperationsBuilder(authenticationType, currentUserId, hasValidLicense));

		// Keyed by UserId, so ToDictionary throws if two input users share an id.
		return users.ToDictionary(u => u.UserId, u => usersOperationBuilder.GetAllowedOperations(u));
	}
}
