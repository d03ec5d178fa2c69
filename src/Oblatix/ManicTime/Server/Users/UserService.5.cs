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
			// SingleOrDefault returns null when no user matches and throws if more than one user
			// shares the same type and key.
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

		// Throws if two users share a UserId. The licence state and authentication type are read
		// once and applied to every user.
		return users.ToDictionary(u => u.UserId, u => usersOperationBuilder.GetAllowedOperationsForUsers(u));
	}

	public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(
		IUserSource userSource, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("UserService.GetOrCreateUserAsync"))
		{
			using (await _getOrCreateUserLock.LockAsync(
				// Send request for each user separately, but only allow one request for each user.
				// This prevents calling GetUserDetailsAsync multiple times for the same ManicTime user.
				UserTypeAndKey.Format(userSource.UserType, userSource.UserKey),
				cancellationToken).ConfigureAwait(false))
			{
				// Try to find existing user
				var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
				var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
				var user = users.SingleOrDefault();
				if (user == null)
				{
					// A ManicTime user that is not already stored is never created here; only
					// other sign-in sources may add new users.
					if (userSource.GetType() == typeof(ManicTimeUser))
					{
						throw new UserNotFoundException();
					}

					using (Profiler.Task("CreateUser"))
					{
						// Get user details
						var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);

						// Create user
						user = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", userDetails.Name ?? "");
						// Archive new user if there is no available license.
						var hasUserLicense = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
						// The licence check runs after the details lookup and before saving, so
						// the user being created is not yet counted against the limit.
						if (!hasUserLicense)
						{
							user = user.Archive();
						}

						user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);

						return new GetOrCreateUserResult(user, false); // New user created
					}
				}

				// Update user
				if (user.Username != (userSource.Username ?? ""))
				{
					// Only the username changes; the stored name and key are kept.
					user = await _userDatabase.SaveAsync(user.Update(userSource.Username ?? "", user.Name,
						user.UserKey), cancellationToken).ConfigureAwait(false);
				}

				return new GetOrCreateUserResult(user, true); // Existing user
			}
		}
	}

	public async Task<ServerUser[]> GetOrCreateUsersAsync(
		IEnumerable<IUserSource> userSources, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("UserService.GetOrCreateUsersAsync"))
		{
			var result = new List<ServerUser>();
			// Users are handled one after another, so each one takes its own per-user lock in
			// turn, and the first failure stops the whole batch.
			foreach (var userSource in userSources)
			{
				var getOrCreateUserResult = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
				result.Add(getOrCreateUserResult.User);
			}

			return result.ToArray();
		}
	}
}
