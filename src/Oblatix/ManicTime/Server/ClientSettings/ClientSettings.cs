using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server.ClientSettings;

/// <summary>
/// The settings handed to clients. Global is the JSON object of the global part, one section per
/// key of ClientSettingsConnectionKeys.
/// </summary>
public record ClientSettings
{
    public string Global { get; init; }

    public ClientSettingsGlobalDto DeserializeGlobal() => JsonConvert.DeserializeObject<ClientSettingsGlobalDto>(Global ?? "{}");
}

public static class ClientSettingsConnectionKeys
{
    public const string License = nameof(ClientSettingsGlobalDto.Licensing);
}

/// <summary>
/// A JSON object changed one key at a time; the other keys stay as they were.
/// </summary>
public class DynamicSettings(string json)
{
    private readonly JObject _settings = json == null ? new JObject() : JObject.Parse(json);

    public DynamicSettings Update(string key, object value)
    {
        _settings[key] = JToken.FromObject(value);
        return this;
    }

    public string Serialize() => _settings.ToString(Formatting.None);
}
