using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>
/// Copies the tag activities of one timeline into another, as new entities of the target.
/// </summary>
public class TagImportService(ChangeLogDatabase changeLog)
{
    /// <summary>
    /// An activity counts as already in the target when the target has one with the same name
    /// (its tags) and time interval.
    /// </summary>
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode tagMode, CancellationToken cancellationToken)
    {
        var targetChanges = await changeLog.GetChangesAsync(target.TimelineId, cancellationToken);
        var existing = targetChanges.Where(c => c.EntityType == "Activity").Select(Identity).ToHashSet();
        var nextEntityId = targetChanges.Select(c => c.EntityId).DefaultIfEmpty(0).Max() + 1;
        var imported = (await changeLog.GetChangesAsync(source.TimelineId, cancellationToken))
            .Where(c => c.EntityType == "Activity" && existing.Add(Identity(c)))
            .Select((c, i) => c with { EntityId = nextEntityId + i }).ToArray();
        await changeLog.AddChangesAsync(target.TimelineId, imported, cancellationToken);
    }

    private static (string, ActivityTimeInterval) Identity(Change activity)
    {
        return (activity.Values.Get<string>("name"), activity.Values.Get<ActivityTimeInterval>(ActivityTimeInterval.FieldName));
    }
}
