/*
 * Reads all teams with their member lists, and saves one team by setting its name and replacing
 * its whole member list. GetAllAsync loads every TeamMembers row once and matches the rows to
 * teams in memory, so a team with no member rows gets an empty array.
 */
using Oblatix.ManicTime.Server.Core.Database;

namespace Oblatix.ManicTime.Shared.Teams;

public record TeamMember(int RelatedUserId);

public record Team(int TeamId, string Name, TeamMember[] Members)
{
    /// <summary>
    /// Returns a copy without that user's entries and leaves the stored team unchanged until the
    /// copy goes through SaveAsync.
    /// </summary>
    public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.RelatedUserId != userId).ToArray() };
}

/// <summary>
/// Teams in the Teams table and their members in TeamMembers.
/// </summary>
public class TeamDatabase(ManicTimeDbConnection db)
{
    public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken)
    {
        var members = await db.QueryAsync("SELECT TeamId, UserId FROM TeamMembers", r => (TeamId: r.GetInt32(0), UserId: r.GetInt32(1)), cancellationToken);
        // Each team is built with null Members, and the with-expression then fills in the member
        // list.
        return (await db.QueryAsync("SELECT TeamId, Name FROM Teams", r => new Team(r.GetInt32(0), r.GetString(1), null), cancellationToken))
            .Select(t => t with { Members = members.Where(m => m.TeamId == t.TeamId).Select(m => new TeamMember(m.UserId)).ToArray() })
            .ToArray();
    }

    public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
        // All member rows of the team are deleted before the loop inserts one row for each current
        // member.
        await db.ExecuteAsync("UPDATE Teams SET Name = @name WHERE TeamId = @id; DELETE FROM TeamMembers WHERE TeamId = @id", cancellationToken, ("@id", team.TeamId), ("@name", team.Name));
        foreach (var member in team.Members)
        {
            await db.ExecuteAsync("INSERT INTO TeamMembers (TeamId, UserId) VALUES (@id, @userId)", cancellationToken, ("@id", team.TeamId), ("@userId", member.RelatedUserId));
        }
        return team;
    }
}
