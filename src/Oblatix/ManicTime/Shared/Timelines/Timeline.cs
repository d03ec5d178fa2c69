using Oblatix.ManicTime.Shared.ScreenshotStorage.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// A row of the Timelines table. OwnerId is the owner's user id (column UserId); Home is "server"
/// for the owner's server tag timeline.
/// </summary>
public record Timeline(int TimelineId, string TimelineKey, int OwnerId, ChangeLogSchema Schema, string Home, string DeviceName)
{
    public string GetDeviceDisplayName(string unknownDeviceName)
    {
        return DeviceName ?? unknownDeviceName;
    }
}
