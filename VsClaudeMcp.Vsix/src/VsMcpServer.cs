/*
 * Answers Model Context Protocol requests sent as JSON-RPC messages. Handle reads the method and
 * id, answers initialize, tools/list, prompts/list, resources/list and ping directly on the
 * calling thread, and hands tools/call to ToolsCall. The tool list is built once from the
 * in-process manifest, keeping only tools that the ToolRegistry or the proxy can serve, and is
 * then cached. A tool call runs as a fire-and-forget joinable task, so its respond callback can
 * fire after Handle has returned and on another thread; the tool's output becomes a text block,
 * plus an inline PNG block when the output names a screenshot file.
 */
using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json.Linq;
using VsClaudeMcp.Contracts;

namespace VsClaudeMcp.Vsix
{
    internal sealed class VsMcpServer
    {
        public const string ServerName = "vs-claude-mcp";

        private const string PingToolName = "vs_ping";
        /// <summary>
        /// The name a client sees once it prefixes the tool with its server, here
        /// "mcp__vs-claude-mcp__vs_ping".
        /// </summary>
        public const string QualifiedPingToolName = "mcp__" + ServerName + "__" + PingToolName;

        /// <summary>
        /// Read only by Ping; it may be null, and an exception it throws is caught there and
        /// treated as no open solution.
        /// </summary>
        private readonly Func<string> _solutionDirectory;
        private readonly ToolRegistry _tools;
        private readonly ProxyTools _proxy;
        /// <summary>
        /// Starts the tool-call tasks and moves them onto the main thread or off it.
        /// </summary>
        private readonly JoinableTaskFactory _jtf;

        /// <summary>
        /// The tool declarations, built the first time <c>tools/list</c> asks, and
        /// cached after that.
        /// </summary>
        private JArray _toolDeclarations;

        // Larger than this, the screenshot stays a DISK path and is not sent inline.
        private const long MaxInlineImageBytes = 8L * 1024 * 1024;

        /// <summary>
        /// Either tools or proxy may be null: with no registry every manifest tool needs the proxy,
        /// and with neither only vs_ping is published.
        /// </summary>
        public VsMcpServer(Func<string> solutionDirectory, ToolRegistry tools, ProxyTools proxy, JoinableTaskFactory jtf)
        {
            _solutionDirectory = solutionDirectory;
            _tools = tools;
            _proxy = proxy;
            _jtf = jtf;
        }

        /// <summary>Responds on the calling thread, except for tools/call (see ToolsCall).</summary>
        public void Handle(JObject request, Action<JObject> respond)
        {
            var method = (string)request["method"];
            var id = request["id"];
            BridgeLog.Write("mcp: <- " + (method ?? "(no method)") + (id != null ? " id=" + id : " (notification)"));

            // No id: a notification. Never answered.
            if (id == null) { respond(null); return; }

            // Covers only the synchronous handlers; an exception inside a tools/call task is
            // caught by that task and answered as error content instead.
            try
            {
                switch (method)
                {
                    case "initialize":
                        respond(Result(id, Initialize(request)));
                        return;

                    case "tools/list":
                        respond(Result(id, ToolsList()));
                        return;

                    case "tools/call":
                        ToolsCall(id, request, respond);
                        return;

                    case "prompts/list":
                        respond(Result(id, new JObject { ["prompts"] = new JArray() }));
                        return;

                    case "resources/list":
                        respond(Result(id, new JObject { ["resources"] = new JArray() }));
                        return;

                    case "ping":
                        respond(Result(id, new JObject()));
                        return;

                    default:
                        // -32601 is the JSON-RPC "method not found" code, and -32603 below is its
                        // "internal error" code.
                        respond(Error(id, -32601, "Method not found: " + method));
                        return;
                }
            }
            catch (Exception e)
            {
                BridgeLog.Write("mcp: handler threw for " + method + ": " + e);
                respond(Error(id, -32603, e.Message));
            }
        }

        // --- methods ----------------------------------------------------------

        private JObject Initialize(JObject request)
        {
            // Echoes whatever version the client asks for, and falls back to "2024-11-05" only
            // when the field is missing or empty.
            var clientVersion = (string)request["params"]?["protocolVersion"];
            return new JObject
            {
                ["protocolVersion"] = string.IsNullOrEmpty(clientVersion) ? "2024-11-05" : clientVersion,
                ["capabilities"] = new JObject { ["tools"] = new JObject() },
                ["serverInfo"] = new JObject { ["name"] = ServerName, ["version"] = "0.1.0" },
            };
        }

        private JObject ToolsList() => new JObject { ["tools"] = Declarations() };

        // --- declarations -----------------------------------------------------

        /// <summary>
        /// The declared tools: vs_ping always, then each tool of the manifest that
        /// this instance serves in process, or that the proxy can serve for it. The
        /// rest are logged as unavailable in this instance.
        /// </summary>
        private JArray Declarations()
        {
            // Later calls return this same array, so a tool registered after the first tools/list
            // is not published.
            if (_toolDeclarations != null) return _toolDeclarations;

            var declarations = new JArray
            {
                new JObject
                {
                    // A built-in ping entry holds index 0 so ping always comes first; a manifest
                    // entry named vs_ping replaces it in place rather than being added again.
                    ["name"] = PingToolName,
                    ["description"] = "Returns live state from the Visual Studio instance hosting this session. Use it to confirm the IDE bridge is connected.",
                    ["inputSchema"] = new JObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JObject(),
                        ["required"] = new JArray(),
                    },
                },
            };
            var included = 0;
            var proxied = 0;
            var absent = new System.Collections.Generic.List<string>();

            // If the manifest fails to parse, the list keeps ping plus any entries added before
            // the failure, and that partial list is cached like a full one.
            try
            {
                foreach (JToken declaration in JArray.Parse(InProcessTools.ManifestJson))
                {
                    var name = (string)declaration["name"];
                    if (string.IsNullOrEmpty(name)) continue;
                    if (name == PingToolName) { declarations[0] = declaration; continue; }

                    // A registered handler takes precedence over the proxy; both branches publish
                    // the same declaration, and the counters only feed the log line.
                    if (_tools != null && _tools.TryGet(name, out _))
                    {
                        declarations.Add(declaration);
                        included++;
                    }
                    else if (_proxy != null)
                    {
                        declarations.Add(declaration);
                        proxied++;
                    }
                    else
                    {
                        absent.Add(name);
                    }
                }
            }
            catch (Exception e) { BridgeLog.Write("mcp: could not read the tool manifest: " + e.Message); }

            BridgeLog.Write("mcp: publishing " + declarations.Count + " tools (" + included + " in process, "
                + proxied + " via the proxy)" + (absent.Count > 0
                    ? "; unavailable in this instance: " + string.Join(", ", absent.ToArray()) : ""));

            _toolDeclarations = declarations;
            return _toolDeclarations;
        }

        /// <summary>
        /// Serves a tool -- in-process when this instance carries it, through the
        /// dotnet -proxy otherwise. Runs off the VS main thread unless the handler
        /// requires the UI thread: a Roslyn build can take minutes.
        /// </summary>
        private void ToolsCall(JToken id, JObject request, Action<JObject> respond)
        {
            // Name is null when params or name is missing; it then matches nothing and is sent to
            // the proxy or reported as unknown.
            var name = (string)request["params"]?["name"];

            // Ping is served here unless a handler for it is registered.
            if (name == PingToolName)
            {
                // With a registered vs_ping handler, ping falls through and is served like any
                // other tool.
                if (_tools == null || !_tools.TryGet(name, out _)) { respond(Result(id, Ping())); return; }
            }

            // Arguments that are missing or not a JSON object become an empty object, serialized
            // compactly for the handler or proxy.
            var arguments = request["params"]?["arguments"] as JObject ?? new JObject();
            var argumentsJson = arguments.ToString(Newtonsoft.Json.Formatting.None);

            ToolHandler handler = null;          // null when the proxy serves it
            var haveInProcess = _tools != null && _tools.TryGet(name, out handler);

            // An unknown tool is answered as a successful JSON-RPC result marked isError, so the
            // model reads the message rather than a protocol error.
            if (!haveInProcess && _proxy == null)
            {
                respond(Result(id, ErrorContent("Unknown tool: " + name)));
                return;
            }

            // Forget lets Handle return at once; respond is called later from inside the task.
            _jtf.RunAsync(async () =>
            {
                var started = DateTime.UtcNow;
                try
                {
                    string payload;

                    if (haveInProcess)
                    {
                        // Awaiting TaskScheduler.Default moves the rest onto the thread pool, so a
                        // long background handler does not hold the VS main thread.
                        if (handler.RequiresUiThread) await _jtf.SwitchToMainThreadAsync();
                        else await TaskScheduler.Default;

                        // Runs with no cancellation, so a tool call cannot be stopped from here
                        // once started.
                        payload = await handler.InvokeAsync(argumentsJson, System.Threading.CancellationToken.None);

                        BridgeLog.Write("mcp: " + name + " served in " + (int)(DateTime.UtcNow - started).TotalMilliseconds + " ms ["
                            + (handler.RequiresUiThread ? "ui" : "bg") + "]");
                    }
                    else
                    {
                        // Proxy calls always leave the main thread first, whatever the tool.
                        await TaskScheduler.Default;
                        payload = await _proxy.CallAsync(name, argumentsJson, System.Threading.CancellationToken.None);
                    }

                    respond(Result(id, Content(payload)));
                }
                catch (Exception e)
                {
                    BridgeLog.Write("mcp: " + name + " threw: " + e);
                    // Failures carry the tool name and exception message as error content; the
                    // full exception with stack goes only to the log.
                    respond(Result(id, ErrorContent(name + " failed: " + e.Message)));
                }
            }).Task.Forget();
        }

        private static JObject Content(string payload)
        {
            // A null payload becomes an empty text block, so content always holds at least one
            // entry.
            var content = new JArray { Text(payload ?? "") };

            // The image too, as an image block, when the tool names a PNG file it
            // wrote (a screenshot). The path stays in the text for the model that
            // would rather open the file itself.
            var image = AttachedImage(payload);
            if (image != null) content.Add(image);

            return new JObject { ["content"] = content, ["isError"] = false };
        }

        private static JObject AttachedImage(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return null;
            // A plain substring test skips the JSON parse for payloads that cannot hold the key; a
            // match inside other text still parses and fails harmlessly below.
            if (payload.IndexOf("\"imagePath\"", StringComparison.Ordinal) < 0) return null;

            try
            {
                // A payload that is not a JSON object throws a JsonException here, which the catch
                // below turns into no image.
                var path = (string)JObject.Parse(payload)["imagePath"];
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;

                // The extension test ignores case, so "shot.PNG" is attached as well as
                // "shot.png".
                if (!string.Equals(System.IO.Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase))
                    return null;

                // The limit is 8 × 1024 × 1024 = 8,388,608 bytes; a 9 MB screenshot is left as a
                // path in the text.
                if (new System.IO.FileInfo(path).Length > MaxInlineImageBytes) return null;

                var bytes = System.IO.File.ReadAllBytes(path);

                return new JObject
                {
                    ["type"] = "image",
                    ["data"] = Convert.ToBase64String(bytes),
                    ["mimeType"] = "image/png",
                };
            }
            catch (Exception e) when (e is Newtonsoft.Json.JsonException
                                   || e is System.IO.IOException
                                   || e is UnauthorizedAccessException)
            {
                // A payload that does not parse has no imagePath; a file that cannot
                // be read stays a path the model opens itself. Neither blocks the
                // answer.
                BridgeLog.Write("mcp: could not attach the image: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Same content shape as a result, with isError set, so clients show it as a failed tool
        /// call rather than a transport error.
        /// </summary>
        private static JObject ErrorContent(string message) => new JObject
        {
            ["content"] = new JArray { Text(message) },
            ["isError"] = true,
        };

        private JObject Ping()
        {
            string solution;
            // Any exception from the delegate counts as no solution, so ping still answers.
            try { solution = _solutionDirectory?.Invoke(); } catch { solution = null; }

            var process = System.Diagnostics.Process.GetCurrentProcess();
            // With no solution open the first line warns that solution-bound tools will fail, and
            // the directory reads "(none)".
            var text = (string.IsNullOrEmpty(solution)
                    ? "Visual Studio bridge is live, but NO SOLUTION IS OPEN: solution, project, build, Roslyn and debugger tools will fail until one is.\n"
                    : "Visual Studio bridge is live.\n")
                + "Solution directory: " + (string.IsNullOrEmpty(solution) ? "(none)" : solution)
                + "\nHost process: " + process.ProcessName + " pid " + process.Id
                + "\nLocal time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            BridgeLog.Write("mcp: vs_ping answered (solution=" + (solution ?? "none") + ")");
            return new JObject { ["content"] = new JArray { Text(text) }, ["isError"] = false };
        }

        private static JObject Text(string text) => new JObject { ["type"] = "text", ["text"] = text };

        /// <summary>
        /// The id is echoed exactly as received, number or string, so the client can match the
        /// reply to its request.
        /// </summary>
        private static JObject Result(JToken id, JObject result) =>
            new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };

        private static JObject Error(JToken id, int code, string message) => new JObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["error"] = new JObject { ["code"] = code, ["message"] = message },
        };
    }
}
