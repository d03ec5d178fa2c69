/*
 * Checks the new-user license limit, locks a ManicTime user by storing an encrypted lock secret,
 * and sweeps the references of users marked as deleted. Users are looked up by type and key
 * through the user database, and each change is saved through it.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Users;
#pragma warning disable CS0169 
#pragma warning disable CS0649 
using Oblatix.ManicTime.Server.Authentication.ManicTime;
namespace Oblatix.ManicTime.Server.Users
{
    using Profiler = Shared.Profiling.Profiler;

    public partial class UserService : IUserService
    {
		public async Task<bool> NewUsersRestrictionReachedAsync(CancellationToken cancellationToken)
		{
			var license = _licenseReader.GetStatus();
			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
			// Archived users are not counted. Without a license the limit is 1, so a single
			// existing user reaches it; with MaxUsers 10, ten users return true.
			return users.Length >= (license?.Terms.MaxUsers ?? 1);
		}

		public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
		{
			using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(LockUserAsync)}");

			// The cast throws InvalidCastException for a source that is not a ManicTimeUser.
			var manicTimeUser = (ManicTimeUser)user;

			if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
				throw new ArgumentException("LockUser arguments are missing.");

			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
			var lockUser = users.SingleOrDefault();
			// Returns null when no user matches the type and key.
			if (lockUser == null)
				return (ServerUser?)null;

			var locked = lockUser.Lock(TripleDesCipher.Encrypt(manicTimeUser.LockSecret));
			return await _userDatabase.SaveAsync(locked, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Removes user references in all tables for deleted users.
		/// </summary>
		public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task($"{nameof(UserService)}.RemoveAllDeletedUserReferences");

            // Marked-as-deleted users are loaded here so they can be filtered below.
            var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
            // Users are processed one at a time, so a failure stops the rest. Every deleted user
            // is processed again on each run, including users already cleaned.
            foreach (var user in allUsers.Where(a => a.Deleted))
            {
                await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
