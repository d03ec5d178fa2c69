/*
 * Builds the categories report. The reader loads the signed-in user's Application timeline
 * activities, already clipped to the requested days. They are grouped by their group's name, the
 * clipped durations in each group are summed, and the rows are sorted from longest to shortest.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.ScreenshotStorage.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

/// <summary>
/// The signed-in user's application time from From to To (whole days), one row per group.
/// </summary>
[UiRequest(UiRequestAccess.Reports)]
public record CategoriesRequest(DateOnly From, DateOnly To) : IRequest<IAsyncEnumerable<CategoryRow>>;

public record CategoryRow(string GroupName, TimeSpan Duration);

/// <summary>
/// Fixes the shared reader to the Application schema; all of the reading logic lives in
/// TimelineActivityReader.
/// </summary>
public class CategoriesRequestSourceDataReader(ITimelineService timelineService, ChangeLogDatabase changeLog)
    : TimelineActivityReader(timelineService, changeLog, ChangeLogSchemas.Application);

public class CategoriesRequestHandler(CategoriesRequestSourceDataReader reader, IAuthorizationTokenAccessor authorizationTokenAccessor)
    : IRequestHandler<CategoriesRequest, IAsyncEnumerable<CategoryRow>>
{
    public async Task<IAsyncEnumerable<CategoryRow>> HandleAsync(CategoriesRequest request, CancellationToken cancellationToken)
    {
        var activities = await reader.ReadAsync(authorizationTokenAccessor.Token.UserId, request.From, request.To, cancellationToken);
        // An activity whose group was not found has a null Group, so all such activities share one
        // row with a null GroupName. Example: two clipped activities of 1 h and 30 min in the same
        // group give one row of 1:30.
        return activities.GroupBy(a => a.Group?.Get<string>("name"))
            .Select(g => new CategoryRow(g.Key, TimeSpan.FromTicks(g.Sum(a => (a.End - a.Start).Ticks))))
            .OrderByDescending(r => r.Duration).ToAsyncEnumerable();
    }
}
