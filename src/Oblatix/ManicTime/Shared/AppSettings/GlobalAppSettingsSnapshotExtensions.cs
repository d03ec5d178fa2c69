/*
 * Reads three values from the program's configuration, not the Settings table, each with a
 * default.
 */
using Microsoft.Extensions.Configuration;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class GlobalAppSettingsSnapshotExtensions
{
    /// <summary>
    /// A relative path resolves against the current directory.
    /// </summary>
    public static string DataDir(this IGlobalAppSettingsSnapshot snapshot)
    {
        return Path.GetFullPath(snapshot.Configuration["DataDir"] ?? "data");
    }

    public static string AuthenticationType(this IGlobalAppSettingsSnapshot snapshot)
    {
        // UserService compares this with "Windows".
        return snapshot.Configuration["AuthenticationType"] ?? "ManicTime";
    }

    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot snapshot)
    {
        // A missing key gives false.
        return snapshot.Configuration.GetValue<bool>("Multitenancy:Enabled");
    }
}
