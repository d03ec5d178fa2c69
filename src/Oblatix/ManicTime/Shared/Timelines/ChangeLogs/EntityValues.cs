using System.Text.Json;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// The field values of one entity by camel-cased field name; a later value of a name replaces an
/// earlier one.
/// </summary>
public class EntityValues(IReadOnlyDictionary<string, object> values)
{
    public IReadOnlyDictionary<string, object> Values { get; } = values;

    public static EntityValues CreateNonNullValues(params KeyValuePair<string, object?>[] values)
    {
        var nonNullValues = new Dictionary<string, object>();
        foreach (var (name, value) in values.Where(v => v.Value != null))
        {
            nonNullValues[name] = value;
        }
        return new EntityValues(nonNullValues);
    }

    /// <summary>
    /// The value as T, whether it was set in memory or read back from the database as JSON;
    /// default when the field is missing.
    /// </summary>
    public T Get<T>(string name)
    {
        return Values.TryGetValue(name, out var value) ? JsonSerializer.SerializeToElement(value).Deserialize<T>() : default;
    }
}
