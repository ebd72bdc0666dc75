/*
 * A System.Text.Json converter for T that accepts mismatched JSON. Quoted values are converted to
 * T, numbers are read into the common numeric types or into text, and true or false is read into
 * bool. Any other token, or a pairing not listed, gives default(T). A conversion that throws is
 * caught, logged as a warning through Logger, and also gives default. Write emits booleans and the
 * listed numeric types as JSON values, null as null, and anything else as its ToString text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BusXplorer.Utils.Converter;

public class FlexibleConverter<T> : JsonConverter<T>
{
    public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        try
        {
            // Strings are accepted for any T: enum names ignoring case, others through
            // Convert.ChangeType in the invariant culture, so "1.5" reads as 1.5 everywhere.
            if (reader.TokenType == JsonTokenType.String)
            {
                var str = reader.GetString();
                if (typeof(T).IsEnum && str != null)
                {
                    // Enum names match ignoring case, and Enum.Parse also accepts numeric text
                    // such as "2".
                    return (T)Enum.Parse(typeof(T), str, true);
                }
                else if (str != null)
                {
                    return (T)Convert.ChangeType(str, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            if (reader.TokenType == JsonTokenType.Number)
            {
                if (typeof(T) == typeof(int)) return (T)(object)reader.GetInt32();
                if (typeof(T) == typeof(long)) return (T)(object)reader.GetInt64();
                if (typeof(T) == typeof(float)) return (T)(object)reader.GetSingle();
                if (typeof(T) == typeof(double)) return (T)(object)reader.GetDouble();
                if (typeof(T) == typeof(decimal)) return (T)(object)reader.GetDecimal();
                // For a string target, the number is read as a decimal and formatted in the
                // invariant culture, so 12.5 becomes "12.5". A number outside decimal's range
                // throws and ends up in the catch.
                if (typeof(T) == typeof(string)) return (T)(object)string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", reader.GetDecimal());
            }
            if (reader.TokenType == JsonTokenType.True || reader.TokenType == JsonTokenType.False)
            {
                if (typeof(T) == typeof(bool)) return (T)(object)reader.GetBoolean();
            }

        }
        catch
        {
            Logger.Warn("Failed to parse {Type} from JSON", typeof(T).Name);
        }
        
        // Unhandled tokens also reach this line without logging, e.g. a JSON null, or a number
        // read into bool.
        return default;
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        // Enums are written as their name, so the reader above finds them again.
        switch (value)
        {
            case null: writer.WriteNullValue(); break;
            case bool b: writer.WriteBooleanValue(b); break;
            case int i: writer.WriteNumberValue(i); break;
            case long l: writer.WriteNumberValue(l); break;
            case float f: writer.WriteNumberValue(f); break;
            case double d: writer.WriteNumberValue(d); break;
            case decimal m: writer.WriteNumberValue(m); break;
            default: writer.WriteStringValue(value.ToString()); break;
        }
    }
}
