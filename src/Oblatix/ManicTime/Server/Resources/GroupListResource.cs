namespace Oblatix.ManicTime.Server.Resources;

/// <summary>
/// A list of groups as a legacy timeline sends it.
/// </summary>
public class GroupListResource
{
    public string Color { get; set; }
    public string[] GroupIds { get; set; }
}
