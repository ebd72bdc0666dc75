// Stand-in for the capture device (a logic analyser), which is not part of this repository: a TCP
// server on 127.0.0.1 that speaks the device protocol with its own small code.
// dotnet run --project stubs/DeviceStandIn -- [--port 9000] [--capture FILE] [--wave FILE]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

string Option(string name, string fallback) =>
    args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;

int port = int.Parse(Option("--port", "9000"));
string? capture = Option("--capture", "") is { Length: > 0 } c ? c : null;
string? wave = Option("--wave", "") is { Length: > 0 } w ? w : null;

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"DeviceStandIn listening on 127.0.0.1:{port}");

while (true)
{
    using TcpClient client = await listener.AcceptTcpClientAsync();
    Console.WriteLine("connected");
    NetworkStream stream = client.GetStream();
    var reader = new StreamReader(stream, Encoding.UTF8);
    try
    {
        while (await reader.ReadLineAsync() is string line)
        {
            Console.WriteLine("<- " + line);
            await Answer(stream, JsonNode.Parse(line)!);
        }
    }
    catch (Exception ex) when (ex is IOException or JsonException)
    {
        Console.WriteLine("error: " + ex.Message);
    }
    Console.WriteLine("disconnected");
}

async Task Answer(Stream stream, JsonNode request)
{
    string cmd = (string)request["cmd"]!;
    JsonNode? param = request["param"];
    string text = param is JsonValue value && value.TryGetValue(out string? s) ? s : "";
    bool Matches(string pattern) => Regex.IsMatch(text, $"^({pattern})$");
    switch (cmd)
    {
        case "handshake":
            await Send(stream, cmd, new JsonObject { ["name"] = "DeviceStandIn", ["version"] = "1.0" });
            break;
        case "heartbeat":
            await Send(stream, cmd, DateTime.Now.ToString("O"));
            break;
        case "frequency": await Result(stream, cmd, Matches(@"\d+(\.\d+)?Hz")); break;
        case "pickTime": await Result(stream, cmd, Matches(@"\d+(\.\d+)?ms")); break;
        case "protocolType": await Result(stream, cmd, Matches("CAN")); break;
        case "type": await Result(stream, cmd, Matches("logic|waveform")); break;
        case "model": await Result(stream, cmd, Matches("continuous|single")); break;
        case "triggerLevel":
            bool Level(string key) => Regex.IsMatch((string?)param?[key] ?? "", @"^\d+(\.\d+)?mV$");
            await Result(stream, cmd, Level("low") && Level("high"));
            break;
        case "logic" when text == "start":
            await Send(stream, "dataHead", "logic");
            foreach (var chunk in Samples().Chunk(8))
            {
                var data = new JsonArray(chunk.Select(x => (JsonNode)new JsonObject { ["time"] = x.Time, ["value"] = x.Bits }).ToArray());
                await Send(stream, "logicData", new JsonObject { ["channelNumber"] = "CH0" }, data);
            }
            break;
        case "logic" when text == "end":
            await Send(stream, "dataEnd", "logic");
            break;
        case "waveform" when text == "start":
            byte[] payload = wave == null ? [] : File.ReadAllBytes(wave);
            byte[] packet = new byte[6 + payload.Length];
            packet[0] = 0xAA;
            packet[1] = 0x55;
            BitConverter.TryWriteBytes(packet.AsSpan(2, 4), (uint)payload.Length);
            payload.CopyTo(packet, 6);
            await stream.WriteAsync(packet);
            break;
    }
}

IEnumerable<(long Time, string Bits)> Samples()
{
    if (capture == null)
    {
        yield break;
    }
    foreach (string line in File.ReadLines(capture))
    {
        string[] parts = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 2)
        {
            yield return (long.Parse(parts[0]), parts[1]);
        }
    }
}

Task Result(Stream stream, string cmd, bool ok) => Send(stream, cmd, ok ? "success" : "failure");

async Task Send(Stream stream, string cmd, JsonNode? param, JsonNode? data = null)
{
    var packet = new JsonObject { ["cmd"] = cmd, ["param"] = param };
    if (data != null)
    {
        packet["data"] = data;
    }
    Console.WriteLine("-> " + packet.ToJsonString());
    await stream.WriteAsync(Encoding.UTF8.GetBytes(packet.ToJsonString() + "\n"));
}
