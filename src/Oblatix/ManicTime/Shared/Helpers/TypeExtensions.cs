namespace Oblatix.ManicTime.Shared.Helpers;

public static class TypeExtensions
{
    /// <summary>
    /// The interfaces of the type that are constructed from the open generic interface, e.g.
    /// IAsyncEnumerable&lt;string&gt; for IAsyncEnumerable&lt;&gt;.
    /// </summary>
    public static IEnumerable<Type> EnumerateInterfaceTypes(this Type type, Type genericInterfaceType)
    {
        return type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == genericInterfaceType);
    }

    public static T? GetCustomAttribute<T>(this Type type, bool inherit) where T : Attribute
    {
        return (T?)Attribute.GetCustomAttribute(type, typeof(T), inherit);
    }
}
