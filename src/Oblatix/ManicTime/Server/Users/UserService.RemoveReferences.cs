/*
 * Deletes everything tied to one server user, and then the user record itself. The first group of
 * deletions runs inside a user-context scope built for that user, which the finally block
 * disposes. The later steps (teams, work-time settings, screenshots, user-scoped app settings and
 * assignments) run after that scope is gone. With multitenancy on, leave types, tag combination
 * lists and all assignments are cleared; otherwise only this user's assignments go. Steps run one
 * after another, so an exception stops the rest and leaves the user record in place.
 */
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.LeaveOfAbsence;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Teams;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Oblatix.ManicTime.Server.Notifications;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.RemoveAllUserReferences");

        // Declared outside the try so the finally block can reach it; it stays null if building
        // the context throws, hence the null-conditional dispose.
        IDisposable? disposable = null;
        try {
            var uc = new UserContext(user, AuthorizationToken.NotSet, SettingsScopesFactory.Create(user.UserId));
            disposable = _userContextScopeFactory.Create(uc);

            await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);

            await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
            await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
            await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

            // Every annual leave entry is loaded and filtered in memory, so only entries whose
            // leave data names this user are deleted.
            var leavesForUser = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(leave => leave.LeaveData.UserId == user.UserId).ToArray();

            foreach (var leave in leavesForUser) {
                // Passes CancellationToken.None, so once the loop starts, each delete ignores the
                // caller's token.
                await _annualLeaveDatabase.DeleteAsync(leave.Id, CancellationToken.None).ConfigureAwait(false);
            }

            if (_multitenancySettings.Enabled) {
                await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken);
                await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken);
            }

            // This branch wipes every assignment rather than filtering by user. The later
            // non-multitenant branch removes only this user's assignments, so exactly one of the
            // two runs.
            if (_multitenancySettings.Enabled) {
                using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                assignmentUpdater.DeleteAll();
                await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally {
            disposable?.Dispose();
        }

        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        foreach (var team in teams) {
            // Only teams that list the user as a member are rewritten and saved.
            if (team.Members.Any(c => c.RelatedUserId == user.UserId)) {
                await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
            }
        }

        await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        await DeleteWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);

        await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

        // Opens an updater over the single "User" scope keyed by this user's id, deletes each of
        // its root keys and commits once.
        using (var uo = await _globalAppSettings.GetUpdaterAsync(new[] {new SettingsScope("User", user.UserId.ToString())}, null, cancellationToken).ConfigureAwait(false)) {
            foreach (var rootKey in uo.GetAllRootKeys()) {
                uo.Delete(rootKey, DeleteOptions.None);
            }

            await uo.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        if (!_multitenancySettings.Enabled) {
            using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
            assignmentUpdater.DeleteRange(a => a.UserId == user.UserId);
            await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // The user record is removed last, after every step that refers to it has finished.
        await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
    }
}
