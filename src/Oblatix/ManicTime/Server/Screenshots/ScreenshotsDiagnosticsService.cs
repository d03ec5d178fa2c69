using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// Each user's screenshots are kept in DataDir/Screenshots/{user id}.
/// </summary>
public class ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
{
    /// <summary>
    /// Makes sure the user's screenshot folder exists.
    /// </summary>
    public Task CheckUserAsync(ServerUser user, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(GetUserFolder(user.UserId.ToString()));
        return Task.CompletedTask;
    }

    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var folder = GetUserFolder(userId);
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }
        return Task.CompletedTask;
    }

    private string GetUserFolder(string userId) => Path.Combine(globalAppSettings.GetSnapshot().DataDir(), "Screenshots", userId);
}
