using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Users.UsersCache;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService
{
    /// <summary>
    /// Logs what the task throws; the caller does not wait for it.
    /// </summary>
    private void TaskWithExceptionsLoggingContinuation(Task task, CancellationToken cancellationToken)
    {
        task.ContinueWith(t => _logger.LogError(t.Exception, "Background user task failed"), cancellationToken,
            TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    /// <summary>
    /// True while the users counted stay below the license's user limit (the trial's without a
    /// license); archived users count only with includeArchived.
    /// </summary>
    private async Task<bool> IsUserCountBelowLicenseLimitInternalAsync(bool includeArchived, CancellationToken cancellationToken)
    {
        var maxUsers = (_licenseReader.GetStatus() ?? LicenseInfo.Empty).Terms.MaxUsers;
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = includeArchived }, cancellationToken);
        return maxUsers == null || users.Length < maxUsers;
    }

    private async Task<ServerUser> UpdateTableAndInvalidateCache(UsersWriterParameters parameters, CancellationToken cancellationToken)
    {
        var user = (await _userDatabase.GetUsersAsync(cancellationToken, parameters.UserId)).Single();
        return await _userDatabase.SaveAsync(parameters.Change(user), cancellationToken);
    }
}
