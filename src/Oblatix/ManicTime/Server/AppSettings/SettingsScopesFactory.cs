/*
 * Returns the global scope, then a User scope keyed by the id as text.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.AppSettings;

public static class SettingsScopesFactory
{
    public static SettingsScope[] Create(int userId)
    {
        return new[] { SettingsScope.Global, new SettingsScope("User", userId.ToString()) };
    }
}
