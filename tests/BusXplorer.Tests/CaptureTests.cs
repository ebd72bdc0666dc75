/*
 * Covers three areas. The first is ProtoDecode.DecodeCAN on bit strings that TestSupport.EncodeCan
 * builds, for good and malformed frames. The second is the archive service's open, save, save-as,
 * reopen and close cycle, and how startup falls back when the last archive file has been deleted.
 * The third is the capture path, where logicData lines from a FakeDevice end up as archived and
 * published CANProto frames. Every test builds its services through TestSupport.Compose. Its
 * answers string is the console input that the message service reads when a path is asked for.
 */
using BusXplorer.Archive;
using BusXplorer.Core;
using BusXplorer.Core.Messages;
using BusXplorer.Core.Proto;
using BusXplorer.Model;
using BusXplorer.Model.Cmd;
using BusXplorer.Model.Protocol;

using CommunityToolkit.Mvvm.Messaging;

using Microsoft.Extensions.DependencyInjection;

namespace BusXplorer.Tests;

public class CanDecodeTests
{
    [Fact]
    public void StandardDataFrame()
    {
        // EncodeCan returns the bit string and the CRC it computed, before any crcError flip.
        var (bits, crc) = TestSupport.EncodeCan(0x123, false, false, 3, [0x11, 0x22, 0x33]);
        CANProto can = ProtoDecode.DecodeCAN(bits);
        // ACK is expected to be 0 because the encoder's tail "101111111" puts a 0 in the ACK slot,
        // after the 1 of the CRC delimiter.
        Assert.Equal((0x123u, false, false, (byte)3, crc, (byte)0), (can.Id, can.IsExtendedFrame, can.IsRemoteFrame, can.DataLength, can.CRC, can.ACK));
        Assert.Equal([0x11, 0x22, 0x33], can.Data);
    }

    [Fact]
    public void ExtendedDataFrame()
    {
        var (bits, crc) = TestSupport.EncodeCan(0x1ABCDE12, true, false, 2, [0xBE, 0xEF]);
        CANProto can = ProtoDecode.DecodeCAN(bits);
        Assert.Equal((0x1ABCDE12u, true, false, (byte)2, crc), (can.Id, can.IsExtendedFrame, can.IsRemoteFrame, can.DataLength, can.CRC));
        Assert.Equal([0xBE, 0xEF], can.Data);
    }

    [Fact]
    public void RemoteFrame_HasNoData()
    {
        var (bits, crc) = TestSupport.EncodeCan(0x7FF, false, true, 4, []);
        // Replacing the nine-bit tail with ones makes the ACK slot read 1. A remote frame keeps
        // its DLC of 4 but carries no data bytes.
        CANProto can = ProtoDecode.DecodeCAN(bits[..^9] + "111111111");
        Assert.Equal((0x7FFu, true, (byte)4, crc, (byte)1), (can.Id, can.IsRemoteFrame, can.DataLength, can.CRC, can.ACK));
        Assert.Empty(can.Data);
    }

    [Fact]
    public void StuffedFrame_WithDlcAboveEight_ReadsEightBytes()
    {
        // A DLC of 15 with eight zero bytes gives long zero runs, so the encoder must insert many
        // stuff bits.
        var (bits, crc) = TestSupport.EncodeCan(0, false, false, 15, new byte[8]);
        // The unstuffed length is 2 + 19 + 64 + 15 + 9 = 109. Passing this check means more than
        // ten stuff bits were inserted.
        Assert.True(bits.Length > 2 + 19 + 64 + 15 + 9 + 10);
        CANProto can = ProtoDecode.DecodeCAN(bits);
        // DataLength keeps the raw 15, while Data holds only eight bytes.
        Assert.Equal((0u, (byte)15, crc), (can.Id, can.DataLength, can.CRC));
        Assert.Equal(new byte[8], can.Data);
    }

    [Fact]
    public void MalformedValues_Throw()
    {
        string good = TestSupport.EncodeCan(0x123, false, false, 1, [0x5A]).Bits;
        // After the idle 1 come seven zeros, a run longer than five that stuffing forbids. The
        // message is expected to contain the stuffing term.
        Assert.Contains("填充", Assert.Throws<FormatException>(() => ProtoDecode.DecodeCAN("1000000011")).Message);
        // crcError 1 flips the lowest transmitted CRC bit, so the received CRC no longer matches
        // the computed one.
        Assert.Contains("CRC", Assert.Throws<FormatException>(() => ProtoDecode.DecodeCAN(TestSupport.EncodeCan(0x123, false, false, 1, [0x5A], crcError: 1).Bits)).Message);
        // Changing "11" to "12" puts a character that is not a bit into the frame.
        Assert.Throws<FormatException>(() => ProtoDecode.DecodeCAN(good.Replace("11", "12")));
        // Cutting the frame to 30 characters ends it inside the header.
        Assert.Throws<FormatException>(() => ProtoDecode.DecodeCAN(good[..30]));
        // A string of only recessive bits has no start of frame.
        Assert.Throws<FormatException>(() => ProtoDecode.DecodeCAN("1111"));
    }
}

public class ArchiveTests
{
    /// <summary>
    /// Every field is fixed or derived from the sequence, so two calls with the same sequence give
    /// frames that are equal value by value.
    /// </summary>
    private static CANProto Frame(long sequence) => new()
    {
        Sequence = sequence, Timestamp = 1000 + sequence, ChannelNumber = "CH0", Id = 0x1ABCDE12, IsExtendedFrame = true,
        IsRemoteFrame = false, DataLength = 2, Data = [0xBE, 0xEF], CRC = 0x1234, ACK = 1
    };

    [Fact]
    public async Task Frames_AreSavedAndQueried_SaveAsCopies_AndACancelledOpenKeepsTheArchive()
    {
        string copy = TestSupport.TempFile("copy.busx");
        // The first answer line is the target path that SaveAs reads. The two empty lines after it
        // are left for later prompts.
        using var services = TestSupport.Compose(out _, copy + "\n\n");
        IArchiveService archive = services.GetRequiredService<IArchiveService>();
        string first = TestSupport.TempFile("first.busx");
        await archive.Open(first);
        archive.Add(Frame(1));
        archive.Add(Frame(2));
        await archive.Save();
        // strict equivalence compares every property, so the saved frames come back exactly as
        // they were added.
        Assert.Equivalent(new[] { Frame(1), Frame(2) }, await archive.QueryCAN(), strict: true);

        // SaveAs takes its path from the answers, so the archive afterwards points at the copy and
        // still holds both frames.
        await archive.SaveAs();
        Assert.Equal(copy, archive.ArchivePath);
        Assert.Equal(2, (await archive.QueryCAN()).Count);

        MessageDbContext previous = archive.DbContext;
        await archive.Open(first);
        // Opening again disposes the previous DbContext, so a query on the old instance throws.
        Assert.Throws<ObjectDisposedException>(() => previous.Messages.Count());
        // With the copy path already consumed, this Open gets only empty input, and the archive
        // that was just opened stays current.
        await archive.Open();
        Assert.Equal(first, archive.ArchivePath);
        await archive.Close();
        // Close leaves no current archive path.
        Assert.Null(archive.ArchivePath);
    }

    [Fact]
    public async Task Startup_FallsBackToUnsaved_WhenTheLastFileIsGone()
    {
        string gone = TestSupport.TempFile("gone.busx");
        using (var services = TestSupport.Compose(out _))
        {
            IAppService first = services.GetRequiredService<IAppService>();
            await services.GetRequiredService<IArchiveService>().Open(gone);
            // Shutdown runs while the archive is still open on the file that is deleted next.
            await first.Shutdown();
        }
        File.Delete(gone);

        using var restarted = TestSupport.Compose(out StringWriter output);
        var app = restarted.GetRequiredService<IAppService>();
        // No FakeDevice runs in this test, so this config only gives Startup some device address.
        app.DeviceConfig = new DeviceConfigModel { Host = "127.0.0.1", Port = 1 };
        await app.Startup();
        // Startup writes an error line to the console output that names the missing file.
        Assert.Contains("[错误] 文件: " + gone, output.ToString());
        IArchiveService archive = restarted.GetRequiredService<IArchiveService>();
        // Instead of failing, startup opens the archive under its unsaved file name.
        Assert.Equal(archive.UnsavedFileName, archive.ArchivePath);
    }
}

public class CaptureTests
{
    [Fact]
    public async Task LogicData_EndsAsArchivedFrames_AndOnlyAFullyDecodedBatchIsAcknowledged()
    {
        using var fake = new FakeDevice();
        using var services = TestSupport.Compose(out _);
        IArchiveService archive = services.GetRequiredService<IArchiveService>();
        await archive.Open(TestSupport.TempFile("capture.busx"));
        var published = new List<CANProto>();
        // The messenger holds the recipient weakly. The local list keeps it alive for the whole
        // test.
        WeakReferenceMessenger.Default.Register<ProtoDataMessage<CANProto>>(published, (_, m) => published.Add(m.Value));
        IDeviceService device = services.GetRequiredService<IDeviceService>();
        await device.InitAsync(new DeviceConfigModel { Host = "127.0.0.1", Port = fake.Port });
        await device.UpdateParamCmdAsync(new ParamModel());
        // Seven lines are drained: the handshake from InitAsync and the six settings from
        // UpdateParamCmdAsync.
        for (int i = 0; i < 7; i++) fake.Next();

        string a = TestSupport.EncodeCan(0x100, false, false, 1, [0xA1]).Bits;
        string b = TestSupport.EncodeCan(0x200, false, false, 1, [0xB2]).Bits;
        // This batch mixes a valid frame at time 10 with the malformed value "10x".
        fake.SendLine($"{{\"cmd\":\"logicData\",\"param\":{{\"channelNumber\":\"CH0\"}},\"data\":[{{\"time\":10,\"value\":\"{a}\"}},{{\"time\":11,\"value\":\"10x\"}}]}}");
        // This batch mixes the malformed value "1111" with a valid frame at time 13 on channel
        // CH1.
        fake.SendLine($"{{\"cmd\":\"logicData\",\"param\":{{\"channelNumber\":\"CH1\"}},\"data\":[{{\"time\":12,\"value\":\"1111\"}},{{\"time\":13,\"value\":\"{b}\"}}]}}");
        // Exactly one logicData success is written back. The next read times out after five
        // seconds, proving no second acknowledgement arrived.
        Assert.Equal("{\"cmd\":\"logicData\",\"param\":\"success\"}", fake.Next());
        Assert.Throws<TimeoutException>(() => fake.Next());

        await archive.Save();
        var frames = await archive.QueryCAN();
        // Sequence numbers 1 and 2 go only to the frames that decoded. Each frame keeps its sample
        // time and its batch's channel.
        Assert.Equal([(1L, 10L, "CH0", 0x100u), (2L, 13L, "CH1", 0x200u)], frames.Select(f => (f.Sequence, f.Timestamp, f.ChannelNumber, f.Id)));
        Assert.Equal([0x100u, 0x200u], published.Select(f => f.Id));
    }
}
