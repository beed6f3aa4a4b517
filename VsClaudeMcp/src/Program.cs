using System.Text;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace VsClaudeMcp;

class Program
{
    // UTF-8 without BOM. System.Text.Encoding.UTF8 writes a BOM, which Claude
    // Code's stdio JSON parser rejects with "Unexpected token '\uFEFF'" — and
    // because the failing bytes are the *first* write back, it kills the whole
    // session on the very first tool call. Never reference Encoding.UTF8 here.
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    static async Task Main(string[] args)
    {
        var toolHost = new VsToolHost();

        // Needs both the flag and a tool name; with "--call" alone the process starts the stdio
        // server instead.
        if (args.Length >= 2 && args[0] == "--call")
        {
            Environment.ExitCode = await RunOneShotAsync(toolHost, args[1]);
            return;
        }

        McpServerOptions options = new()
        {
            ServerInfo = new Implementation
            {
                // Must match the name the VSIX writes into ~/.claude.json, so a
                // restart reconnects to one server instead of leaving the old
                // name dangling as an orphaned, still-listed MCP server.
                Name = "Wheelhouse",
                Version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"
            },
            Capabilities = new ServerCapabilities { Tools = new ToolsCapability() },
            Handlers = new McpServerHandlers
            {
                ListToolsHandler = (_, _) => ValueTask.FromResult(new ListToolsResult
                {
                    Tools = toolHost.GetTools()
                }),
                CallToolHandler = (context, _) => ValueTask.FromResult(toolHost.Call(context.Params?.Name, context.Params?.Arguments))
            }
        };

        // Disposal order is the reverse of declaration, so the server is disposed before the
        // transport it runs on.
        await using var transport = new StdioServerTransport(options);
        await using var server = McpServer.Create(transport, options);
        await server.RunAsync();
    }

    /// <summary>
    /// One-shot mode: reads the tool arguments as a JSON object from stdin,
    /// dispatches a single tool call and writes the tool's text result to
    /// stdout. The exit code is 1 when the tool reported an error.
    /// </summary>
    private static async Task<int> RunOneShotAsync(VsToolHost toolHost, string toolName)
    {
        try
        {
            using var stdin = Console.OpenStandardInput();
            string stdinText;
            // Reading with a BOM-less encoding still lets StreamReader detect and strip a leading
            // BOM, since byte-order detection is on by default.
            using (var reader = new StreamReader(stdin, Utf8NoBom))
                stdinText = await reader.ReadToEndAsync();

            // Empty or whitespace-only input becomes an empty argument object, so a tool can be
            // called without piping anything in.
            if (string.IsNullOrWhiteSpace(stdinText))
                stdinText = "{}";

            // Malformed JSON throws here and is reported through the catch below with exit code 1.
            using var document = JsonDocument.Parse(stdinText);
            var arguments = new Dictionary<string, JsonElement>();
            // A non-object root such as an array or number is ignored and the tool runs with no
            // arguments.
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in document.RootElement.EnumerateObject())
                    arguments[property.Name] = property.Value.Clone();
            }

            var result = toolHost.Call(toolName, arguments);
            // Only the first text block is written; the fallback keeps stdout valid JSON when the
            // tool returns none.
            var resultText = result.Content.OfType<TextContentBlock>().FirstOrDefault()?.Text
                ?? "{\"success\":false,\"error\":\"The tool returned no text content.\"}";
            await WriteStdoutAsync(resultText);
            // IsError is nullable; null counts as success.
            return result.IsError == true ? 1 : 0;
        }
        catch (Exception ex)
        {
            await WriteStdoutAsync(JsonSerializer.Serialize(new { success = false, error = $"One-shot dispatch failed: {ex.Message}" }));
            return 1;
        }
    }

    private static async Task WriteStdoutAsync(string text)
    {
        var bytes = Utf8NoBom.GetBytes(text);
        // Writes raw bytes to the stdout stream instead of going through Console.Out, so the
        // output encoding is exactly Utf8NoBom.
        using var stdout = Console.OpenStandardOutput();
        await stdout.WriteAsync(bytes);
        await stdout.FlushAsync();
    }
}
