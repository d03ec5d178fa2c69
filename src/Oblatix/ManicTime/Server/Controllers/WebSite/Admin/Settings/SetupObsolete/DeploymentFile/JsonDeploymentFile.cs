using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

/// <summary>
/// The setup of the legacy client, stored as JSON and handed out as ManicTimeSettings XML. Paths,
/// Database and Server are null when not set.
/// </summary>
public class JsonDeploymentFile
{
    public PathsSettings Paths { get; set; }
    public PrivacyAndNotificationsSettings PrivacyAndNotifications { get; set; } = new();
    public DatabaseSettings Database { get; set; }
    public GeneralSettings General { get; set; } = new();
    public TrackingSettings Tracking { get; set; } = new();
    public ScreenshotsSettings Screenshots { get; set; } = new();
    public ClientSettingsLicensingDto Licensing { get; set; } = new();
    public AutomaticVersionCheckSettings AutomaticVersionCheck { get; set; } = new();
    public SettingsServer Server { get; set; }

    public static ManicTimeSettings CreateManicTimeSettingsFromJson(JsonDeploymentFile file)
    {
        return new ManicTimeSettings
        {
            Upgrade = new ManicTimeSettingsUpgrade { Check = file.AutomaticVersionCheck.Enabled },
            Paths = file.Paths,
            PrivacyAndNotifications = file.PrivacyAndNotifications,
            Database = file.Database,
            General = file.General,
            Tracking = file.Tracking,
            Screenshots = file.Screenshots,
            Licensing = file.Licensing,
            Server = file.Server,
        };
    }
}

public class PathsSettings
{
    public string DataDir { get; set; }
}

public class PrivacyAndNotificationsSettings
{
    public bool ShowTrayIcon { get; set; } = true;
    public bool ComingFromAwayNotification { get; set; }
}

public class DatabaseSettings
{
    public string Password { get; set; }
}

public class GeneralSettings
{
    public bool AllowEdit { get; set; }
}

public class TrackingSettings
{
    public bool AllowOffTheRecord { get; set; }
    public TrackingListsDto TrackingLists { get; set; }
    public TrackingScheduleDto Schedule { get; set; }
    public bool TrackPrivateBrowsing { get; set; }
    public int AwayWhenInactiveFor { get; set; }
}

public class ScreenshotsSettings
{
    public bool EnableScreenshots { get; set; }
}

public class AutomaticVersionCheckSettings
{
    public bool Enabled { get; set; }
}

/// <summary>
/// The server the client publishes to. A null SyncInterval or ApproveTagsType keeps the client's
/// default.
/// </summary>
public class SettingsServer
{
    public string Url { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public SettingsServerTimelineDto[] Timelines { get; set; }
    public bool PublishScreenshots { get; set; }
    public int? SyncInterval { get; set; }
    public ApprovedTagType? ApproveTagsType { get; set; }

    public bool ShouldSerializeSyncInterval() => SyncInterval != null;

    public bool ShouldSerializeApproveTagsType() => ApproveTagsType != null;

    /// <summary>
    /// The form's option ("all" or "approved") as the tags to load; null for any other.
    /// </summary>
    public static ApprovedTagType? ApprovedTagTypeMapper(string option)
    {
        return Enum.TryParse<ApprovedTagType>(option, true, out var type) ? type : null;
    }
}

public enum ApprovedTagType
{
    All,
    Approved,
}

/// <summary>
/// A timeline the client publishes; Home "server" keeps it on the server.
/// </summary>
public class SettingsServerTimelineDto
{
    public string Home { get; set; }
    public string SchemaName { get; set; }
}
