using System;

namespace VsClaudeMcp.Contracts
{
    /// <summary>
    /// One tool call from the MCP server to the extension:
    /// <c>{"protocol":1,"requestId":"…","tool":"…","arguments":"&lt;the arguments object as JSON text&gt;"}</c>.
    /// </summary>
    public sealed class BridgeRequest
    {
        public int Protocol { get; private set; }
        public string RequestId { get; private set; }
        public string Tool { get; private set; }
        public string ArgumentsJson { get; private set; }

        public static BridgeRequest Create(string tool, string argumentsJson) =>
            new BridgeRequest
            {
                Protocol = BridgeProtocol.Version,
                RequestId = Guid.NewGuid().ToString("N"),
                Tool = tool,
                ArgumentsJson = argumentsJson ?? "{}",
            };

        public string ToJson() =>
            new JsonWriter().BeginObject()
                .Prop("protocol", Protocol)
                .Prop("requestId", RequestId)
                .Prop("tool", Tool)
                .Prop("arguments", ArgumentsJson)
                .EndObject().ToString();

        /// <summary>Reads a request; throws FormatException when the text is not a JSON object.</summary>
        public static BridgeRequest FromJson(string json)
        {
            var d = JsonScanner.ReadObject(json);
            return new BridgeRequest
            {
                // A request without a version reads as 0, which the extension answers with a mismatch.
                Protocol = JsonScanner.GetInt(d, "protocol", 0),
                RequestId = JsonScanner.Get(d, "requestId"),
                Tool = JsonScanner.Get(d, "tool"),
                ArgumentsJson = JsonScanner.Get(d, "arguments") ?? "{}",
            };
        }
    }
}
