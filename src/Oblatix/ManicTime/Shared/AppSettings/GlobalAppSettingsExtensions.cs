using Oblatix.ManicTime.Server.ClientSettings;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Settings stored under a root key of their own.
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
}
