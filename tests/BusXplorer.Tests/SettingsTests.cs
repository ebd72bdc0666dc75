/*
 * Checks how IConfigService reads missing keys, both with default values and with factory
 * functions. It also checks how Set, Increase and Remove change stored values. Further tests
 * confirm that settings survive a new preferences store and a rebuilt service provider, and that
 * Bootstrap.BootInfo logs one system report with non-zero memory and a CPU name.
 */
using BusXplorer.Core;
using BusXplorer.Core.Internal;
using BusXplorer.Model;
using BusXplorer.Model.Cmd;
using BusXplorer.Utils;

using Microsoft.Extensions.DependencyInjection;

namespace BusXplorer.Tests;

public class SettingsTests
{
    [Fact]
    public void ConfigService_RoundTripsValues_AndFallsBackOnMissingKeys()
    {
        using var services = TestSupport.Compose(out _);
        IConfigService config = services.GetRequiredService<IConfigService>();
        Assert.Equal(7, config.Get("config.missing", 7));
        // Without a default, a missing string key reads as null.
        Assert.Null(config.Get<string>("config.missing"));
        Assert.Equal("made", config.Get("config.missing", () => "made"));
        Assert.Equal(9, config.Get("config.missing", () => 9));

        config.Set("config.param", new ParamModel { Frequency = "5kHz" });
        Assert.Equal("5kHz", config.Get<ParamModel>("config.param")!.Frequency);

        // Increase on a missing key counts up from zero.
        Assert.Equal(1, config.Increase("config.count"));
        Assert.Equal(2, config.Increase("config.count"));
        config.Remove("config.count");
        Assert.Equal(-1, config.Get("config.count", -1));
        config.Set("config.zero", 0);
        // A stored zero is returned as is and not mistaken for a missing key.
        Assert.Equal(0, config.Get("config.zero", 5));
    }

    [Fact]
    public void Settings_SurviveANewStore_AndAppServiceReadsThemBack()
    {
        new UnpackagedPreferencesImplementation().Set("restart.value", 42);
        // A second, separate instance reads the value the first one wrote.
        Assert.Equal(42, new UnpackagedPreferencesImplementation().Get("restart.value", 0));

        using (var services = TestSupport.Compose(out _))
        {
            services.GetRequiredService<IAppService>().DeviceConfig = new DeviceConfigModel { Host = "127.0.0.1", Port = 9123 };
        }
        using var restarted = TestSupport.Compose(out _);
        // The port set on the disposed provider is read back by a new one.
        Assert.Equal(9123, restarted.GetRequiredService<IAppService>().DeviceConfig.Port);
    }

    [Fact]
    public async Task BootInfo_ReportsMemoryAndCpu()
    {
        var lines = new List<string>();
        // The handler locks the list so that concurrent raises cannot corrupt it.
        EventHandler<LoggerEvent> collect = (_, e) => { lock (lines) lines.Add(e.Message); };
        InAppLogger.WriteLogEvent += collect;
        try
        {
            await Bootstrap.BootInfo();
        }
        finally
        {
            // WriteLogEvent is static, so the handler is removed to keep later tests from adding
            // to this list.
            InAppLogger.WriteLogEvent -= collect;
        }
        string report = Assert.Single(lines, l => l.Contains("System Information"));
        Assert.Matches(@"Memory\s+: [1-9]\d* GB \([1-9]\d* MB Available\)", report);
        Assert.Matches(@"CPU\s+: \S+", report);
        // No count line may read zero.
        Assert.DoesNotMatch(@"Count\s+: 0", report);
    }
}
