namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The tracker's settings file (ManicTimeTrackerSettings.json). _override "forbid" keeps the
/// client from overriding these settings.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsPathsDto Paths { get; set; }
    public ClientSettingsServerDto Server { get; set; }
    public string _override { get; set; }
}

public class ClientSettingsPathsDto
{
    public string DataDir { get; set; }
}

public class ClientSettingsServerDto
{
    public string Url { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string AccessToken { get; set; }
}
