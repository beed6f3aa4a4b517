namespace VsClaudeMcp.Contracts
{
    /// <summary>
    /// The extension's answer to one <see cref="BridgeRequest"/>:
    /// <c>{"protocol":1,"requestId":"…","status":"ok|failed|unsupported|mismatch","payload":"&lt;the tool's JSON as text&gt;","error":"…"}</c>.
    /// The payload travels as a string, so a tool that returns malformed JSON still gives a
    /// readable frame and the server can say so.
    /// </summary>
    public sealed class BridgeResponse
    {
        private const string StatusOk = "ok";
        private const string StatusFailed = "failed";
        private const string StatusUnsupported = "unsupported";
        private const string StatusMismatch = "mismatch";

        private int _protocol = BridgeProtocol.Version;
        private string _requestId;
        private string _status;

        public string PayloadJson { get; private set; }
        public string Error { get; private set; }

        public bool IsOk => _status == StatusOk;
        /// <summary>The extension does not serve this tool (or not this call): the server's own path takes it.</summary>
        public bool IsUnsupported => _status == StatusUnsupported;
        public bool IsProtocolMismatch => _status == StatusMismatch;

        public static BridgeResponse Ok(string requestId, string payloadJson) =>
            new BridgeResponse { _requestId = requestId, _status = StatusOk, PayloadJson = payloadJson };

        public static BridgeResponse Failed(string requestId, string error) =>
            new BridgeResponse { _requestId = requestId, _status = StatusFailed, Error = error };

        public static BridgeResponse Unsupported(string requestId, string tool) =>
            new BridgeResponse
            {
                _requestId = requestId,
                _status = StatusUnsupported,
                Error = (tool ?? "This tool") + " is not served in process.",
            };

        public static BridgeResponse Mismatch(string requestId, int callerProtocol) =>
            new BridgeResponse
            {
                _requestId = requestId,
                _status = StatusMismatch,
                Error = "VS bridge protocol mismatch: the caller speaks v" + callerProtocol +
                        ", the extension speaks v" + BridgeProtocol.Version + ".",
            };

        public string ToJson() =>
            new JsonWriter().BeginObject()
                .Prop("protocol", _protocol)
                .Prop("requestId", _requestId)
                .Prop("status", _status)
                .Prop("payload", PayloadJson)
                .Prop("error", Error)
                .EndObject().ToString();

        /// <summary>Reads a response; throws FormatException when the text is not a JSON object.</summary>
        public static BridgeResponse FromJson(string json)
        {
            var d = JsonScanner.ReadObject(json);
            return new BridgeResponse
            {
                _protocol = JsonScanner.GetInt(d, "protocol", 0),
                _requestId = JsonScanner.Get(d, "requestId"),
                _status = JsonScanner.Get(d, "status"),
                PayloadJson = JsonScanner.Get(d, "payload"),
                Error = JsonScanner.Get(d, "error"),
            };
        }
    }
}
