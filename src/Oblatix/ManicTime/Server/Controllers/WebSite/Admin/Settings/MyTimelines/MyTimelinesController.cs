using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared.ScreenshotStorage.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

[Route("ui-api/my-timelines")]
public class MyTimelinesController(MyTimelinesControllerService myTimelinesControllerService, ITimelineService timelineService,
    ServerTagTimelineService serverTagTimelineService, IUserDatabase userDatabase, IAuthorizationTokenAccessor authorizationTokenAccessor) : Controller
{
    /// <summary>
    /// The signed-in user's timelines; a tag timeline other than the server tag timeline can be
    /// merged into it.
    /// </summary>
    [Authorize]
    [HttpGet]
    public async Task<TimelineViewModel[]> Get(CancellationToken cancellationToken)
    {
        var userId = authorizationTokenAccessor.Token.UserId;
        var user = (await userDatabase.GetUsersAsync(cancellationToken, userId)).SingleOrDefault();
        var serverTagTimeline = await serverTagTimelineService.GetServerTagTimelineAsync(userId, cancellationToken);
        return (await timelineService.GetTimelinesAsync(cancellationToken)).Where(t => t.OwnerId == userId).Select(t => new TimelineViewModel
        {
            Username = user?.Username,
            TimelineKey = t.TimelineKey,
            SchemaName = t.Schema.Type.Name,
            DeviceDisplayName = t.GetDeviceDisplayName(null),
            CanMerge = t.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name && t.TimelineKey != serverTagTimeline?.TimelineKey,
        }).ToArray();
    }

    [Authorize]
    [HttpPost("{timelineKey}/merge")]
    public async Task Merge(string timelineKey, CancellationToken cancellationToken)
    {
        await myTimelinesControllerService.MergeTimelineIntoServerTagTimelineAsync(timelineKey, cancellationToken);
    }
}
