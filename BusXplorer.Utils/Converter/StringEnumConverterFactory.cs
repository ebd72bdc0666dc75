/*
 * Lets System.Text.Json read and write any subclass of StringEnum. For each concrete type it
 * builds a generic converter that writes the enum's Value as a JSON string and reads a string back
 * through StringEnum.FromValue.
 */
using BusXplorer.Constant;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BusXplorer.Utils.Converter;

/// <summary>
/// (De)serialises every StringEnum as its Value; an unknown value reads as null.
/// </summary>
public class StringEnumConverterFactory : JsonConverterFactory
{
    /// <summary>
    /// IsSubclassOf is false for StringEnum itself, so only derived types get a converter.
    /// </summary>
    public override bool CanConvert(Type typeToConvert) => typeToConvert.IsSubclassOf(typeof(StringEnum));

    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        // Closing the generic converter over the requested subclass makes Read return that exact
        // type rather than the base class.
        return (JsonConverter?)Activator.CreateInstance(typeof(StringEnumConverter<>).MakeGenericType(typeToConvert));
    }

    private class StringEnumConverter<T> : JsonConverter<T> where T : StringEnum
    {
        public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A JSON null gives a null string, which is looked up as an empty string.
            return StringEnum.FromValue<T>(reader.GetString() ?? string.Empty);
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.Value);
        }
    }
}
