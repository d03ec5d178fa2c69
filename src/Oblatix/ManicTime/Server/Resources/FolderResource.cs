namespace Oblatix.ManicTime.Server.Resources;

/// <summary>
/// A folder of groups as a legacy timeline sends it.
/// </summary>
public class FolderResource
{
    public string DisplayName { get; set; }
    public string Color { get; set; }
    public string DisplayKey { get; set; }
}
