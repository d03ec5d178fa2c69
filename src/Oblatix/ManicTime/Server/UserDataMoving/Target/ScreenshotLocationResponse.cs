/*
 * Response body with a single settable Location string, null until assigned.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
    public class ScreenshotLocationResponse
    {
        public string Location { get; set; }
    }
}
