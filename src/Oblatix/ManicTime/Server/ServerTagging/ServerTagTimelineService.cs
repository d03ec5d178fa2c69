using Oblatix.ManicTime.Shared.ScreenshotStorage.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging;

/// <summary>
/// The owner's tag timeline kept on the server: the owner's Tag timeline whose home is "server".
/// </summary>
public class ServerTagTimelineService(ITimelineService timelineService)
{
    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken)
    {
        return (await timelineService.GetTimelinesAsync(cancellationToken))
            .FirstOrDefault(t => t.OwnerId == ownerId && t.Home == "server" && t.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name);
    }
}
