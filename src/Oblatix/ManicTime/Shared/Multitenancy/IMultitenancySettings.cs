using Microsoft.Extensions.Configuration;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }

    bool IsShared { get; }
}

/// <summary>
/// Read from the Multitenancy section of the configuration.
/// </summary>
public class MultitenancySettings(IConfiguration configuration) : IMultitenancySettings
{
    public bool Enabled => configuration.GetValue<bool>("Multitenancy:Enabled");

    public bool IsShared => configuration.GetValue<bool>("Multitenancy:IsShared");
}
