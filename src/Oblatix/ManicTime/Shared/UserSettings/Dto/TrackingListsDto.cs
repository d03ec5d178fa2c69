namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

/// <summary>
/// Which processes and websites are tracked; a null list is not applied.
/// </summary>
public class TrackingListsDto
{
    public bool IncludeChildProcesses { get; set; }
    public string[] ProcessWhitelist { get; set; }
    public string[] ProcessBlacklist { get; set; }
    public string[] WebsiteWhitelist { get; set; }
    public string[] WebsiteBlacklist { get; set; }
}
