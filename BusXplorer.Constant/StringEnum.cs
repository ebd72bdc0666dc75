using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace BusXplorer.Constant;

/// <summary>
/// Base of the string enums: each instance registers itself under its type and Value, so a value
/// read from the wire finds the same static instance again.
/// </summary>
public abstract class StringEnum
{
    private static readonly ConcurrentDictionary<(Type, string), StringEnum> values = new();

    public string Value { get; }

    protected StringEnum(string value)
    {
        Value = value;
        values[(GetType(), value)] = this;
    }

    /// <summary>
    /// Runs the type's static initialiser first, so a lookup works before any instance was touched.
    /// </summary>
    public static StringEnum? FromValue(Type type, string value)
    {
        RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        return values.GetValueOrDefault((type, value));
    }

    public static T? FromValue<T>(string value) where T : StringEnum => (T?)FromValue(typeof(T), value);

    public override string ToString() => Value;
}
