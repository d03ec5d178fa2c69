using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

/// <summary>
/// The legacy client's settings file (ManicTimeSettings.xml).
/// </summary>
public class ManicTimeSettings
{
    public ManicTimeSettingsUpgrade Upgrade { get; set; }
    public PathsSettings Paths { get; set; }
    public PrivacyAndNotificationsSettings PrivacyAndNotifications { get; set; }
    public DatabaseSettings Database { get; set; }
    public GeneralSettings General { get; set; }
    public TrackingSettings Tracking { get; set; }
    public ScreenshotsSettings Screenshots { get; set; }
    public ClientSettingsLicensingDto Licensing { get; set; }
    public SettingsServer Server { get; set; }
}

public class ManicTimeSettingsUpgrade
{
    public bool Check { get; set; }
}
