/*
 * Reads the license text from the global client settings and parses it with LicenseKey.Parse. It
 * then asks the client settings provider to turn the name and code into a license key, and
 * combines both into a LicenseInfo. The result is null when the text is blank or the provider
 * returns null, and LicenseInfo.Empty for "None".
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseStatusProvider
{
    private readonly GlobalAppSettings globalAppSettings;
    private readonly ClientSettingsProvider licenseKeyProcessor;

    public LicenseStatusProvider(GlobalAppSettings globalAppSettings, ClientSettingsProvider licenseKeyProcessor)
    {
        this.globalAppSettings = globalAppSettings;
        this.licenseKeyProcessor = licenseKeyProcessor;
    }

    public LicenseInfo GetStatus()
    {
        var clientSettingsLicensing = globalAppSettings
            .GetSnapshotForGlobalScope()
            .GetClientSettings()
            .DeserializeGlobal()
            .Licensing;

        DeploymentFileHelper.GuardNotNull(clientSettingsLicensing);

        return GetState(clientSettingsLicensing?.License);
    }

    private LicenseInfo GetState(string licenseText)
    {
        var licenseKeyData = LicenseKey.Parse(licenseText);

        // Parse returns null for null or whitespace text, so no license is reported.
        if (licenseKeyData == default)
        {
            return default;
        }

        // A None key has no name or code, so the provider is not asked.
        if (licenseKeyData.Type == LicenseType.None)
        {
            return LicenseInfo.Empty;
        }

        var licenseKey = licenseKeyProcessor.ParseLicenseKey(licenseKeyData.Name, licenseKeyData.Code);

        if (licenseKey == default)
        {
            return default;
        }

        return new LicenseInfo(licenseKeyData, licenseKey);
    }
}
