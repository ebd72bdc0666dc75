/*
 * Runs a console front end. Main sets up logging, builds the service container with the console
 * message service, boots, hooks console output to device, archive and CAN frame messages, and
 * starts the app service. Each input line is split on spaces and handed to Execute through the app
 * service's WrapCommand, until end of input or "exit". Execute resolves the app, device and
 * archive services and maps the first word to one call, reading any further words by position.
 * Shutdown and Bootstrap.Exit run after the loop ends.
 */
using BusXplorer.Constant;
using BusXplorer.Core;
using BusXplorer.Core.Ioc;
using BusXplorer.Core.Messages;
using BusXplorer.Model;
using BusXplorer.Model.Cmd;
using BusXplorer.Model.Protocol;
using BusXplorer.Utils;

using CommunityToolkit.Mvvm.Messaging;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BusXplorer.Cli;

/// <summary>
/// 控制台启动: builds the services as the front end would, then runs one typed command a line.
/// </summary>
public static class Program
{
    public static async Task Main()
    {
        // Logging gets a configuration built from no sources.
        Logger.InitLogger(new ConfigurationBuilder().Build());
        using ServiceProvider services = BuildServices(new ConsoleMsgService(Console.In, Console.Out));
        await Bootstrap.BootInfo();
        await Bootstrap.Boot();
        IAppService app = services.GetRequiredService<IAppService>();
        // The message service singleton serves as the recipient; the container keeps it until Main
        // returns, which keeps the weak registrations alive that long.
        Print(services.GetRequiredService<IMsgService>(), Console.Out);
        await app.Startup();

        // The loop ends on end of input (null) or on a line that trims to "exit"; blank lines give
        // no words and are skipped.
        while (Prompt() is string line && line.Trim() != "exit")
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 0)
            {
                await app.WrapCommand(() => Execute(services, words, Console.Out));
            }
        }

        await app.Shutdown();
        await Bootstrap.Exit();
    }

    private static string? Prompt()
    {
        Console.Write("> ");
        return Console.ReadLine();
    }

    /// <summary>
    /// The Core services found by their [Service] attribute, plus the console IMsgService.
    /// </summary>
    public static ServiceProvider BuildServices(IMsgService msgService)
    {
        // The scan covers the assembly that holds IAppService. Adding msgService after the scan
        // makes it the IMsgService that GetRequiredService returns, since the last registration
        // wins.
        return new ServiceCollection()
            .AddAnnotatedServices<ServiceAttribute>(typeof(IAppService).Assembly)
            .AddSingleton(msgService)
            .BuildServiceProvider();
    }

    /// <summary>
    /// One line for each device change, archive change and received CAN frame; the messenger holds
    /// the recipient weakly, so it must live as long as the program.
    /// </summary>
    public static void Print(object recipient, TextWriter output)
    {
        // Handlers run on whichever thread sends the message. Registering the same message type
        // twice for one recipient throws, so Print must run once per recipient.
        WeakReferenceMessenger.Default.Register<DeviceChangedMessage>(recipient, (_, m) =>
            output.WriteLine($"设备: {m.Value} 运行: {m.IsRunning} {m.DeviceInfo?.Name} {m.DeviceInfo?.Version}"));
        WeakReferenceMessenger.Default.Register<ArchiveChangedMessage>(recipient, (_, m) =>
            output.WriteLine($"文件: {m.Value?.FileName ?? "(已关闭)"}"));
        WeakReferenceMessenger.Default.Register<ProtoDataMessage<CANProto>>(recipient, (_, m) => output.WriteLine(Format(m.Value)));
    }

    public static async Task Execute(IServiceProvider services, string[] words, TextWriter output)
    {
        IAppService app = services.GetRequiredService<IAppService>();
        IDeviceService device = services.GetRequiredService<IDeviceService>();
        IArchiveService archive = services.GetRequiredService<IArchiveService>();
        switch (words[0])
        {
            case "connect":
                if (words.Length > 1)
                {
                    // "connect HOST PORT" replaces the stored config, while a bare "connect"
                    // reuses app.DeviceConfig. Once a host is given, words[2] is read as the port,
                    // so the port must follow.
                    app.DeviceConfig = new DeviceConfigModel { Host = words[1], Port = int.Parse(words[2]) };
                }
                await device.InitAsync(app.DeviceConfig);
                break;
            case "refresh": await device.RefreshAsync(); break;
            case "disconnect": await device.DisconnectAsync(); break;
            case "heartbeat": output.WriteLine(await device.HeartbeatCmdAsync()); break;
            case "param":
                // Usage: "param FREQ PICKTIME LOW HIGH TYPE MODEL", e.g. "param 1MHz 1s 0.8V 2V
                // logic continuous". TYPE and MODEL must match a Value exactly, since the lookup
                // is case-sensitive, and Protocol keeps its CAN default.
                var param = new ParamModel
                {
                    Frequency = words[1],
                    PickTime = words[2],
                    TriggerLevel = new TriggerLevelParam { Low = words[3], High = words[4] },
                    DataType = StringEnum.FromValue<CmdTypeEnum>(words[5]) ?? throw new ArgumentException("未知数据类型: " + words[5]),
                    Model = StringEnum.FromValue<CmdModelEnum>(words[6]) ?? throw new ArgumentException("未知采样模式: " + words[6])
                };
                // Stored only once the device took every setting, so a rejected value is not kept.
                await device.UpdateParamCmdAsync(param);
                app.DeviceParam = param;
                break;
            case "start": await device.StartCmdAsync(); break;
            case "stop": await device.StopCmdAsync(); break;
            // The guarded case takes "open PATH"; a bare "open" falls through to the case below.
            case "open" when words.Length > 1: await archive.Open(words[1]); break;
            case "open": await archive.Open(); break;
            case "new": await archive.New(); break;
            case "save": await archive.Save(); break;
            case "saveas": await archive.SaveAs(); break;
            case "close": await archive.Close(); break;
            case "query":
                // Stored frames are printed in the same format as live ones.
                foreach (CANProto proto in await archive.QueryCAN())
                {
                    output.WriteLine(Format(proto));
                }
                break;
            // The ArgumentException propagates out of Execute to the WrapCommand call in Main.
            default: throw new ArgumentException("未知命令: " + words[0]);
        }
    }

    /// <summary>
    /// For example, Id 291 prints ID=0x123 and a CRC of 26 prints CRC=0x001A; only the CRC is
    /// padded to four hex digits.
    /// </summary>
    private static string Format(CANProto p) =>
        $"#{p.Sequence} t={p.Timestamp} {p.ChannelNumber} ID=0x{p.Id:X} {(p.IsExtendedFrame ? "EXT" : "STD")} {(p.IsRemoteFrame ? "RTR" : "DATA")} DLC={p.DataLength} [{p.Data.ToHexString()}] CRC=0x{p.CRC:X4} ACK={p.ACK}";
}
