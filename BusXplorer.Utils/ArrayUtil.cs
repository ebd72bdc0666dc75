/*
 * Helpers for byte arrays and double arrays, none of which keep state. AreEqual checks whether one
 * array appears inside another at an offset, and the separator Split builds on it. PatternAt
 * yields every match index, and the array overloads of IndexOf and LastIndexOf take its first or
 * last hit. The hex helpers convert between bytes and uppercase hex text. The double helpers
 * build, scale, slice and average plain and 2D arrays.
 */
namespace BusXplorer.Utils;

public static class ArrayUtil
{
    /// <summary>
    /// 比较两个byte数组是否相等
    /// </summary>
    /// <param name="a">数组a</param>
    /// <param name="b">数组b</param>
    /// <param name="offset">a数组偏移量，默认从0开始。如a数组为(0xAA, 0x00, 0x01, 0x02),那么可以offset设置为1</param>
    /// <returns>bool true 相等  false 不相等</returns>
    public static bool AreEqual(byte[] a, byte[] b, int offset = 0)
    {
        if (a == null && b == null) return true;
        if (a == null || b == null) return false;
        // A b that would run past the end of a counts as unequal, and a is not read. For example,
        // a of length 4 with b of length 3 at offset 2 gives 5 > 4, so false. An empty b matches
        // whenever offset is no greater than a's length.
        if (b.Length + offset > a.Length) return false;

        for (int i = 0; i < b.Length; i++)
        {
            if (a[i + offset] != b[i])
                return false;
        }

        return true;
    }

    /// <summary>
    /// Copies the first count bytes of src into dist, starting at dist[offset]. Both bounds are
    /// checked before any byte is written, so a failing call leaves dist unchanged.
    /// </summary>
    public static void AppendTo(byte[] dist, int offset, byte[] src, int count)
    {
        if (dist.Length - offset < count)
            throw new IndexOutOfRangeException("参数越界");
        if (src.Length < count)
            throw new IndexOutOfRangeException("参数越界");

        for (int i = 0; i < count; i++)
        {
            dist[i + offset] = src[i];
        }
    }

    /// <summary>
    /// 转换成16进制字符串
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public static string ToHexString(this byte[] data)
    {
        return data.ToHexString(0, data.Length);
    }

    public static string ToHexString(this byte[] data, int length)
    {
        return data.ToHexString(0, length);
    }

    public static string ToHexString(this byte[] data, int start, int length)
    {
        // BitConverter gives text such as "0A-FF"; dropping the dashes leaves "0AFF", two
        // uppercase characters per byte.
        return BitConverter.ToString(data, start, length).Replace("-", "");
    }

    /// <summary>
    /// 转换成16进制字符串
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public static string ToHexString(this byte data)
    {
        return new[] { data }.ToHexString();
    }

    /// <summary>
    /// 从字符串转bytes数组
    /// </summary>
    /// <param name="hex"></param>
    /// <returns></returns>
    public static byte[] FromHexString(string hex)
    {
        // Spaces are removed everywhere, and Trim then strips other whitespace at the ends. An odd
        // length gets a leading zero, so "ABC" becomes "0ABC" and yields 0x0A, 0xBC. Any pair that
        // is not hex makes Convert.ToByte throw.
        hex = hex.Replace(" ", "").Trim();
        if (hex.Length % 2 != 0)
            hex = "0" + hex;
        return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
    }

    /// <summary>
    /// Cuts data after each occurrence of separator, and each piece keeps its separator at the end.
    /// For example, {1,0,2,0,3} split on {0} gives {1,0}, {2,0} and {3}. Data that ends in the
    /// separator gets no empty trailing piece, and empty data gives an empty list.
    /// </summary>
    public static List<byte[]> Split(this byte[] data, byte[] separator)
    {
        List<byte[]> bytes_list = new List<byte[]>();

        if (separator == null || separator.Length == 0)
        {
            // 如果分隔符为空或长度为0，则直接将原始数据作为结果返回
            bytes_list.Add(data);
            return bytes_list;
        }

        int index = 0, start = 0;
        while (index < data.Length)
        {
            if (AreEqual(data, separator, index))
            {
                // 将分隔符及其之前的部分作为一个byte数组添加到结果中
                byte[] curBytes = data.Skip(start).Take(index + separator.Length - start).ToArray();
                bytes_list.Add(curBytes);
                // Scanning resumes after the separator, so matches never overlap. For example,
                // {0,0,0} split on {0,0} gives {0,0}, and then {0} as the remainder.
                index += separator.Length;
                start = index;
            }
            else
            {
                index++;
            }
        }

        if (start < index)
        {
            // 处理剩余的部分
            byte[] curBytes = data.Skip(start).Take(index - start).ToArray();
            bytes_list.Add(curBytes);
        }

        return bytes_list;
    }

    public static List<byte[]> Split(this byte[] bytes, byte separator)
    {
        return bytes.Split(new[] { separator });
    }

    /// <summary>
    /// Collects frames that run from head to the next tail, both bytes included. A second head
    /// before the tail restarts the frame, and bytes outside a head-to-tail pair are dropped. With
    /// head 0xAA and tail 0x55, {0x09,0xAA,0x01,0xAA,0x02,0x55} gives only {0xAA,0x02,0x55}.
    /// </summary>
    public static List<byte[]> Split(this byte[] data, byte head, byte tail)
    {
        List<byte[]> bytes_list = new List<byte[]>();

        int start = -1;
        for (int i = 0; i < data.Length; i++)
        {
            if (data[i] == head)
            {
                start = i;
                continue;
            }
            if (data[i] == tail && start >= 0)
            {
                bytes_list.Add(data.Skip(start).Take(i + 1 - start).ToArray());
                start = -1;
            }
        }

        return bytes_list;
    }


    /// <summary>
    /// An empty list or an empty first row gives a 0x0 array. Otherwise, any row whose length
    /// differs from the first throws ArgumentException.
    /// </summary>
    public static double[,] ListToMatrix(IList<double[]> list)
    {
        if (list.Count == 0 || list[0].Length == 0)
            return new double[0, 0];

        var rows = list.Count;
        var col = list[0].Length;

        if (list.FirstOrDefault(x => x.Length != col) is not null)
            throw new ArgumentException("输入参数长度必需一致。");

        double[,] res = new double[rows, col];

        for (int i = 0; i < rows; i++)
        {
            for (int j = 0; j < col; j++)
            {
                res[i, j] = list[i][j];
            }
        }

        return res;
    }

    public static double[,] MatrixMultiply(double[,] matrix, double value)
    {
        if (matrix.Length == 0)
            return new double[0, 0];
        var row = matrix.GetLength(0);
        // The column count is the total element count divided by the row count, e.g. 6 elements
        // over 2 rows gives 3. The Length check above keeps row from being zero here.
        var col = matrix.Length / row;

        var res = new double[row, col];
        for (int i = 0; i < row; i++)
        {
            for (int j = 0; j < col; j++)
            {
                res[i, j] = matrix[i, j] * value;
            }
        }

        return res;
    }

    public static double[] GetMatrixColumn(double[,] matrix, int column)
    {
        var res = new double[matrix.GetLength(0)];
        for (int i = 0; i < res.Length; i++)
        {
            res[i] = matrix[i, column];
        }
        return res;
    }
    public static double[] ArrayMultiply(double[] arr, double value)
    {
        if (arr.Length == 0)
            return [];

        var res = new double[arr.Length];
        for (int i = 0; i < res.Length; i++)
        {
            res[i] = arr[i] * value;
        }

        return res;
    }

    /// <summary>
    /// An empty sequence gives 0.0 instead of dividing by zero; {1,2,6} gives 3.
    /// </summary>
    public static double ArrayMean(IEnumerable<double> list)
    {
        if (!list.Any())
            return 0.0;

        double sum = 0.0;
        foreach (var item in list)
        {
            sum += item;
        }

        return sum / list.Count();
    }

    /// <summary>
    /// 返回命中数组的索引列表
    /// </summary>
    public static IEnumerable<int> PatternAt(this byte[] source, byte[] pattern)
    {
        // Tries every start index. Near the end, Take returns fewer bytes than the pattern has, so
        // SequenceEqual fails and a match never runs past the end. Matches may overlap: {1,1,1}
        // searched for {1,1} yields 0 and 1. An empty pattern matches at every index.
        for (int i = 0; i < source.Length; i++)
        {
            if (source.Skip(i).Take(pattern.Length).SequenceEqual(pattern))
            {
                yield return i;
            }
        }
    }

    /// <summary>
    /// 返回命中数组的第一个索引值
    /// </summary>
    public static int IndexOf(this byte[] source, byte search)
    {
        for (int i = 0; i < source.Length; i++)
        {
            if (source[i] == search)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// 返回命中数组的第一个索引值
    /// </summary>
    public static int IndexOf(this byte[] source, byte[] search)
    {
        // PatternAt is lazy, so FirstOrDefault stops at the first hit; -1 means no match was
        // found.
        return source.PatternAt(search).FirstOrDefault(-1);
    }

    /// <summary>
    /// 返回命中数组的最后一个索引值
    /// </summary>
    public static int LastIndexOf(this byte[] source, byte search)
    {
        for (int i = source.Length - 1; i >= 0; i--)
        {
            if (source[i] == search)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// 返回命中数组的最后一个索引值
    /// </summary>
    public static int LastIndexOf(this byte[] source, byte[] search)
    {
        return source.PatternAt(search).LastOrDefault(-1);
    }
}
