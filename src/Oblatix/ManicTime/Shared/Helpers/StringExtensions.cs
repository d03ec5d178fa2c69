/*
 * Small string helpers for case-insensitive comparison, line splitting and changing the case of
 * the first letter.
 */
namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringExtensions
{
    public static bool EqualsIgnoringCase(this string value, string other)
    {
        return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
    }

    public static string[] SplitIntoLines(this string value, StringSplitOptions options)
    {
        // "\r\n" is listed first, so "a\r\nb" splits into "a" and "b" with no empty entry between
        // them.
        return value.Split(new[] { "\r\n", "\r", "\n" }, options);
    }

    public static string ToCamelCase(this string value)
    {
        // Only the first character changes, so "UserId" becomes "userId"; null and empty strings
        // come back unchanged.
        return string.IsNullOrEmpty(value) ? value : char.ToLowerInvariant(value[0]) + value.Substring(1);
    }

    public static string ToPascalCase(this string value)
    {
        return string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value.Substring(1);
    }
}
