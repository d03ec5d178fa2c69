/*
 * Collects one schema's activities from every timeline the user owns. For each timeline it loads
 * the change log and keeps the latest values for each group id. Each activity's interval is
 * clipped to run from the first day's midnight to the midnight after the last day, and only
 * activities left with a positive length are kept, each paired with its group's values.
 */
using Oblatix.ManicTime.Shared.ScreenshotStorage.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.UiHandlers;

/// <summary>
/// The activities of a user's timelines of one schema, cut to a range of days in the activities'
/// own clock time, each with the values of its group.
/// </summary>
public abstract class TimelineActivityReader(ITimelineService timelineService, ChangeLogDatabase changeLog, ChangeLogSchema schema)
{
    public async Task<List<SourceActivity>> ReadAsync(int userId, DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        var rangeStart = from.ToDateTime(TimeOnly.MinValue);
        // Adding one day makes the end exclusive, so the whole To day is included.
        var rangeEnd = to.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var activities = new List<SourceActivity>();
        foreach (var timeline in (await timelineService.GetTimelinesAsync(cancellationToken)).Where(t => t.OwnerId == userId && t.Schema.Type.Name == schema.Type.Name))
        {
            var changes = await changeLog.GetChangesAsync(timeline.TimelineId, cancellationToken);
            // When a group changed several times, the last change in the returned order supplies
            // its values.
            var groups = changes.Where(c => c.EntityType == "Group").GroupBy(c => c.EntityId).ToDictionary(g => g.Key, g => g.Last().Values);
            foreach (var activity in changes.Where(c => c.EntityType == "Activity"))
            {
                var interval = activity.Values.Get<ActivityTimeInterval>(ActivityTimeInterval.FieldName);
                var start = interval.Start.DateTime < rangeStart ? rangeStart : interval.Start.DateTime;
                var end = interval.End.DateTime > rangeEnd ? rangeEnd : interval.End.DateTime;
                // An activity wholly outside the range clips to a start that is not before its end
                // and is dropped. Example: 23:00 on the day before From to 01:00 on From is kept
                // as 00:00–01:00.
                if (start < end)
                {
                    // If no group change exists for the activity's groupId, Group is null.
                    activities.Add(new SourceActivity(activity.Values, groups.GetValueOrDefault(activity.Values.Get<int>("groupId")), start, end));
                }
            }
        }
        return activities;
    }
}

/// <summary>
/// Start and End hold the clipped times, not the activity's stored interval.
/// </summary>
public record SourceActivity(EntityValues Values, EntityValues? Group, DateTime Start, DateTime End);
