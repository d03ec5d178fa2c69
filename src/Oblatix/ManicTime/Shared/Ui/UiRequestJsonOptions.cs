using System.Text.Json;

namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>
/// The JSON of UI requests and their answers: web defaults (camel case, names read in any case).
/// </summary>
public static class UiRequestJsonOptions
{
    public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static readonly JsonSerializerOptions DefaultNotIndented = new(JsonSerializerDefaults.Web);
}
