using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Dollhouse;

/// <summary>
/// The license status read from the license server, with what was last seen of that server.
/// </summary>
internal class DollhouseLicenseReader(GlobalAppSettings globalAppSettings, ClientSettingsProvider clientSettingsProvider)
    : LicenseStatusProvider(globalAppSettings, clientSettingsProvider)
{
    public DollhouseLicenseCache Cache { get; } = new();
}

internal class DollhouseLicenseCache
{
    public bool LicenseServerIsActive { get; set; } = true;
}
