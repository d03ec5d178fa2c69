/*
 * Names one screenshot by the OpenID Connect user, environment, screenshot time and sequence
 * number. The factory copies its four arguments into the matching settable properties without
 * checking them, so null or empty identifiers pass through unchanged.
 */
using System;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
    public class ScreenshotDocumentsResource
    {
        public string OpenIdConnectUserId { get; set; }
        public string EnvironmentId { get; set; }
        public DateTimeOffset ScreenshotTime { get; set; }
        public long Sequence { get; set; }

        public static ScreenshotDocumentsResource Create(string OpenIdConnectUserId, string environmentId, DateTimeOffset screenshotTime, long sequence)
        {
            return new ScreenshotDocumentsResource
            {
                OpenIdConnectUserId = OpenIdConnectUserId,
                EnvironmentId = environmentId,
                ScreenshotTime = screenshotTime,
                Sequence = sequence
            };
        }
    }
}
