namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// One level of settings, such as the global one or one user's ("User", "42").
/// </summary>
public record SettingsScope(string Type, string Id)
{
    public static readonly SettingsScope Global = new("Global", "");

    public static readonly SettingsScope Tenant = new("Tenant", "");
}

public enum DeleteOptions
{
    None
}
