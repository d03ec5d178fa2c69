using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Settings stored under a root key of their own. The deployment content is the tracker's setup;
/// the deployment file the legacy client's, null until one is saved.
/// </summary>
public static class GlobalAppSettingsExtensions
{
    public static ClientSettings GetClientSettings(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<ClientSettings>(nameof(ClientSettings)) ?? new ClientSettings();
    }

    public static void SetClientSettings(this IGlobalAppSettingsUpdater updater, ClientSettings value)
    {
        updater.Set(nameof(ClientSettings), value);
    }

    public static DeploymentFileDto GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<DeploymentFileDto>("DeploymentContent");
    }

    public static void SetDeploymentContent(this IGlobalAppSettingsUpdater updater, DeploymentFileDto value)
    {
        updater.Set("DeploymentContent", value);
    }

    public static JsonDeploymentFile GetDeploymentFile(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<JsonDeploymentFile>("DeploymentFile");
    }

    public static void SetDeploymentFile(this IGlobalAppSettingsUpdater updater, JsonDeploymentFile value)
    {
        updater.Set("DeploymentFile", value);
    }
}
