using System;

namespace BusXplorer.Utils;

public static class DateUtils
{
    public const string DefaultFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// 时间戳转日期
    /// </summary>
    /// <param name="unixTimestamp">时间戳</param>
    /// <param name="format">格式,默认为yyyy-MM-dd HH:mm:ss</param>
    /// <returns></returns>
    public static string TimestampFormat(long unixTimestamp, string format = DefaultFormat)
    {
        // The value is in milliseconds, not seconds, and is formatted as UTC (offset zero), not
        // local time.
        return DateTimeOffset.FromUnixTimeMilliseconds(unixTimestamp).ToString(format);
    }

    /// <summary>
    /// 时间转字符串
    /// </summary>
    /// <param name="dateTime">DateTime</param>
    /// <param name="format">格式,默认为yyyy-MM-dd HH:mm:ss</param>
    public static string TimestampFormat(DateTime dateTime, string format = DefaultFormat)
    {
        // Formatting uses the current culture for any culture-dependent parts of format.
        return dateTime.ToString(format);
    }
}
