namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// The time of an activity, its "timeInterval" field; valid when the start is before the end.
/// </summary>
public record ActivityTimeInterval(DateTimeOffset Start, DateTimeOffset End)
{
    public const string FieldName = "timeInterval";

    public static ActivityTimeInterval? CreateValidOrNull(DateTimeOffset start, DateTimeOffset end)
    {
        return start < end ? new ActivityTimeInterval(start, end) : null;
    }

    public KeyValuePair<string, object?> CreateFieldValue()
    {
        return new KeyValuePair<string, object?>(FieldName, this);
    }
}
