/*
 * Checks a license key and stores it in the global client settings. For a DefaultLocalLicense the
 * name and code must match a user known to ClientSettingsProvider, or an InvalidOperationException
 * is thrown before anything is written. The key is then formatted into a
 * ClientSettingsLicensingDto and saved under the License key of the Global settings through a
 * global-scope updater. UpdaterRegistrationModule registers this class and LicenseStatusProvider
 * with Autofac.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseSettingsUpdater
{
    private readonly GlobalAppSettings globalAppSettings;
    private readonly ClientSettingsProvider clientSettingsProvider;

    public LicenseSettingsUpdater(GlobalAppSettings globalAppSettings, ClientSettingsProvider clientSettingsProvider)
    {
        this.globalAppSettings = globalAppSettings;
        this.clientSettingsProvider = clientSettingsProvider;
    }
    public async Task UpdateLicenseAsync(LicenseKey request, CancellationToken cancellationToken = default)
    {
        // Only default local licenses are checked against a known user; other license types go
        // straight to storage.
        if (request.Type == LicenseType.DefaultLocalLicense)
        {
            var user = clientSettingsProvider.SelectUserByLicenseType(request.Name, request.Code);
            if (user == null)
            {
                throw new InvalidOperationException("Unknown user is specified for settings");
            }
        }
        var licensingDto = new ClientSettingsLicensingDto
        {
            License = request.Format(),
        };
        // The commit is awaited inside the using block, so the change is saved before the updater
        // is disposed.
        using (var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false))
        {
            var globalAppSettingsDynamic = updater.GetClientSettings();
            // The with expression replaces only Global and keeps the other members of the client
            // settings. Inside Global, only the License entry is updated before it is serialized
            // back.
            globalAppSettingsDynamic = globalAppSettingsDynamic with { Global = new DynamicSettings(globalAppSettingsDynamic.Global).Update(ClientSettingsConnectionKeys.License, licensingDto).Serialize() };
            updater.SetClientSettings(globalAppSettingsDynamic);
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
public class UpdaterRegistrationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // SingleInstance gives one shared instance per container.
        builder.RegisterType<LicenseStatusProvider>().SingleInstance();
        builder.RegisterType<LicenseSettingsUpdater>().SingleInstance();
    }
}
