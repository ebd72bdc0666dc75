/*
 * Parses enum names case-sensitively and also accepts numeric text. A failed parse gives null, or
 * the supplied default, which also covers null input.
 */
namespace BusXplorer.Utils;

public static class EnumUtil
{
    public static T? FromString<T>(string strValue) where T : struct
    {
        if (Enum.TryParse(strValue, out T enumValue))
            return enumValue;
        return null;
    }

    public static T FromString<T>(string? strValue, T defValue) where T : struct
    {
        return FromString<T>(strValue ?? "").GetValueOrDefault(defValue);
    }
}
