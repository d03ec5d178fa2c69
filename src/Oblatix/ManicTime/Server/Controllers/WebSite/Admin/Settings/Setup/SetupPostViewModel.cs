namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

/// <summary>
/// The setup form. DataFolder is read only when DataFolderOption is "custom"; ClientPassword only
/// when UpdateClientPassword is set.
/// </summary>
public class SetupPostViewModel
{
    public string ServerUrl { get; set; }
    public string DataFolderOption { get; set; }
    public string DataFolder { get; set; }
    public string ClientUsername { get; set; }
    public string ClientPassword { get; set; }
    public bool UpdateClientPassword { get; set; }
}
