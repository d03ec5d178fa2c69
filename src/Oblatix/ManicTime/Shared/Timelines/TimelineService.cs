/*
 * Reads rows of the Timelines table into Timeline records and deletes a timeline by its key. Both
 * read methods share the same SELECT and reader, so each Timeline is built the same way. A delete
 * that removes a row is logged together with its reason.
 */
using System.Data.Common;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Core.Database;
using Oblatix.ManicTime.Shared.ScreenshotStorage.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// Timelines in the Timelines table. Deleting a timeline deletes its change log with it (the
/// foreign keys cascade).
/// </summary>
public class TimelineService(ManicTimeDbConnection db, ILoggerFactory loggerFactory) : ITimelineService
{
    /// <summary>
    /// Read takes the columns by position, so these columns must stay in this order.
    /// </summary>
    private const string Select = "SELECT TimelineId, TimelineKey, UserId, SchemaName, Home, DeviceName FROM Timelines";

    public async Task<Timeline?> GetTimelineAsync(string key, CancellationToken cancellationToken)
    {
        // Returns null when no timeline has the key, and SingleOrDefault throws if more than one
        // row matches.
        return (await db.QueryAsync(Select + " WHERE TimelineKey = @key", Read, cancellationToken, ("@key", key))).SingleOrDefault();
    }

    public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
    {
        return (await db.QueryAsync(Select + " ORDER BY TimelineId", Read, cancellationToken)).ToArray();
    }

    public async Task DeleteTimelineAsync(string timelineKey, string reason, object systemEnvironment = null, CancellationToken cancellationToken = default)
    {
        // ExecuteAsync returns the count of affected rows, so deleting an unknown key logs nothing
        // and has no other effect.
        if (await db.ExecuteAsync("DELETE FROM Timelines WHERE TimelineKey = @key", cancellationToken, ("@key", timelineKey)) > 0)
        {
            loggerFactory.CreateLogger<TimelineService>().LogInformation("Timeline {timelineKey} deleted: {reason}", timelineKey, reason);
        }
    }

    private static Timeline Read(DbDataReader reader)
    {
        // A NULL Home or DeviceName becomes null, and a null DeviceName makes GetDeviceDisplayName
        // return the fallback name.
        return new Timeline(reader.GetInt32(0), reader.GetString(1), reader.GetInt32(2), new ChangeLogSchema(new ChangeLogSchemaType(reader.GetString(3))),
            reader.IsDBNull(4) ? null : reader.GetString(4), reader.IsDBNull(5) ? null : reader.GetString(5));
    }
}
