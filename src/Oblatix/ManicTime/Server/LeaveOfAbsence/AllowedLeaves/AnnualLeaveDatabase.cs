using Oblatix.ManicTime.Server.Core.Database;
using Oblatix.ManicTime.Shared.LeaveOfAbsence;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// Annual leave balances, one row per user and year in AnnualLeaves.
/// </summary>
public class AnnualLeaveDatabase(ManicTimeDbConnection db)
{
    /// <summary>
    /// Gives each user a balance for the year where none is stored yet; stored balances stay.
    /// </summary>
    public async Task UpdateBalancesAsync(int year, IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        foreach (var user in users)
        {
            await db.ExecuteAsync("INSERT IGNORE INTO AnnualLeaves (UserId, Year, Days) VALUES (@userId, @year, 0)", cancellationToken, ("@userId", user.UserId), ("@year", year));
        }
    }

    public async Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken)
    {
        return (await db.QueryAsync("SELECT AnnualLeaveId, UserId, Year, Days FROM AnnualLeaves",
            r => new AnnualLeave(r.GetInt32(0), new AnnualLeaveData(r.GetInt32(1), r.GetInt32(2), r.GetDecimal(3))), cancellationToken)).ToArray();
    }

    public Task DeleteAsync(int id, CancellationToken cancellationToken)
    {
        return db.ExecuteAsync("DELETE FROM AnnualLeaves WHERE AnnualLeaveId = @id", cancellationToken, ("@id", id));
    }
}

/// <summary>
/// Leave types of the tenant in LeaveTypes.
/// </summary>
public class LeaveTypeDatabase(ManicTimeDbConnection db)
{
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => db.ExecuteAsync("DELETE FROM LeaveTypes", cancellationToken);
}
