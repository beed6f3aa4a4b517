using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace VsClaudeMcp.Vsix
{
    /// <summary>One MCP server of the running session, as the CLI's mcp_status reports it.</summary>
    internal sealed class McpServerState
    {
        /// <summary>The name the panel's own in-process server is declared under.</summary>
        private const string InProcessName = "vs-claude-mcp";

        public string Name { get; private set; }
        /// <summary>connected, failed, needs-auth, pending or disabled.</summary>
        public string Status { get; private set; }
        /// <summary>Visual Studio's own tools, served inside the panel.</summary>
        public bool IsInProcess { get; private set; }

        private string _error;
        private string _type;
        private string _scope;
        private string _command;
        private string _url;
        private int _toolCount = -1;

        /// <summary>
        /// Reads <c>{"mcpServers":[{name, status, error, config{type, command, args, url}, scope, tools[]}]}</c>;
        /// an empty list for anything else.
        /// </summary>
        public static List<McpServerState> Parse(JObject response)
        {
            var list = new List<McpServerState>();
            if (!(response?["mcpServers"] is JArray servers)) return list;
            foreach (JObject s in servers.OfType<JObject>())
            {
                string name = (string)s["name"];
                if (string.IsNullOrEmpty(name)) continue;
                JObject config = s["config"] as JObject;
                string type = (string)config?["type"];
                var state = new McpServerState
                {
                    Name = name,
                    Status = (string)s["status"] ?? "pending",
                    _error = (string)s["error"],
                    _type = type,
                    _scope = (string)s["scope"],
                    _url = (string)config?["url"],
                    _toolCount = s["tools"] is JArray tools ? tools.Count : -1,
                    IsInProcess = type == "sdk" || name == InProcessName,
                };
                string command = (string)config?["command"];
                if (!string.IsNullOrEmpty(command) && config["args"] is JArray args)
                    command = string.Join(" ", new[] { command }.Concat(args.Select(a => (string)a)));
                state._command = command;
                list.Add(state);
            }
            return list;
        }

        /// <summary>The state in a phrase: "connected · 42 tools", "failed: …", "needs sign-in", …</summary>
        public string Describe()
        {
            switch (Status)
            {
                case "connected":
                    return _toolCount >= 0 ? "connected · " + _toolCount + (_toolCount == 1 ? " tool" : " tools") : "connected";
                case "failed":
                    return string.IsNullOrEmpty(_error) ? "failed" : "failed: " + _error;
                case "needs-auth":
                    return "needs sign-in";
                case "disabled":
                    return "disabled for this session";
                case "pending":
                    return "starting";
                default:
                    return Status;
            }
        }

        /// <summary>Where the server comes from and what it runs.</summary>
        public string Where()
        {
            if (IsInProcess) return "Visual Studio (in process)";
            string what = !string.IsNullOrEmpty(_command) ? "runs " + _command
                : !string.IsNullOrEmpty(_url) ? (_type ?? "http") + " " + _url
                : _type == "claudeai-proxy" ? "from claude.ai"
                : _type ?? "unknown transport";
            return string.IsNullOrEmpty(_scope) ? what : _scope + " · " + what;
        }
    }
}
