/*
 * Turns commands into JSON lines and parsed lines back into typed results. Encode writes the
 * parameter either as its runtime object or as a plain string. Decode picks the parameter type
 * from the command and keeps "data" as a cloned element. GetData deserializes that element only
 * when it is called.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using BusXplorer.Constant;
using BusXplorer.Model.Cmd;
using BusXplorer.Utils;

using OneOf;

namespace BusXplorer.Core.Codec
{
    /// <summary>
    /// Command packets: one JSON object a line, {"cmd":..,"param":..} and "data" on logic data.
    /// </summary>
    public static class CmdCodec
    {
        public static string Encode(CmdEnum command, OneOf<ICmdParam, string> parameters)
        {
            // Serializing with the runtime type writes every property of the concrete parameter
            // class rather than only the members of ICmdParam, which has none.
            JsonNode? param = parameters.Match(
                p => JsonSerializer.SerializeToNode(p, p.GetType(), JSON.options),
                s => JsonValue.Create(s));
            // The trailing newline is the packet end that Decode.MatchPackages splits on; for
            // example, Encode(CmdEnum.Heartbeat, "x") gives {"cmd":"heartbeat","param":"x"} and a
            // newline.
            return new JsonObject { ["cmd"] = command.Value, ["param"] = param }.ToJsonString() + "\n";
        }

        /// <summary>
        /// Parameters are typed by command: DeviceInfoModel for handshake, CmdResultEnum for the
        /// settings, LogicDataParam for logic data, else the text (or the JSON element). An unknown
        /// command throws.
        /// </summary>
        public static ICmdResult<T> Decode<T>(string line)
        {
            using JsonDocument document = JsonDocument.Parse(line);
            JsonElement root = document.RootElement;
            string name = root.GetProperty("cmd").GetString() ?? string.Empty;
            CmdEnum command = StringEnum.FromValue<CmdEnum>(name) ?? throw new InvalidDataException("未知指令: " + name);

            // Heartbeat is listed in UpCmds but still decodes as text; other UpCmds entries, such
            // as frequency or model, decode to CmdResultEnum.
            Type type = command == CmdEnum.Handshake ? typeof(DeviceInfoModel)
                : command == CmdEnum.LogicData ? typeof(LogicDataParam)
                : command != CmdEnum.Heartbeat && CmdEnum.UpCmds.Contains(command) ? typeof(CmdResultEnum)
                : typeof(string);
            object? parameters = null;
            if (root.TryGetProperty("param", out JsonElement param))
            {
                // A text-typed command whose param is not a JSON string keeps the element as a
                // clone, since the document is disposed on return. In that case T must be object
                // or JsonElement for the cast below to succeed.
                parameters = type == typeof(string) && param.ValueKind != JsonValueKind.String
                    ? param.Clone()
                    : param.Deserialize(type, JSON.options);
            }
            JsonElement? data = root.TryGetProperty("data", out JsonElement value) ? value.Clone() : null;
            // T has to fit the type chosen above, or the cast throws; a missing "param" passes
            // null.
            return new CmdResult<T>(command, (T)parameters!, data);
        }

        private sealed class CmdResult<T>(CmdEnum command, T parameters, JsonElement? data) : ICmdResult<T>
        {
            public CmdEnum Command => command;

            public T Parameters => parameters;

            /// <summary>
            /// Each call deserializes the stored element again.
            /// </summary>
            public TData? GetData<TData>() => data is null ? default : data.Value.Deserialize<TData>(JSON.options);
        }
    }
}
