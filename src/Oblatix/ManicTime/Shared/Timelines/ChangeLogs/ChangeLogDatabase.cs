using System.Text.Json;
using Oblatix.ManicTime.Server.Core.Database;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// A timeline's content: its rows of the Changes table, the values stored as JSON.
/// </summary>
public class ChangeLogDatabase(ManicTimeDbConnection db)
{
    public async Task<Change[]> GetChangesAsync(int timelineId, CancellationToken cancellationToken)
    {
        return (await db.QueryAsync("SELECT EntityType, EntityId, EntityValues FROM Changes WHERE TimelineId = @id ORDER BY ChangeId",
            r => new Change(r.GetString(0), r.GetInt32(1), new EntityValues(JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(r.GetString(2))
                .ToDictionary(p => p.Key, p => (object)p.Value))), cancellationToken, ("@id", timelineId))).ToArray();
    }

    /// <summary>
    /// Adds the changes in one statement, so either all or none are stored.
    /// </summary>
    public async Task AddChangesAsync(int timelineId, Change[] changes, CancellationToken cancellationToken)
    {
        if (changes.Length == 0)
        {
            return;
        }
        var rows = changes.Select((_, i) => $"(@timelineId, @type{i}, @id{i}, @values{i})");
        var parameters = changes.SelectMany((c, i) => new (string, object)[] { ("@type" + i, c.EntityType), ("@id" + i, c.EntityId), ("@values" + i, JsonSerializer.Serialize(c.Values.Values)) });
        await db.ExecuteAsync("INSERT INTO Changes (TimelineId, EntityType, EntityId, EntityValues) VALUES " + string.Join(", ", rows), cancellationToken,
            parameters.Append(("@timelineId", timelineId)).ToArray());
    }
}
