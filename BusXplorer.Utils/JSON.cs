/*
 * Shared System.Text.Json settings, with camelCase property names and two converter factories.
 * Serialize and Deserialize use them, and so does ObjectUtil.Clone.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BusXplorer.Utils.Converter;

namespace BusXplorer.Utils;

public static class JSON
{
    public static readonly JsonSerializerOptions options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new FlexibleConverterFactory(), new StringEnumConverterFactory() }
    };

    public static string Serialize(object obj)
    {
        return JsonSerializer.Serialize(obj, options);
    }

    public static T? Deserialize<T>(string json)
    {
        return JsonSerializer.Deserialize<T>(json, options);
    }
    
}
