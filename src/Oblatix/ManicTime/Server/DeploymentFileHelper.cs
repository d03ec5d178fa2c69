using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Normalize with maskPasswords true is for showing a stored file: its passwords are replaced by
/// PasswordMask. With false the file is left as stored. Null files are left alone.
/// </summary>
public static class DeploymentFileHelper
{
    public const string PasswordMask = "********";

    public static void GuardNotNull(object value)
    {
        ArgumentNullException.ThrowIfNull(value);
    }

    public static void AssertSet(DeploymentFileDto file)
    {
        ArgumentNullException.ThrowIfNull(file);
    }

    public static void Normalize(DeploymentFileDto file, bool maskPasswords)
    {
        if (maskPasswords && file?.Server?.Password != null)
        {
            file.Server.Password = PasswordMask;
        }
    }

    public static void Normalize(JsonDeploymentFile file, bool maskPasswords)
    {
        if (maskPasswords && file?.Server?.Password != null)
        {
            file.Server.Password = PasswordMask;
        }
        if (maskPasswords && file?.Database?.Password != null)
        {
            file.Database.Password = PasswordMask;
        }
    }

    /// <summary>
    /// Throws OperationValidationException unless the server URL is an absolute http(s) address and every
    /// scheduled day is a weekday number (0 to 6).
    /// </summary>
    public static void Validate(JsonDeploymentFile file)
    {
        if (file.Server != null && !(Uri.TryCreate(file.Server.Url, UriKind.Absolute, out var url) && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps)))
        {
            throw new OperationValidationException($"Server URL '{file.Server.Url}' is not an http or https address.");
        }
        if (file.Tracking.Schedule?.Days.Any(d => d.DayOfWeek is < 0 or > 6) == true)
        {
            throw new OperationValidationException("Scheduled days must be weekday numbers from 0 to 6.");
        }
    }
}
