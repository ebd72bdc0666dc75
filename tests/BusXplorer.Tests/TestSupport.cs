using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;

using BusXplorer.Cli;

using CommunityToolkit.Mvvm.Messaging;

using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BusXplorer.Tests;

public static class TestSupport
{
    /// <summary>
    /// Every test's data (settings, archives, logs) goes under a new temporary XDG_DATA_HOME.
    /// </summary>
    [ModuleInitializer]
    public static void UseTemporaryDataFolder()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("busx-").FullName);
    }

    public static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory("busx-").FullName, name);

    /// <summary>
    /// The services as the console start builds them, with its console IMsgService reading the given
    /// answers; the messenger is reset so no earlier test's AppService answers requests.
    /// </summary>
    public static ServiceProvider Compose(out StringWriter output, string answers = "")
    {
        WeakReferenceMessenger.Default.Reset();
        output = new StringWriter();
        return Program.BuildServices(new ConsoleMsgService(new StringReader(answers), output));
    }

    /// <summary>
    /// A CAN frame as the bus carries it: idle bits, stuffed SOF..CRC, CRC delimiter, ACK slot, EOF.
    /// </summary>
    public static (string Bits, ushort Crc) EncodeCan(uint id, bool extended, bool remote, int dlc, byte[] data, int crcError = 0)
    {
        var bits = new List<int> { 0 };
        void Put(long value, int count)
        {
            for (int i = count - 1; i >= 0; i--) bits.Add((int)(value >> i) & 1);
        }
        if (extended)
        {
            Put(id >> 18, 11); Put(3, 2); Put(id & 0x3FFFF, 18); Put(remote ? 1 : 0, 1); Put(0, 2);
        }
        else
        {
            Put(id, 11); Put(remote ? 1 : 0, 1); Put(0, 2);
        }
        Put(dlc, 4);
        foreach (byte b in data) Put(b, 8);
        int crc = 0;
        foreach (int bit in bits)
        {
            bool next = (bit ^ (crc >> 14)) == 1;
            crc = (crc << 1) & 0x7FFF;
            if (next) crc ^= 0x4599;
        }
        Put(crc ^ crcError, 15);
        var text = new StringBuilder("11");
        int run = 0, last = -1;
        foreach (int bit in bits)
        {
            text.Append(bit);
            run = bit == last ? run + 1 : 1;
            last = bit;
            if (run == 5)
            {
                text.Append(1 - bit);
                last = 1 - bit;
                run = 1;
            }
        }
        return (text.Append("101111111").ToString(), (ushort)crc);
    }
}

/// <summary>
/// A device on 127.0.0.1 made in the test: records each line it receives and answers it with
/// Answer(cmd, param), where param is the string or the JSON text of an object.
/// </summary>
public sealed class FakeDevice : IDisposable
{
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly BlockingCollection<string> received = new();
    private TcpClient? client;

    public Func<string, string, string?> Answer { get; set; } = (cmd, _) => cmd switch
    {
        "handshake" => "{\"name\":\"Fake\",\"version\":\"2.0\"}",
        "heartbeat" => "\"tick\"",
        "logic" or "waveform" or "logicData" or "waveformData" => null,
        _ => "\"success\""
    };

    public FakeDevice()
    {
        listener.Start();
        _ = Serve();
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    private async Task Serve()
    {
        while (true)
        {
            client = await listener.AcceptTcpClientAsync();
            var reader = new StreamReader(client.GetStream());
            try
            {
                while (await reader.ReadLineAsync() is string line)
                {
                    received.Add(line);
                    JsonNode request = JsonNode.Parse(line)!;
                    JsonNode param = request["param"]!;
                    string cmd = (string)request["cmd"]!;
                    string? reply = Answer(cmd, param is JsonValue ? (string)param! : param.ToJsonString());
                    if (reply != null) SendLine($"{{\"cmd\":\"{cmd}\",\"param\":{reply}}}");
                }
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// The next line the host sent, waiting up to five seconds.
    /// </summary>
    public string Next() => received.TryTake(out string? line, 5000) ? line : throw new TimeoutException("no line from the host");

    public void Send(byte[] bytes) => client!.GetStream().Write(bytes);

    public void SendLine(string json) => Send(Encoding.UTF8.GetBytes(json + "\n"));

    public void Drop() => client!.Close();

    public void Dispose()
    {
        client?.Close();
        listener.Stop();
    }
}
