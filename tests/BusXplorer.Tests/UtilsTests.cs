/*
 * Exercises the shared utilities: JSON cloning and lenient reading, unit conversion to protocol
 * units, decimal parsing that ignores the current culture, byte splitting and hex, a sequential
 * task chain, and the message database round-trip. Only the culture test changes global state, and
 * it restores that state in a finally block.
 */
using System.Globalization;

using BusXplorer.Archive;
using BusXplorer.Archive.Entities;
using BusXplorer.Constant;
using BusXplorer.Model;
using BusXplorer.Model.Cmd;
using BusXplorer.Utils;

namespace BusXplorer.Tests;

public class UtilsTests
{
    [Fact]
    public void Json_CloneKeepsEveryField_AndReadsLeniently()
    {
        var param = new ParamModel
        {
            Frequency = "2kHz",
            PickTime = "5ms",
            TriggerLevel = new TriggerLevelParam { Low = "1V", High = "3V" },
            DataType = CmdTypeEnum.WaveForm,
            Model = CmdModelEnum.Single
        };
        ParamModel clone = ObjectUtil.Clone(param);
        Assert.Equal(("2kHz", "5ms", "1V", "3V"), (clone.Frequency, clone.PickTime, clone.TriggerLevel.Low, clone.TriggerLevel.High));
        // Assert.Same means the clone's DataType and Model must be the same instances as the
        // originals, not new copies.
        Assert.Same(CmdTypeEnum.WaveForm, clone.DataType);
        Assert.Same(CmdModelEnum.Single, clone.Model);
        // Protocol was never set, so its default CAN must survive cloning and be written under the
        // lowercase key "protocol".
        Assert.Equal(CmdProtocolEnum.CAN, clone.Protocol);
        Assert.Contains("\"protocol\":\"CAN\"", JSON.Serialize(param));

        // Mismatched JSON types are accepted: the number 1.5 becomes the string "1.5", and the
        // string "9001" becomes the int 9001.
        var config = JSON.Deserialize<DeviceConfigModel>("{\"host\":1.5,\"port\":\"9001\"}")!;
        Assert.Equal(("1.5", 9001), (config.Host, config.Port));
        // Protocol names are matched regardless of case.
        Assert.Equal(CmdProtocolEnum.CAN, JSON.Deserialize<ParamModel>("{\"protocol\":\"can\"}")!.Protocol);
    }

    [Fact]
    public void UnitUtil_ConvertsEachUnit_AndRejectsBadValues()
    {
        Assert.Equal("2000Hz", UnitUtil.ToProtocolFrequency("2kHz"));
        Assert.Equal("1000000Hz", UnitUtil.ToProtocolFrequency("1MHz"));
        Assert.Equal("1500ms", UnitUtil.ToProtocolTimeUnit("1.5s"));
        Assert.Equal("2000mV", UnitUtil.ToProtocolVoltage("2V"));
        Assert.Contains("时间", Assert.Throws<ArgumentException>(() => UnitUtil.ToProtocolTimeUnit("abc")).Message);
        // A time value passed where a frequency is expected is rejected.
        Assert.Throws<ArgumentException>(() => UnitUtil.ToProtocolFrequency("5ms"));
    }

    [Fact]
    public void DecimalText_ReadsTheSame_WhereTheCultureUsesADecimalComma()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        // de-DE uses a decimal comma, so culture-bound parsing would misread "1.5".
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal("1500ms", UnitUtil.ToProtocolTimeUnit("1.5s"));
            Assert.Equal("0.5mV", UnitUtil.ToProtocolVoltage("0.5mV"));
            Assert.Equal(1.5, JSON.Deserialize<double>("\"1.5\""));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void ArrayUtil_SplitsAndConvertsHex()
    {
        byte[] data = [0x01, 0xFF, 0x02];
        // Each piece keeps its separator at the end, giving [01 FF] and then [02].
        Assert.Equal([[0x01, 0xFF], [0x02]], data.Split((byte)0xFF));
        // Bytes outside a start/end pair are dropped. The second AA restarts the segment, so only
        // one AA is kept.
        Assert.Equal([[0xAA, 0x01, 0x55]], new byte[] { 0x00, 0xAA, 0xAA, 0x01, 0x55, 0x02 }.Split(0xAA, 0x55));
        // Odd-length hex is padded on the left, so "ABC" reads as 0A BC.
        Assert.Equal([0x0A, 0xBC], ArrayUtil.FromHexString("ABC"));
        Assert.Equal("0AFF", new byte[] { 0x0A, 0xFF }.ToHexString());
    }

    [Fact]
    public async Task TaskChain_RunsInOrder_AndAFailureStopsTheRest()
    {
        var steps = new List<int>();
        await TaskChain.Build().Task(async () => { await Task.Yield(); steps.Add(1); }).Task(() => Task.FromResult(2), steps.Add).Run();
        Assert.Equal([1, 2], steps);

        // The step throws, but Run still returns a task, which ends faulted. Step 3 never runs.
        Task failing = TaskChain.Build().Task(() => throw new InvalidOperationException()).Task(async () => steps.Add(3)).Run();
        await Assert.ThrowsAsync<InvalidOperationException>(() => failing);
        Assert.Equal([1, 2], steps);
    }

    [Fact]
    public async Task MessageDbContext_CreatesTheSchema_AndReadsBackAnEntity()
    {
        string file = TestSupport.TempFile("new.busx");
        // Disposing the context before reopening makes the second load read the file.
        await using (var db = await MessageDbContext.LoadFile(file))
        {
            db.Messages.Add(new MessageEntity { Protocol = "CAN", Channel = "CH0", RawData = [1, 2], CanId = 0x123 });
            await db.SaveChangesAsync();
        }
        await using var again = await MessageDbContext.LoadFile(file);
        MessageEntity saved = Assert.Single(again.Messages);
        Assert.Equal(("CH0", 0x123u), (saved.Channel, saved.CanId));
        Assert.Equal([1, 2], saved.RawData);
    }
}
