namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsGlobalDto
{
    /// <summary>
    /// Until a license is saved, the server runs as a trial.
    /// </summary>
    public ClientSettingsLicensingDto Licensing { get; set; } = new() { License = "None" };
}

public class ClientSettingsLicensingDto
{
    public string License { get; set; }
}
