/*
 * Gives System.Text.Json a FlexibleConverter<T> for any C# enum and for the seven listed primitive
 * types. CreateConverter builds the closed generic type by reflection, so it needs a public
 * parameterless constructor on it. Nullable forms such as int? are not in the list, so CanConvert
 * returns false for them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BusXplorer.Utils.Converter;

/// <summary>
/// Serves FlexibleConverter&lt;T&gt; for numbers, bool, string and C# enums.
/// </summary>
public class FlexibleConverterFactory : JsonConverterFactory
{
    private static readonly Type[] types = [typeof(int), typeof(long), typeof(float), typeof(double), typeof(decimal), typeof(bool), typeof(string)];

    public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum || types.Contains(typeToConvert);

    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        return (JsonConverter?)Activator.CreateInstance(typeof(FlexibleConverter<>).MakeGenericType(typeToConvert));
    }
}
