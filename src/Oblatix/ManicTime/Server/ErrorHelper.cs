/*
 * Builds an error message for a failing timeline, adding the owner's display name, the device name
 * and the schema type name when the timeline can be found. The lookup logs and swallows its own
 * failures and returns null. In that case the message falls back to just the key and the
 * exception.
 */
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server;

public class ErrorHelper
{
    private readonly ITimelineService _timelineService;
    private readonly IUserDatabase _userDatabase;

    public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
    {
        _timelineService = timelineService;
        _userDatabase = userDatabase;
    }

    public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken)
    {
        var timelineInfo = await GetTimelineInfoAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        return timelineInfo == null ? $"Error on timeline {timelineKey}. {ex}" : $"Error on timeline {timelineInfo.Item1}, {timelineInfo.Item2}, {timelineInfo.Item3}, {timelineInfo.Item4}. {ex}";
    }

    private async Task<Tuple<string, string, string, string>?> GetTimelineInfoAsync(string timelineKey, CancellationToken cancellationToken)
    {
        try
        {
            var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (timeline == null) return null;
            // Takes the one user matching the owner id, or null if there is none; SingleOrDefault
            // throws on more than one match, and the catch below turns that into a null result.
            var user = (await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false)).SingleOrDefault();
            return Tuple.Create(timelineKey, user == null ? "" : user.DisplayName, timeline.GetDeviceDisplayName(null), timeline.Schema.Type.Name);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
            return null;
        }
    }
}
