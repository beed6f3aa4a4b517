/*
 * Tests the MCP server that the panel hosts in process. It answers initialize and tools/list
 * itself, serves some tools against the IDE's registry, and forwards other tools to the separately
 * built server executable, which it finds through VS_CLAUDE_MCP_EXE. Ask turns each request into a
 * blocking round trip. Both tests set that variable before locating the proxy and clear it in
 * finally, so later tests do not inherit it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace VsClaudeMcp.Vsix.Tests
{
    /// <summary>The panel's in-process MCP server, over a registry and the proxy to the built server.</summary>
    public class McpServerTests
    {
        /// <summary>The MCP server built beside the extension; the proxy finds it through VS_CLAUDE_MCP_EXE.</summary>
        internal static string BuiltServer()
        {
            // The trailing separator is trimmed so DirectoryInfo names the output folder itself.
            // Its parent's name is taken as the build configuration: for example,
            // …/bin/Debug/net48 gives Debug.
            var net48 = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string configuration = net48.Parent.Name;
            DirectoryInfo root = net48;
            while (!File.Exists(Path.Combine(root.FullName, "VsClaudeMcp.sln"))) root = root.Parent;
            string bin = Path.Combine(root.FullName, "VsClaudeMcp", "bin", configuration, "net10.0");
            string exe = Path.Combine(bin, "VsClaudeMcp.exe");
            // Prefers the .exe name and falls back to the extensionless name beside it.
            return File.Exists(exe) ? exe : Path.Combine(bin, "VsClaudeMcp");
        }

        /// <summary>
        /// Builds a JSON-RPC 2.0 request and omits params entirely when none are given. SetResult
        /// is passed as the reply callback, so Handle may answer on any thread and this method
        /// still returns only the reply.
        /// </summary>
        private static JObject Ask(VsMcpServer server, int id, string method, JObject parameters = null)
        {
            var answered = new TaskCompletionSource<JObject>();
            var request = new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
            if (parameters != null) request["params"] = parameters;
            server.Handle(request, answered.SetResult);
            // A missing answer fails within 60 seconds and names the method, instead of hanging
            // the run.
            Assert.True(answered.Task.Wait(TimeSpan.FromSeconds(60)), method + " was not answered");
            return answered.Task.Result;
        }

        [Fact]
        public void ServesItsOwnTools_AndProxiesTheRestToTheServer()
        {
            Environment.SetEnvironmentVariable("VS_CLAUDE_MCP_EXE", BuiltServer());
            try
            {
                using (var ide = new Ide(withViews: false))
                {
                    // Locate reads the environment variable set above, so it must come after that
                    // assignment.
                    ProxyTools proxy = ProxyTools.Locate();
                    Assert.NotNull(proxy);
                    // The workspace root is passed as a function and read when a tool needs it,
                    // not captured once.
                    var server = new VsMcpServer(() => ide.Folder.Root, ide.Registry, proxy, ide.Jtf);

                    var init = Ask(server, 1, "initialize", new JObject { ["protocolVersion"] = "2025-06-18" });
                    Assert.Equal("vs-claude-mcp", (string)init["result"]["serverInfo"]["name"]);
                    Assert.Equal("2025-06-18", (string)init["result"]["protocolVersion"]);

                    // The exact count pins the whole combined tool list, and vs_ping must come
                    // first.
                    var tools = Ask(server, 2, "tools/list")["result"]["tools"].Select(t => (string)t["name"]).ToList();
                    Assert.Equal(64, tools.Count);
                    Assert.Equal("vs_ping", tools[0]);
                    Assert.Contains("find_symbol", tools);
                    Assert.Contains("run_build", tools);

                    var found = Ask(server, 3, "tools/call", new JObject { ["name"] = "find_symbol", ["arguments"] = new JObject { ["query"] = "Checkout" } });
                    Assert.False((bool)found["result"]["isError"]);
                    var inProcess = JObject.Parse((string)found["result"]["content"][0]["text"]);
                    // vsix-inproc shows that find_symbol was answered in process rather than
                    // forwarded.
                    Assert.Equal("vsix-inproc", (string)inProcess["bindingMethod"]);

                    var proxied = Ask(server, 4, "tools/call", new JObject { ["name"] = "get_server_info", ["arguments"] = new JObject() });
                    var info = JObject.Parse((string)proxied["result"]["content"][0]["text"]);
                    Assert.True((bool)info["success"], info.ToString());
                    // A base directory under the built server's folder shows that get_server_info
                    // really ran that executable through the proxy.
                    Assert.StartsWith(Path.GetDirectoryName(BuiltServer()), (string)info["baseDirectory"]);

                    // -32601 is the JSON-RPC code for an unknown method.
                    Assert.Equal(-32601, (int)Ask(server, 5, "no/such")["error"]["code"]);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("VS_CLAUDE_MCP_EXE", null);
            }
        }

        [Fact]
        public void AProxiedCall_EndsWhenItsCallerCancels()
        {
            using (var home = new TempHome())
            {
                // A server that answers the probe and then takes a minute over any tool.
                string exe = home.Write("slow-server", "#!/bin/sh\ncat >/dev/null\n[ \"$2\" = get_server_info ] && echo '{\"serverPath\":\"slow\"}' && exit 0\nexec sleep 60\n");
                // The script must be executable, so this test relies on sh and chmod being
                // present.
                System.Diagnostics.Process.Start("chmod", "+x " + exe).WaitForExit();
                Environment.SetEnvironmentVariable("VS_CLAUDE_MCP_EXE", exe);
                try
                {
                    var cancel = new System.Threading.CancellationTokenSource();
                    Task<string> call = ProxyTools.Locate().CallAsync("run_build", "{}", cancel.Token);
                    // No answer within three seconds shows the call is waiting on the sleeping
                    // process.
                    Assert.False(call.Wait(TimeSpan.FromSeconds(3)));
                    cancel.Cancel();
                    // After cancelling, the task must fault within 10 seconds, long before the
                    // 60-second sleep ends. Wait wraps the OperationCanceledException in an
                    // AggregateException.
                    var thrown = Assert.Throws<AggregateException>(() => call.Wait(TimeSpan.FromSeconds(10)));
                    Assert.IsAssignableFrom<OperationCanceledException>(thrown.InnerException);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("VS_CLAUDE_MCP_EXE", null);
                }
            }
        }
    }
}
