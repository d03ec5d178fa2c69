/*
 * Holds a license type with a trimmed name and code, and converts between that record and its text
 * form. Format and Parse use the same shapes: "None", or name and code joined by a hyphen.
 */
using System;

internal record LicenseKey(LicenseType Type, string Name, string Code)
{
    /// <summary>
    /// Replaces the positional value with a trimmed copy, so " Acme " is stored as "Acme"; null
    /// stays null.
    /// </summary>
    public string Name { get; } = Name != null ? Name.Trim() : null;

    public string Code { get; } = Code != null ? Code.Trim() : null;

    public static LicenseKey Create(string name, string code)
    {
        return new LicenseKey(LicenseType.Standard, name, code);
    }

    public string Format()
    {
        if (Type == LicenseType.None)
        {
            return "None";
        }

        // A standard key without a name or a code formats as an empty string.
        if (Type == LicenseType.Standard && string.IsNullOrEmpty(Name) is false && string.IsNullOrEmpty(Code) is false)
        {
            return Name + "-" + Code;
        }

        return string.Empty;
    }

    public static LicenseKey Parse(string licenseText)
    {
        if (string.IsNullOrWhiteSpace(licenseText))
        {
            return null;
        }

        // Only this exact text, as produced by Format, gives a None key.
        if (licenseText == "None")
        {
            return new LicenseKey(LicenseType.None, null, null);
        }

        var parts = licenseText.Split("-", StringSplitOptions.None);
        // Only the first two hyphen-separated parts are used: "Acme-123" gives name "Acme" and
        // code "123".
        return new LicenseKey(LicenseType.Standard, parts[0], parts[1]);
    }

    public static readonly LicenseKey Empty = new(LicenseType.None, null, null);
}
