/*
 * Treats two paths as the same after resolving both to full paths, trimming trailing separators
 * and ignoring case.
 */
using BusXplorer.Constant;

namespace BusXplorer.Utils;

public static class FileUtil
{
    public static bool IsSamePath(string a, string b)
    {
        return Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar)
            .Equals(Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }
}
