using System.Reflection;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// The request types (implementations of IRequest&lt;&gt;) of the given assemblies by class name.
/// </summary>
public class RequestTypeCache(params Assembly[] assemblies)
{
    private readonly Dictionary<string, Type> _types = assemblies.SelectMany(a => a.GetTypes())
        .Where(t => !t.IsAbstract && t.EnumerateInterfaceTypes(typeof(IRequest<>)).Any()).ToDictionary(t => t.Name);

    public Type? GetType(string name)
    {
        return _types.GetValueOrDefault(name);
    }
}
