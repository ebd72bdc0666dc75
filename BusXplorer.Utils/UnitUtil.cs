/*
 * Turns value-plus-unit text into base units: times into ms, frequencies into Hz and voltages into
 * mV. Each method uses SplitUnit to pull out the first number and the letters after it. It then
 * scales the number by the unit's factor and formats it in the invariant culture. Input with no
 * match, or a unit not listed, throws ArgumentException.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BusXplorer.Utils;

public static partial class UnitUtil
{
    public static string ToProtocolTimeUnit(string input)
    {
        // SplitUnit needs a number followed by letters, so "500" alone does not match and throws
        // here.
        var result = SplitUnit(input);
        if (result == null)
            throw new ArgumentException("无效的时间值: " + input, nameof(input));
        
        // The regex matches dot-decimal text, so it is parsed, and written back, in the invariant
        // culture whatever the decimal mark of the current one.
        float number = float.Parse(result.Value.number ?? "0", CultureInfo.InvariantCulture);
        string unit = result.Value.unit?.ToLower() ?? "";
        
        switch (unit.ToLower())
        {
            case "s":
                // Seconds are scaled and then handled as milliseconds: "2.5s" gives 2500 and so
                // "2500ms", and "-1s" gives "-1000ms".
                number *= 1000;
                goto case "ms";
            case "ms":
                return string.Create(CultureInfo.InvariantCulture, $"{number}ms");
            default:
                throw new ArgumentException("暂不支持此时间单位: " + unit, nameof(input));
        }
    }
    
    public static string ToProtocolFrequency(string input)
    {
        var result = SplitUnit(input);
        if (result == null)
            throw new ArgumentException("无效的频率值: " + input, nameof(input));
        
        float number = float.Parse(result.Value.number ?? "0", CultureInfo.InvariantCulture);
        string unit = result.Value.unit?.ToLower() ?? "";
        
        switch (unit.ToLower())
        {
            // Units are compared in lower case, so kHz and KHZ both land here; "1.5kHz" gives
            // "1500Hz".
            case "khz":
                number *= 1000;
                goto case "hz";
            // Lower-casing makes MHz and mHz the same unit, both scaled by one million; "0.5MHz"
            // gives "500000Hz".
            case "mhz":
                number *= 1000000;
                goto case "hz";
            case "hz":
                return string.Create(CultureInfo.InvariantCulture, $"{number}Hz");
            default:
                throw new ArgumentException("暂不支持此频率单位: " + unit, nameof(input));
        }
    }


    public static string ToProtocolVoltage(string input)
    {
        var result = SplitUnit(input);
        if (result == null)
            throw new ArgumentException("无效的电压值: " + input, nameof(input));
        
        float number = float.Parse(result.Value.number ?? "0", CultureInfo.InvariantCulture);
        string unit = result.Value.unit?.ToLower() ?? "";
        
        switch (unit)
        {
            case "v":
                // "5V" gives 5000 and so "5000mV". The unit was lower-cased above, so both mV and
                // MV match mv.
                number *= 1000;
                goto case "mv";
            case "mv":
                return string.Create(CultureInfo.InvariantCulture, $"{number}mV");
            default:
                throw new ArgumentException("暂不支持此电压单位: " + unit, nameof(input));
        }
    }

    
    /// <summary>
    /// 可以将数字分割出来，将数字与后面的单位分割出来
    /// </summary>
    private static (string? number, string? unit)? SplitUnit(string input)
    {
        // The pattern is not anchored, so the first number followed by letters anywhere in the
        // input is taken, with spaces allowed between them; "x 12.5 ms" gives ("12.5", "ms").
        Match match = SplitUnitRegex().Match(input);
        if (!match.Success)
            return null;
        // Group 2 is the optional fraction nested inside group 1, which is why the unit is group
        // 3.
        string number = match.Groups[1].Value;
        string unit = match.Groups[3].Value;
        return (number, unit);
    }


    /// <summary>
    /// 拆分出字符串中的数值和单位
    /// </summary>
    /// <returns>
    /// 返回一个包含两个字符串的Match对象：
    /// - Group[1] = 数值部分（含小数，带可选负号）
    /// - Group[3] = 单位部分（字母组成）
    /// </returns>
    [GeneratedRegex(@"(-?\d+(\.\d+)?)[ ]*([a-zA-Z]+)")]
    private static partial Regex SplitUnitRegex();
}
