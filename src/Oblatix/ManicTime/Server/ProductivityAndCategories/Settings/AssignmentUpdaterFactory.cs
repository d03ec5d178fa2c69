using Oblatix.ManicTime.Server.Core.Database;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.Settings;

public record Assignment(int AssignmentId, int UserId);

/// <summary>
/// Users' category assignments in the Assignments table.
/// </summary>
public class AssignmentUpdaterFactory(ManicTimeDbConnection db)
{
    public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken)
    {
        var assignments = await db.QueryAsync("SELECT AssignmentId, UserId FROM Assignments", r => new Assignment(r.GetInt32(0), r.GetInt32(1)), cancellationToken);
        return new AssignmentUpdater(db, assignments);
    }

    public UserAssignments GetOrCreate(int userId) => new(db, userId);
}

/// <summary>
/// Deletions are written by CommitAsync only.
/// </summary>
public sealed class AssignmentUpdater(ManicTimeDbConnection db, List<Assignment> assignments) : IDisposable
{
    private readonly List<Assignment> _deleted = new();

    public void DeleteAll() => DeleteRange(_ => true);

    public void DeleteRange(Func<Assignment, bool> predicate)
    {
        _deleted.AddRange(assignments.Where(predicate));
        assignments.RemoveAll(a => predicate(a));
    }

    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        foreach (var assignment in _deleted)
        {
            await db.ExecuteAsync("DELETE FROM Assignments WHERE AssignmentId = @id", cancellationToken, ("@id", assignment.AssignmentId));
        }
        _deleted.Clear();
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// The assignments of one user.
/// </summary>
public class UserAssignments(ManicTimeDbConnection db, int userId)
{
    /// <summary>
    /// Drops the user's assignments once the user is gone or marked as deleted.
    /// </summary>
    public Task ForceUpdate(CancellationToken cancellationToken)
    {
        return db.ExecuteAsync("DELETE a FROM Assignments a LEFT JOIN Users u ON u.UserId = a.UserId WHERE a.UserId = @userId AND (u.UserId IS NULL OR u.Deleted = 1)",
            cancellationToken, ("@userId", userId));
    }
}
