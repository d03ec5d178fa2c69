/*
 * Changes one stored user at a time: it records a mail error, sets the primary team, unlocks an
 * account with its lock secret and copies name changes from the Windows account. Each method loads
 * the user, throws or returns null when it is missing, builds the changed user and saves it
 * through _userDatabase. Unlocking follows the password-reset pattern: the decrypted lock secret
 * is compared in constant time, then the new password is hashed and the token and cookie secret
 * are encrypted.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Mail;
using System.Reactive.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{

		public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
		{
			using IDisposable _ = Profiler.Task("UserService.SetMailErrorAsync");

			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
			var user = users.SingleOrDefault();
			// A missing user throws ArgumentException. A user of another type, or one without a
			// lock secret, throws InvalidOperationException, so a mail error is recorded only for
			// ManicTime users that have a lock secret.
			if (user == null)
			{
				throw new ArgumentException($"User with id {userId} could not be found.");
			}

			if (user.UserType != "ManicTime")
			{
				throw new InvalidOperationException("Invalid user type");
			}

			if (string.IsNullOrEmpty(user.LockSecret))
			{
				throw new InvalidOperationException("Invalid user active status.");
			}

			user = user.SetMailError(mailError);
			await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
		}

		public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
		{
			using IDisposable _ = Profiler.Task("UserService.SetPrimaryTeamAsync");

			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false);
			var user = users.SingleOrDefault();
			if (user == null)
			{
				return null;
			}

			// A null primaryTeamId is passed on as it is.
			user = user.SetPrimaryTeamId(primaryTeamId);
			user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
			return user;
		}

		public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
		{
			using IDisposable _ = Profiler.Task("UserService.UnlockUserAsync");

			// The cast throws InvalidCastException when the source is not a ManicTimeUser.
			ManicTimeUser manicTimeUser = (ManicTimeUser)user;
			if (string.IsNullOrEmpty(manicTimeUser.LockSecret) || string.IsNullOrEmpty(manicTimeUser.Password) ||
				string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
			{
				throw new ArgumentException("UnlockUser arguments are missing.");
			}

			// The lookup ignores the caller's token, so only the save below can be cancelled.
			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
				CancellationToken.None).ConfigureAwait(false);
			var dbUser = users.SingleOrDefault();
			// Null is returned for an unknown user, a user with no stored lock secret, or a lock
			// secret that does not match.
			if (dbUser?.LockSecret == null || !LockSecretMatches(TripleDesCipher.Decrypt(dbUser.LockSecret), manicTimeUser.LockSecret))
			{
				return null;
			}

			string hash = _passwordHasher.HashPassword(manicTimeUser.Password);
			string? token = TripleDesCipher.Encrypt(manicTimeUser.Token);
			string? cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
			var updateResult = dbUser!.Unlock(hash, token, cookieSecret);
			updateResult = await _userDatabase.SaveAsync(updateResult, cancellationToken).ConfigureAwait(false);
			return updateResult;
		}

		private static bool LockSecretMatches(string? storedSecret, string? providedSecret)
		{
			// If either secret is null the result is false before any bytes are compared.
			if (storedSecret == null || providedSecret == null)
			{
				return false;
			}

			return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(storedSecret), Encoding.UTF8.GetBytes(providedSecret));
		}

		public async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
		{
			using IDisposable _ = Profiler.Task("UserService.UpdateNameFromActiveDirectory");

			var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
			// Only under Windows authentication is the account looked up by the user's key.
			// Otherwise the method returns without saving.
			var windowsUser = authenticationType == "Windows"
				? _windowsUserFinder.FindBySecurityId(user.UserKey)
				: null;

			if (windowsUser == null)
			{
				return;
			}

			// The details call is limited to 30 seconds. Null details leave the display name as it
			// is.
			var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
			string? windowsName = userDetails == null ? null : userDetails.Name;

			// Example: same username, display name "Ann" and Windows name "Ann Lee" saves "Ann
			// Lee". When the Windows name is null, a save happens only if the usernames differ.
			if ((windowsName != null && user.DisplayName != windowsName) || user.Username != windowsUser.Username)
			{
				await _userDatabase.SaveAsync(user.Update(username: windowsUser.Username, displayName: windowsName ?? user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
			}
		}

	}
}
