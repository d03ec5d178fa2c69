/*
 * Covers deleting a user, removing them from custom work time settings, and recording a
 * forgotten-password request. Delete marks the user deleted, saves, and then removes the user's
 * references. The work time cleanup writes through tenant or global settings scope.
 * ForgetPasswordAsync stores an encrypted reset secret and date for an unlocked user found by type
 * and key.
 */
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using System.Linq;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
  public async Task Delete(int userId, CancellationToken cancellationToken = default)
  {
    using var _ = Profiler.Task(nameof(UserService) + "." + nameof(Delete));

    var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
    // A missing or already deleted user is skipped, so a repeated call does nothing here.
    if (user != null && !user.Deleted)
    {
      // The deleted state is saved before references are removed, and the saved record is passed
      // on.
      user = await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);
      await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
    }
  }

  private async Task DeleteWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
  {
    var globalAppSettings = _globalAppSettings.GetSnapshot();
    // Tenant scope is used only when OpenIdConnect authentication and multitenancy are both on.
    var useTenantScope = globalAppSettings.AuthenticationType() == "OpenIdConnect" && globalAppSettings.MultitenancyEnabled();

    // The updater is disposed when the method ends, and it commits only when something was
    // removed.
    using var settings = useTenantScope
      ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
      : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
    var customWorkTimeItems = settings.GetWorkTimeCustomWorkTime();

    // Items restricted to All are left alone. A matching item is removed whole, so an item for
    // users 3 and 7 disappears for user 3 too when user 7 is deleted.
    var customWorkTimeItemsToClean = customWorkTimeItems.Where(item => item.UserScope.UserRestriction == UserRestriction.Users && item.UserScope.UserIds.Contains(userId)).ToArray();
    if (!customWorkTimeItemsToClean.Any())
      return;

    customWorkTimeItems.RemoveRange(customWorkTimeItemsToClean);
    settings.SetWorkTimeCustomWorkTime(customWorkTimeItems);

    await settings.CommitAsync(cancellationToken).ConfigureAwait(false);
  }

  public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default)
  {
    using var _ = Profiler.Task(nameof(UserService) + "." + nameof(ForgetPasswordAsync));

    // Both a non-empty reset secret and a reset date are required.
    if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate == null)
      throw new ArgumentException("ForgetPassword arguments are missing.");

    var existingUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
    // Returns null when the user is not found or is locked, meaning a non-empty LockSecret.
    if (existingUser == null || !string.IsNullOrEmpty(existingUser.LockSecret))
      return null;

    // The reset secret is stored encrypted.
    var user = existingUser.ForgetPassword(TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);
    return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
  }
}
