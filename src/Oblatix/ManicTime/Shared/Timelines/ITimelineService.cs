/*
 * Looks up a timeline by key, lists all timelines, and deletes one timeline by key with a reason.
 */
namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string key, CancellationToken cancellationToken);

    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, object systemEnvironment = null, CancellationToken cancellationToken = default);
}
