/*
 * Converts a DateTimeOffset to the same instant as a UTC DateTime.
 */
namespace Oblatix.ManicTime.Shared.Database.Data;

public static class DateTimeExtensions
{
    public static DateTime ToUtcDateTime(this DateTimeOffset value) => value.UtcDateTime;
}
