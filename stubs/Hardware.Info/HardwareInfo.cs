// Stand-in for the Hardware.Info package (not served by the registry): only what Bootstrap calls,
// read from this machine's /proc/cpuinfo, /proc/meminfo and /etc/os-release.
using System.Runtime.InteropServices;

namespace Hardware.Info;

public class CPU
{
    public string Name { get; set; } = string.Empty;

    public uint NumberOfCores { get; set; }
}

public class MemoryStatus
{
    public ulong TotalPhysical { get; set; }

    public ulong AvailablePhysical { get; set; }
}

public class OS
{
    public string Name { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;
}

public class HardwareInfo
{
    public List<CPU> CpuList { get; private set; } = [];

    public MemoryStatus MemoryStatus { get; private set; } = new();

    public OS OperatingSystem { get; private set; } = new();

    /// <summary>
    /// One CPU per physical package. Where /proc/cpuinfo names no model (Arm), the name is built
    /// from the implementer and part it does report. The load is not sampled.
    /// </summary>
    public void RefreshCPUList(bool includePercentProcessorTime = true, int millisecondsDelayBetweenTwoMeasurements = 500)
    {
        var processors = File.ReadAllText("/proc/cpuinfo").Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
            .Select(Fields).Where(p => p.ContainsKey("processor")).ToList();
        CpuList = processors.GroupBy(p => p.GetValueOrDefault("physical id", "0")).Select(g =>
        {
            var first = g.First();
            return new CPU
            {
                Name = first.GetValueOrDefault("model name")
                    ?? $"{RuntimeInformation.ProcessArchitecture} implementer {first.GetValueOrDefault("CPU implementer")} part {first.GetValueOrDefault("CPU part")}",
                NumberOfCores = uint.TryParse(first.GetValueOrDefault("cpu cores"), out var cores) ? cores : (uint)g.Count()
            };
        }).ToList();
    }

    public void RefreshMemoryStatus()
    {
        var fields = Fields(File.ReadAllText("/proc/meminfo"));
        MemoryStatus = new MemoryStatus
        {
            TotalPhysical = KiloBytes(fields, "MemTotal") * 1024,
            AvailablePhysical = KiloBytes(fields, "MemAvailable") * 1024
        };
    }

    public void RefreshOperatingSystem()
    {
        var fields = File.Exists("/etc/os-release") ? Fields(File.ReadAllText("/etc/os-release").Replace('=', ':').Replace("\"", "")) : [];
        OperatingSystem = new OS
        {
            Name = fields.GetValueOrDefault("NAME") ?? RuntimeInformation.OSDescription,
            Version = fields.GetValueOrDefault("VERSION") ?? Environment.OSVersion.VersionString
        };
    }

    private static ulong KiloBytes(Dictionary<string, string> fields, string key) =>
        ulong.TryParse(fields.GetValueOrDefault(key, "0").Split(' ')[0], out var value) ? value : 0;

    /// <summary>
    /// "key : value" lines; the first of a repeated key wins.
    /// </summary>
    private static Dictionary<string, string> Fields(string text)
    {
        var fields = new Dictionary<string, string>();
        foreach (var line in text.Split('\n'))
        {
            int colon = line.IndexOf(':');
            if (colon > 0)
            {
                fields.TryAdd(line[..colon].Trim(), line[(colon + 1)..].Trim());
            }
        }
        return fields;
    }
}
