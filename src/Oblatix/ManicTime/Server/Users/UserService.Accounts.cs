/*
 * Account operations of the user service: changing a ManicTime user's email, checking one
 * operation against the live license state, creating a ManicTime user, and deactivating a user.
 * Each operation reads users from the user database and saves an updated ServerUser back. Secrets
 * are encrypted with TripleDesCipher before they are stored.
 */
using System.Security;
using Autofac.Features.Indexed;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(ChangeUserEmailAsync)}");
        
        var users = await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserIds([userId]), cancellationToken)
            .ConfigureAwait(false);

        // SingleOrDefault throws if more than one user matches the id.
        var user = users.SingleOrDefault();
        if (user == null)
        {
            throw new NotFoundException($"User with id {userId} could not be found.");
        }
        
        // Only ManicTime users are allowed to change email
        if (user.UserType != "ManicTime")
        {
            // A user of another type produces UserNotFoundException rather than NotFoundException.
            throw new UserNotFoundException();
        }

        // The new email goes into the first and third arguments while the display name is kept.
        // The save below runs with CancellationToken.None, so a cancellation after the lookup does
        // not stop the write.
        user = user.Update(email, user.DisplayName, email);
        // A user without a stored password keeps its existing tokens.
        if (user.Password != null)
        {
            // Re-generate tokens that are protected until this moment (change email)
            user = user.ResetPasswordHard(user.Password, TripleDesCipher.Encrypt(_tokenGenerator.Generate()), TripleDesCipher.Encrypt(_tokenGenerator.Generate()));
        }

        // ReSharper disable once MethodSupportsCancellation
        await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);
        // The log entry is written only after the save has finished.
        _logger.LogInformation("User updated: {userId},{userKey},{userName}", user.UserId, user.UserKey, user.Username);
    }

    public async Task<bool> IsAllowedAsync(
        int currentUserId, 
        ServerUser user, 
        ServerUserOperation serverUserOperation, 
        CancellationToken cancellationToken)
    {
        // The authentication type is read from a fresh snapshot on every call.
        var authenticationType = _globalAppSettings
            .GetSnapshot()
            .AuthenticationType();
        
        // The live license result becomes the builder's license flag, so Restore is offered only
        // while the user count is below the limit.
        var isAllowed = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        var builder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(
            authenticationType,
            currentUserId, 
            isAllowed));
        
        // Applies the same rules as UserPermissionsService, but builds the builder directly here.
        return builder.GetAllowedOperations(user).Contains(serverUserOperation);
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(CreateUserAsync)}");
        
        // The cast throws InvalidCastException when the source is not a ManicTimeUser.
        var user = (ManicTimeUser)manicTimeUser;
        // The lock secret and username must be non-empty and the email must validate; otherwise
        // nothing is saved.
        if (string.IsNullOrEmpty(user.LockSecret) || 
            string.IsNullOrEmpty(user.Username) || 
            !user.ValidateEmail())
        {
            throw new ArgumentException("CreateUser arguments are invalid or missing.");
        }

        // Only the encrypted form of the lock secret is stored.
        var lockHash = TripleDesCipher.Encrypt(user.LockSecret);
        
        var serverUser = ServerUser.CreateNew(
            "ManicTime",
            user.UserKey,
            user.Username,
            user.DisplayName,
            null,
            null,
            null,
            lockHash,
            1,
            null);
        
        var isAllowed = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        // When the license is full, the user is still created but saved in archived form.
        if (!isAllowed)
        {
            serverUser = serverUser.Archive();
        }

        var users = await _userDatabase
            .SaveAsync(serverUser, cancellationToken)
            .ConfigureAwait(false);

        return users;
    }
    
    public async Task<ServerUser?> DeleteUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        // Not a real delete, but just archive/deactivation of the user
        var users = await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
        // Matches the user by type and key, not by id.
        var user = users.SingleOrDefault();
        if (user == null)
        {
            return null;
        }

        // Deactivates the user instead of removing the row, and returns the record as saved.
        var deactivatedUser = user.Deactivate();
        return await _userDatabase.SaveAsync(deactivatedUser, cancellationToken).ConfigureAwait(false);
    }
}
