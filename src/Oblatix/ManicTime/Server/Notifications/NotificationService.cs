using Oblatix.ManicTime.Server.Core.Database;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// Notifications are rows of the Notifications table; nothing is mailed.
/// </summary>
public class NotificationService(ManicTimeDbConnection db)
{
    public const string WelcomeKind = "Welcome";

    /// <summary>
    /// Stores one welcome message per user; a user who already has one gets another only with
    /// resetIfAlreadySent. This server sends no mail, so it has no sending limits to bypass.
    /// </summary>
    public async Task SendWelcomeMessageForNewUsersAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken, bool bypassLimits, bool resetIfAlreadySent)
    {
        foreach (var user in users)
        {
            if (resetIfAlreadySent)
            {
                await db.ExecuteAsync("DELETE FROM Notifications WHERE UserId = @userId AND Kind = @kind", cancellationToken, ("@userId", user.UserId), ("@kind", WelcomeKind));
            }
            await db.ExecuteAsync("INSERT INTO Notifications (UserId, Kind, Created) SELECT @userId, @kind, UTC_TIMESTAMP() FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM Notifications WHERE UserId = @userId AND Kind = @kind)",
                cancellationToken, ("@userId", user.UserId), ("@kind", WelcomeKind));
        }
    }

    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
    {
        return db.ExecuteAsync("DELETE FROM Notifications WHERE UserId = @userId", cancellationToken, ("@userId", userId));
    }
}
