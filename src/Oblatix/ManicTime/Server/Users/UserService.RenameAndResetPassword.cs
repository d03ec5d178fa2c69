/*
 * Finds ManicTime users whose usernames clash when case is ignored and renames them, and resets
 * passwords either after checking a stored reset secret or without any check. Each operation loads
 * users through _userDatabase, builds a changed user and saves it. Both reset paths hash the new
 * password and encrypt the token and cookie secret with TripleDesCipher before saving.
 * PasswordResetSecretMatches compares the decrypted stored secret with the given one in constant
 * time.
 */
using Oblatix.ManicTime.Server.AppSettings;using Oblatix.ManicTime.Shared.AppSettings;using Oblatix.ManicTime.Shared.Logging;using Oblatix.ManicTime.Shared.Profiling;using Oblatix.ManicTime.Shared.Users;using Microsoft.Extensions.Options;using System.Net.Mail;using System.Security.Cryptography;using System.Text;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{

	public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task( $"{nameof(UserService)}.{nameof(RenameDuplicateUsernames)}" );

		var users = await _userDatabase.GetAllAsync( cancellationToken ).ConfigureAwait( false );
		// Groups ManicTime users by username, ignoring case, and keeps only groups of two or more.
		// A group's users keep the order the database returned them in, so the first loaded user
		// wins when no Windows account matches.
		var duplicatedUsernames = users
			.Where( user => user.UserType == UserType.ManicTimeUser )
			.GroupBy( user => user.Username, StringComparer.OrdinalIgnoreCase )
			.ToDictionary( group => group.Key, group => group.ToArray() )
			.Where( pair => pair.Value.Length > 1 );

		foreach ((string username, ServerUser[] usersWithSameUsername) in duplicatedUsernames)
		{
			// Only under Windows authentication is a Windows account looked up by the shared
			// username.
			var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
				? _windowsUserFinder.Find( username )
				: null;

			// The user whose key matches the Windows account keeps the name, and SingleOrDefault
			// throws if two users share that key. With no match, the first user in the group
			// stays.
			var activeUser = windowsUser != null
				? usersWithSameUsername.SingleOrDefault( u => u.UserKey == windowsUser.UserKey ) ?? usersWithSameUsername[0]
				: usersWithSameUsername[0];

			int temporaryUsernameSuffix = 0;
			foreach (var user in usersWithSameUsername.Where( u => u.UserId != activeUser.UserId ))
			{
				// Example: with "ann" kept, "Ann" becomes "Ann_old" and "ANN" becomes "ANN_old1".
				// Each renamed user keeps the casing of its own username.
				string temporaryUsername = $"{user.Username}_old{(temporaryUsernameSuffix == 0 ? "" : temporaryUsernameSuffix.ToString())}";
				await _userDatabase.SaveAsync( user.Update( temporaryUsername, user.DisplayName, user.UserKey ), cancellationToken ).ConfigureAwait( false );
				ApplicationLog.WriteInfo( $"User with id {user.UserId} renamed from {user.Username} to {temporaryUsername}." );
				temporaryUsernameSuffix++;
			}
		}
	}

	public async Task<ServerUser?> ResetPasswordAsync( ManicTimeUser manicTimeUser, CancellationToken cancellationToken )
	{
		using var _ = Profiler.Task( $"{nameof(UserService)}.{nameof(ResetPasswordAsync)}" );

		// All four inputs must be non-empty before any lookup runs, and a missing one throws
		// rather than returning null.
		if (string.IsNullOrEmpty( manicTimeUser.PasswordResetSecret ) ||
		    string.IsNullOrEmpty( manicTimeUser.Password ) ||
		    string.IsNullOrEmpty( manicTimeUser.Token ) ||
		    string.IsNullOrEmpty( manicTimeUser.CookieSecret ))
		{
			throw new ArgumentException( "ResetPassword arguments are missing." );
		}

		var users = await _userDatabase.GetAsync( UserDatabaseQuery.All.WithUserTypeAndKey( manicTimeUser.UserType, manicTimeUser.UserKey ), cancellationToken ).ConfigureAwait( false );
		var user = users.SingleOrDefault();

		// Null is returned alike for an unknown user, a user with no stored reset secret, and a
		// secret that does not match.
		if (user?.PasswordResetSecret == null ||
		    !PasswordResetSecretMatches( TripleDesCipher.Decrypt( user.PasswordResetSecret ), manicTimeUser.PasswordResetSecret ))
		{
			return null;
		}

		// The password is stored hashed, while the token and cookie secret are stored encrypted.
		var password = _passwordHasher.HashPassword( manicTimeUser.Password );
		string? token = TripleDesCipher.Encrypt( manicTimeUser.Token );
		string? cookieSecret = TripleDesCipher.Encrypt( manicTimeUser.CookieSecret );

		var newUser = user.ResetPassword( password, token, cookieSecret );
		return await _userDatabase.SaveAsync( newUser, cancellationToken ).ConfigureAwait( false );
	}

	public async Task<ServerUser?> ResetPasswordHardAsync( ManicTimeUser manicTimeUser, CancellationToken cancellationToken )
	{
		using var _ = Profiler.Task( $"{nameof(UserService)}.{nameof(ResetPasswordHardAsync)}" );

		// Unlike ResetPasswordAsync, no reset secret is needed or checked, so an existing user is
		// enough.
		if (string.IsNullOrEmpty( manicTimeUser.Password ) ||
		    string.IsNullOrEmpty( manicTimeUser.Token ) ||
		    string.IsNullOrEmpty( manicTimeUser.CookieSecret ))
		{
			throw new ArgumentException( "ResetPasswordHard arguments are missing." );
		}

		var users = await _userDatabase.GetAsync( UserDatabaseQuery.All.WithUserTypeAndKey( manicTimeUser.UserType, manicTimeUser.UserKey ), cancellationToken ).ConfigureAwait( false );
		var user = users.SingleOrDefault();

		if (user == null)
		{
			return null;
		}

		var password = _passwordHasher.HashPassword( manicTimeUser.Password );
		var token = TripleDesCipher.Encrypt( manicTimeUser.Token );
		var cookieSecret = TripleDesCipher.Encrypt( manicTimeUser.CookieSecret );

		var newUser = user.ResetPasswordHard( password, token, cookieSecret );
		return await _userDatabase.SaveAsync( newUser, cancellationToken ).ConfigureAwait( false );
	}

	private static bool PasswordResetSecretMatches( string? storedSecret, string providedSecret )
	{
		if (storedSecret == null)
		{
			return false;
		}

		// FixedTimeEquals returns false when the lengths differ. Otherwise its time does not
		// depend on where the bytes first differ.
		return CryptographicOperations.FixedTimeEquals( Encoding.UTF8.GetBytes( storedSecret ), Encoding.UTF8.GetBytes( providedSecret ) );
	}
}
