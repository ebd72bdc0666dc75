/*
 * Clone deep-copies through a JSON round trip with JSON.options, so only members the serializer
 * writes survive. The type helpers round-trip Type objects through their names.
 */
namespace BusXplorer.Utils;

public static class ObjectUtil
{
    public static T Clone<T>(T origin)
    {
        string data = JSON.Serialize(origin);
        return JSON.Deserialize<T>(data)!;
    }

    public static string SerializeType(this Type type)
    {
        return type.AssemblyQualifiedName ?? type.FullName ?? type.ToString();
    }

    public static Type? DeserializeType(string type)
    {
        return Type.GetType(type);
    }
}
