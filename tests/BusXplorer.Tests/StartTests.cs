/*
 * Builds the composed services and runs AppService.Startup against a FakeDevice. Startup should
 * leave the device connected and an archive file on disk, and Shutdown should disconnect and close
 * the archive. Bootstrap.Boot should set IsReady before OnReady is raised.
 */
using BusXplorer.Core;

using Microsoft.Extensions.DependencyInjection;

namespace BusXplorer.Tests;

public class StartTests
{
    [Fact]
    public async Task Composition_ResolvesTheAppService_AndRunsStartupAndShutdown()
    {
        using var fake = new FakeDevice();
        using var services = TestSupport.Compose(out _);
        IAppService app = services.GetRequiredService<IAppService>();
        app.DeviceConfig = new BusXplorer.Model.DeviceConfigModel { Host = "127.0.0.1", Port = fake.Port };
        await app.Startup();
        IDeviceService device = services.GetRequiredService<IDeviceService>();
        Assert.Equal(BusXplorer.Constant.DeviceStatus.Connected, device.Status);
        // Startup opens an archive whose file already exists on disk.
        Assert.True(File.Exists(services.GetRequiredService<IArchiveService>().ArchivePath));

        await app.Shutdown();
        Assert.Equal(BusXplorer.Constant.DeviceStatus.Disconnected, device.Status);
        Assert.Null(services.GetRequiredService<IArchiveService>().ArchivePath);
    }

    [Fact]
    public async Task Boot_SetsReady_AndRaisesOnReady()
    {
        bool raised = false;
        // The handler stores IsReady at the moment OnReady fires. So raised is true only if
        // IsReady was already set by then.
        Bootstrap.OnReady += (_, _) => raised = Bootstrap.IsReady;
        await Bootstrap.Boot();
        Assert.True(Bootstrap.IsReady);
        Assert.True(raised);
    }
}
