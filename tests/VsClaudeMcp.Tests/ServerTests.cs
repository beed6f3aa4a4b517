using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using VsClaudeMcp.Contracts;

namespace VsClaudeMcp.Tests;

public class ServerTests
{
    [Fact]
    public async Task StdioServer_ListsTheCatalogAndRefusesACallMissingARequiredArgument()
    {
        using var process = Process.Start(ServerProcess.StartInfo())!;
        var stdin = process.StandardInput;
        var stdout = process.StandardOutput;
        try
        {
            async Task<JsonNode> Ask(int id, string method, object? parameters)
            {
                var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
                if (parameters != null) request["params"] = JsonSerializer.SerializeToNode(parameters);
                await stdin.WriteLineAsync(request.ToJsonString());
                await stdin.FlushAsync();
                while (true)
                {
                    var line = await stdout.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
                    Assert.NotNull(line);
                    var node = JsonNode.Parse(line!)!;
                    if (node["id"]?.GetValue<int>() == id) return node;
                }
            }

            var init = await Ask(1, "initialize", new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "test", version = "0" } });
            Assert.NotNull(init["result"]!["capabilities"]!["tools"]);
            await stdin.WriteLineAsync("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");

            var list = await Ask(2, "tools/list", null);
            var names = list["result"]!["tools"]!.AsArray().Select(t => t!["name"]!.GetValue<string>()).ToList();
            Assert.Equal(64, names.Count);
            Assert.Equal(64, names.Distinct().Count());
            Assert.Contains("vs_ping", names);

            var call = await Ask(3, "tools/call", new { name = "set_breakpoint", arguments = new { file_path = "C:\\a.cs" } });
            var answer = call["result"]!["structuredContent"]!;
            Assert.False(answer["success"]!.GetValue<bool>());
            Assert.Equal(new[] { "line" }, answer["missingArguments"]!.AsArray().Select(n => n!.GetValue<string>()));
            Assert.Contains("Nothing was run", answer["error"]!.GetValue<string>());
        }
        finally
        {
            stdin.Close();
            if (!process.WaitForExit(10000)) process.Kill(true);
        }
    }

    [Fact]
    public void OneShot_AnswersGetServerInfo_AndRefusesMalformedInput()
    {
        var (code, stdout) = ServerProcess.Call("get_server_info", "{}");
        Assert.Equal(0, code);
        var info = JsonNode.Parse(stdout)!;
        Assert.True(info["success"]!.GetValue<bool>());
        Assert.False(info["bridge"]!["connected"]!.GetValue<bool>());

        (code, stdout) = ServerProcess.Call("get_server_info", "{not json");
        Assert.Equal(1, code);
        var error = JsonNode.Parse(stdout)!;
        Assert.False(error["success"]!.GetValue<bool>());
        Assert.StartsWith("One-shot dispatch failed", error["error"]!.GetValue<string>());
    }

    /// <summary>
    /// Plays the extension: listens on the pipe for this test process's id (the server is told it
    /// through VS_CLAUDE_MCP_PID), answers the first request with <paramref name="reply"/>.
    /// </summary>
    private static async Task<(int ExitCode, string Stdout, BridgeRequest Request)> CallThroughBridge(
        string tool, string arguments, Func<BridgeRequest, BridgeResponse> reply)
    {
        var pid = Environment.ProcessId;
        using var pipe = new NamedPipeServerStream(BridgeProtocol.PipeName(pid), PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        BridgeRequest? seen = null;
        var serving = Task.Run(async () =>
        {
            await pipe.WaitForConnectionAsync();
            seen = BridgeRequest.FromJson(Encoding.UTF8.GetString(BridgeProtocol.ReadFrame(pipe)));
            BridgeProtocol.WriteFrame(pipe, Encoding.UTF8.GetBytes(reply(seen).ToJson()));
        });
        var (code, stdout) = await Task.Run(() => ServerProcess.Call(tool, arguments, pid));
        await serving.WaitAsync(TimeSpan.FromSeconds(30));
        return (code, stdout, seen!);
    }

    [Fact]
    public async Task Bridge_OkReplyIsTheToolsAnswer()
    {
        var (code, stdout, request) = await CallThroughBridge("get_events", "{\"limit\":3}",
            r => BridgeResponse.Ok(r.RequestId, "{\"success\":true,\"from\":\"bridge\"}"));
        Assert.Equal("get_events", request.Tool);
        Assert.Equal(3, JsonNode.Parse(request.ArgumentsJson)!["limit"]!.GetValue<int>());
        Assert.Equal(0, code);
        Assert.Equal("bridge", JsonNode.Parse(stdout)!["from"]!.GetValue<string>());
    }

    [Fact]
    public async Task Bridge_UnsupportedReplyFallsBackToTheServersOwnPath()
    {
        var (_, stdout, _) = await CallThroughBridge("get_output", "{}", r => BridgeResponse.Unsupported(r.RequestId, r.Tool));
        var answer = JsonNode.Parse(stdout)!;
        Assert.False(answer["success"]!.GetValue<bool>());
        Assert.True(answer["unsupported"]!.GetValue<bool>());
        Assert.Contains("needs the in-process VS extension", answer["error"]!.GetValue<string>());
    }

    [Fact]
    public async Task Bridge_ProtocolMismatchIsAFailureWithItsHint()
    {
        var (_, stdout, _) = await CallThroughBridge("get_events", "{}", r => BridgeResponse.Mismatch(r.RequestId, 2));
        var answer = JsonNode.Parse(stdout)!;
        Assert.False(answer["success"]!.GetValue<bool>());
        Assert.Contains("mismatch", answer["error"]!.GetValue<string>());
        Assert.Contains("Reinstall", answer["hint"]!.GetValue<string>());
    }
}
