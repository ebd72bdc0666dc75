/*
 * Drives DeviceService against a FakeDevice over loopback TCP. It covers the handshake and status
 * messages, the heartbeat, the order and failure of parameter uploads, start and stop, binary
 * waveform packets, and the link dropping. xUnit creates a new DeviceTests for each test, so each
 * test gets its own fake device and service provider, and Dispose closes both. CodecTests
 * separately checks how Decode.MatchPackages splits a byte stream into JSON lines and waveform
 * packets, and how CmdCodec encodes and decodes commands.
 */
using System.Reflection;
using System.Text;

using BusXplorer.Constant;
using BusXplorer.Core;
using BusXplorer.Core.Codec;
using BusXplorer.Core.Messages;
using BusXplorer.Core.Services;
using BusXplorer.Model;
using BusXplorer.Model.Cmd;

using CommunityToolkit.Mvvm.Messaging;

using Microsoft.Extensions.DependencyInjection;

namespace BusXplorer.Tests;

public sealed class DeviceTests : IDisposable
{
    private readonly FakeDevice fake = new();
    private readonly ServiceProvider services = TestSupport.Compose(out _);
    private readonly IDeviceService device;

    public DeviceTests()
    {
        device = services.GetRequiredService<IDeviceService>();
    }

    public void Dispose()
    {
        services.Dispose();
        fake.Dispose();
    }

    private async Task Connect()
    {
        await device.InitAsync(new DeviceConfigModel { Host = "127.0.0.1", Port = fake.Port });
        // InitAsync always begins with a handshake whose param is "?". Each test that connects
        // must consume that line first.
        Assert.StartsWith("{\"cmd\":\"handshake\",\"param\":\"?\"}", fake.Next());
    }

    [Fact]
    public async Task InitAsync_HandshakesAndReports_RefreshReconnects_DisconnectDisconnects()
    {
        var statuses = new List<DeviceStatus>();
        // Every DeviceChangedMessage is recorded, so the exact sequence of status changes can be
        // checked.
        WeakReferenceMessenger.Default.Register<DeviceChangedMessage>(statuses, (_, m) => statuses.Add(m.Value));
        await Connect();
        Assert.Equal(DeviceStatus.Connected, device.Status);
        Assert.Equal(("Fake", "2.0"), (device.DeviceInfo.Name, device.DeviceInfo.Version));
        // Connecting is reported before Connected, and nothing else is.
        Assert.Equal([DeviceStatus.Connecting, DeviceStatus.Connected], statuses);

        await device.RefreshAsync();
        // Refresh reconnects, so the fake accepts a new client and sees a fresh handshake.
        Assert.Contains("handshake", fake.Next());
        Assert.Equal(DeviceStatus.Connected, device.Status);

        await device.DisconnectAsync();
        Assert.Equal(DeviceStatus.Disconnected, device.Status);

        int deadPort;
        // Disposing a fake right away leaves a port with nothing listening on it.
        using (var closed = new FakeDevice()) deadPort = closed.Port;
        await Assert.ThrowsAnyAsync<Exception>(() => device.InitAsync(new DeviceConfigModel { Host = "127.0.0.1", Port = deadPort }));
        // A failed InitAsync leaves the status at Disconnected.
        Assert.Equal(DeviceStatus.Disconnected, device.Status);
    }

    [Fact]
    public async Task Heartbeat_ReturnsTheDevicesAnswer()
    {
        await Connect();
        // The fake's default answer to a heartbeat is the JSON string "tick", which comes back
        // unchanged.
        Assert.Equal("tick", await device.HeartbeatCmdAsync());
    }

    [Fact]
    public async Task UpdateParam_SendsSixSettingsInOrder_AndARejectedOneThrowsKeepingTheEarlier()
    {
        await Connect();
        await device.UpdateParamCmdAsync(new ParamModel { DataType = CmdTypeEnum.WaveForm });
        string[] sent = Enumerable.Range(0, 6).Select(_ => fake.Next()).ToArray();
        // The defaults come out as 1000000Hz, 1000ms, 800mV/2000mV, CAN and continuous. The
        // WaveForm data type is sent as "waveform". The order is frequency, pickTime,
        // triggerLevel, protocolType, type, model.
        Assert.Equal(
            ["{\"cmd\":\"frequency\",\"param\":\"1000000Hz\"}", "{\"cmd\":\"pickTime\",\"param\":\"1000ms\"}",
             "{\"cmd\":\"triggerLevel\",\"param\":{\"low\":\"800mV\",\"high\":\"2000mV\"}}", "{\"cmd\":\"protocolType\",\"param\":\"CAN\"}",
             "{\"cmd\":\"type\",\"param\":\"waveform\"}", "{\"cmd\":\"model\",\"param\":\"continuous\"}"], sent);

        // From here on the fake rejects only triggerLevel. The upload stops there with an
        // exception whose message names the trigger level.
        fake.Answer = (cmd, _) => cmd == "triggerLevel" ? "\"failure\"" : "\"success\"";
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => device.UpdateParamCmdAsync(new ParamModel()));
        Assert.Contains("触发电平", error.Message);
        // These three lines are frequency, pickTime and the rejected triggerLevel.
        for (int i = 0; i < 3; i++) fake.Next();

        await device.StartCmdAsync();
        // The next line is already the start command. So no setting after triggerLevel was sent,
        // and the waveform type from the earlier upload still applies.
        Assert.Equal("{\"cmd\":\"waveform\",\"param\":\"start\"}", fake.Next());
    }

    [Fact]
    public async Task Start_WithoutParameters_AsksTheAppService_ThenStopEnds()
    {
        IAppService app = services.GetRequiredService<IAppService>();
        // With no parameters uploaded yet, Start takes them from the app service. "2kHz" is sent
        // as "2000Hz".
        app.DeviceParam = new ParamModel { Frequency = "2kHz" };
        await Connect();

        await device.StartCmdAsync();
        Assert.Contains("2000Hz", fake.Next());
        // The other five settings follow before the start command. The default data type yields
        // "logic".
        for (int i = 0; i < 5; i++) fake.Next();
        Assert.Equal("{\"cmd\":\"logic\",\"param\":\"start\"}", fake.Next());
        Assert.True(device.IsRunning);

        await device.StopCmdAsync();
        Assert.Equal("{\"cmd\":\"logic\",\"param\":\"end\"}", fake.Next());
        Assert.False(device.IsRunning);
    }

    [Fact]
    public async Task WaveformPacket_IsAcknowledged_AndAnAckThatCannotBeWrittenIsOnlyLogged()
    {
        await Connect();
        // The packet is 0xAA 0x55, then a four-byte little-endian length of 3, then three payload
        // bytes.
        byte[] packet = [0xAA, 0x55, 3, 0, 0, 0, 1, 2, 3];
        fake.Send(packet);
        Assert.Equal("{\"cmd\":\"waveformData\",\"param\":\"success\"}", fake.Next());

        await device.DisconnectAsync();
        // Once disconnected, the private receive handler is called directly with the same packet,
        // so its acknowledgement cannot be written.
        typeof(DeviceService).GetMethod("IOService_DataReceived", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(device, [null, packet]);
        // The delay gives the failing acknowledgement time to run. The test passes as long as
        // nothing throws.
        await Task.Delay(200);
    }

    [Fact]
    public async Task DeviceClosingTheLink_TurnsStatusDisconnected()
    {
        await Connect();
        fake.Drop();
        // The status is polled up to 50 times at 100 ms, at most five seconds, until the dropped
        // link is noticed.
        for (int i = 0; i < 50 && device.Status != DeviceStatus.Disconnected; i++) await Task.Delay(100);
        Assert.Equal(DeviceStatus.Disconnected, device.Status);
        // After the drop, writing through the IO service throws IOException.
        Assert.Throws<IOException>(() => services.GetRequiredService<IIOService>().Write("x"));
    }
}

public class CodecTests
{
    [Fact]
    public void MatchPackages_JoinsSplitsAndBoundsPackets()
    {
        byte[] buffer = new byte[32];
        int offset = 0;
        // An incomplete line yields no packet. Its four bytes stay in the buffer, and offset
        // counts them.
        Assert.Empty(Decode.MatchPackages(buffer, ref offset, Encoding.ASCII.GetBytes("{\"a\"")));
        Assert.Equal(4, offset);
        var packets = Decode.MatchPackages(buffer, ref offset, Encoding.ASCII.GetBytes(":1}\n{}\n{"));
        // Joined with the buffered bytes, the chunk completes one line and holds another. The
        // trailing "{" is kept, so offset is 1.
        Assert.Equal(["{\"a\":1}\n", "{}\n"], packets.Select(Encoding.ASCII.GetString));
        Assert.Equal(1, offset);

        packets = Decode.MatchPackages(buffer, ref offset, [(byte)'}', (byte)'\n', 0xAA, 0x55, 2, 0, 0, 0, 7, 8, (byte)'x', (byte)'\n', 0xAA]);
        // The three packets are "{}\n", the waveform packet with length 2 and payload 7, 8, and
        // "x\n". The final 0xAA is kept as the start of the next packet.
        Assert.Equal(3, packets.Count);
        Assert.True(Decode.IsWaveFormData(packets[1], 0, packets[1].Length));
        Assert.Equal([7, 8], Decode.GetWaveFormRawData(packets[1], 0, packets[1].Length));
        Assert.False(Decode.IsWaveFormData(packets[2], 0, packets[2].Length));
        Assert.Equal(1, offset);

        // 32 new bytes on top of one buffered byte do not fit in the 32-byte buffer.
        Assert.Throws<ArgumentOutOfRangeException>(() => Decode.MatchPackages(buffer, ref offset, new byte[32]));
    }

    [Fact]
    public void CmdCodec_EncodesAndDecodesCommands()
    {
        // Encode ends each command with "\n", the delimiter MatchPackages splits on.
        Assert.Equal("{\"cmd\":\"heartbeat\",\"param\":\"?\"}\n", CmdCodec.Encode(CmdEnum.Heartbeat, "?"));
        Assert.Equal("{\"cmd\":\"triggerLevel\",\"param\":{\"low\":\"800mV\",\"high\":\"2000mV\"}}\n",
            CmdCodec.Encode(CmdEnum.TriggerLevel, new TriggerLevelParam { Low = "800mV", High = "2000mV" }));

        // Assert.Same shows that decoding returns the existing CmdResultEnum instance rather than
        // a new one.
        Assert.Same(CmdResultEnum.Failure, CmdCodec.Decode<object>("{\"cmd\":\"model\",\"param\":\"failure\"}").Parameters);
        // For logicData, param decodes to a LogicDataParam, and the samples are read from data
        // through GetData.
        var logic = CmdCodec.Decode<object>("{\"cmd\":\"logicData\",\"param\":{\"channelNumber\":\"CH1\"},\"data\":[{\"time\":5,\"value\":\"0101\"}]}");
        Assert.Same(CmdEnum.LogicData, logic.Command);
        Assert.Equal("CH1", ((LogicDataParam)logic.Parameters).ChannelNumber);
        LogicDataModel sample = Assert.Single(logic.GetData<List<LogicDataModel>>()!);
        Assert.Equal((5L, "0101"), (sample.Time, sample.Value));
        // An unknown command name makes decoding throw.
        Assert.ThrowsAny<Exception>(() => CmdCodec.Decode<object>("{\"cmd\":\"reboot\",\"param\":\"?\"}"));
    }
}
