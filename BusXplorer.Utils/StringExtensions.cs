/*
 * True only for a non-empty string made entirely of checker: "000" with '0' is true, and "" is
 * false.
 */
namespace BusXplorer.Utils;

public static class StringExtensions
{
	public static bool IsAllSameValue(this string value, char checker)
	{
		var len = value.Length;
		if (len == 0)
			return false;
		if (value[0] != checker)
			return false;
		for (int i = 1; i < len; ++i)
		{
			if (value[i] != checker)
				return false;
		}

		return true;
	}
}
