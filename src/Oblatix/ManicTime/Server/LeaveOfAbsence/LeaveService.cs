using Oblatix.ManicTime.Server.Core.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// Users' leaves in the Leaves table.
/// </summary>
public class LeaveService(ManicTimeDbConnection db)
{
    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        return db.ExecuteAsync("DELETE FROM Leaves WHERE UserId = @userId", cancellationToken, ("@userId", userId));
    }
}
