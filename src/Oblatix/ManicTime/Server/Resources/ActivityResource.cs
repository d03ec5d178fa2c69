namespace Oblatix.ManicTime.Server.Resources;

/// <summary>
/// An activity as a legacy timeline sends it; TextData is XML with further fields.
/// </summary>
public class ActivityResource
{
    public string DisplayName { get; set; }
    public string TextData { get; set; }
    public string GroupId { get; set; }
    public string GroupListId { get; set; }
    public bool? IsActive { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
}
