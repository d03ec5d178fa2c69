namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

/// <summary>
/// When tracking is on: per weekday, the time ranges ("hh:mm") in which it is enabled.
/// </summary>
public class TrackingScheduleDto
{
    public Day[] Days { get; set; }
}

public class Day
{
    public Day()
    {
    }

    public Day(int dayOfWeek, TrackingEnabledDto[] enabled)
    {
        DayOfWeek = dayOfWeek;
        Enabled = enabled;
    }

    /// <summary>
    /// As System.DayOfWeek: 0 is Sunday.
    /// </summary>
    public int DayOfWeek { get; set; }
    public TrackingEnabledDto[] Enabled { get; set; }
}

public class TrackingEnabledDto
{
    public TrackingEnabledDto()
    {
    }

    public TrackingEnabledDto(string from, string to)
    {
        From = from;
        To = to;
    }

    public string From { get; set; }
    public string To { get; set; }
}
