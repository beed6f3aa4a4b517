using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using VsClaudeMcp.Contracts;

namespace VsClaudeMcp;

/// <summary>
/// Client for the in-process bridge hosted inside the VS VSIX.
///
/// The bridge must run in-process inside devenv.exe (the only position where
/// EnvDTE / IVsShellDebugger / IVsEditorAdaptersFactoryService are reachable),
/// but Claude Code can only spawn an <i>external</i> MCP server. Thus:
///
///   Claude Code --stdio--> McpServer.exe --named pipe--> BridgeServer --EnvDTE--> devenv.exe
///
/// McpServer.exe forwards every incoming <c>tools/call</c> to the pipe whose
/// name embeds the resolved hosting devenv PID. The bridge executes immediately
/// on its service thread and replies; there is no queue, no drain poll, and no
/// background threads.
///
/// Availability semantics:
///   - pipe missing → bridge is not running → dispatcher falls back to the
///     PowerShell bootstrap (keeps the server working before the vsix is
///     installed/loaded).
///   - pipe answered → bridge is canonical for the tools it advertises; when a
///     command is unsupported in the current VS edition the bridge says so and
///     the PowerShell path takes over for just that call.
/// </summary>
static class BridgeClient
{
    internal enum Outcome
    {
        /// <summary>No bridge reachable, or the bridge declined this tool — fall back to bootstrap.</summary>
        NotHandled,
        /// <summary>The bridge produced <c>payload</c>.</summary>
        Handled,
        /// <summary>The bridge accepted the request but reported a failure — surface it.</summary>
        Failed
    }

    private const int ConnectTimeoutMs = 250;

    /// <summary>Cached once a pipe connection has succeeded so failure detail can be surfaced.</summary>
    private static bool _everConnected;

    // When the pipe is unreachable we remember that briefly instead of hammering
    // the connect timeout on every single tool call. The window is short so that
    // loading the VSIX (which creates the bridge pipe immediately) is picked up
    // within seconds without requiring a server restart.
    private static readonly TimeSpan UnavailableBackoff = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Guards _skipUntilUtc and _everConnected, which concurrent tool calls read and write.
    /// </summary>
    private static readonly object _gate = new();
    private static DateTime _skipUntilUtc = DateTime.MinValue;

    /// <summary>
    /// Attempts to dispatch a tool call to the in-process bridge via a
    /// single client-initiated named-pipe request/response. The bridge pushes
    /// no messages and runs no request handling when idle.
    /// </summary>
    internal static Outcome TryCall(string toolName, JsonElement arguments, out object? payload)
    {
        payload = null;
        if (string.IsNullOrEmpty(toolName))
            return Outcome.NotHandled;

        lock (_gate)
        {
            // The check and the connect attempt are not one atomic step; concurrent calls that all
            // pass here each pay the connect timeout.
            if (DateTime.UtcNow < _skipUntilUtc)
                return Outcome.NotHandled;
        }

        var pid = VsProcessResolver.GetHostingVsPid();
        if (pid <= 0)
        {
            // An unresolved PID also starts the 5-second backoff, so calls during that window skip
            // the resolver entirely.
            MarkUnavailable();
            return Outcome.NotHandled;
        }

        try
        {
            // Each call opens a fresh connection and disposes it at the end of this block, so one
            // pipe instance carries exactly one request/response pair.
            using var stream = new NamedPipeClientStream(
                ".", BridgeProtocol.PipeName(pid), PipeDirection.InOut, PipeOptions.None);
            // A bridge that is not listening costs at most this many milliseconds before
            // TimeoutException routes the call to the bootstrap.
            stream.Connect(ConnectTimeoutMs);

            // default(JsonElement) has ValueKind Undefined and GetRawText throws on it, so an
            // absent argument object is sent as "{}"; Describe relies on this.
            var request = BridgeRequest.Create(toolName,
                arguments.ValueKind == JsonValueKind.Undefined ? "{}" : arguments.GetRawText());
            BridgeProtocol.WriteFrame(stream, Encoding.UTF8.GetBytes(request.ToJson()));

            // A null frame means the pipe closed before a reply arrived; that is treated like an
            // unreachable bridge rather than a failure.
            var frame = BridgeProtocol.ReadFrame(stream);
            if (frame is null)
            {
                MarkUnavailable();
                return Outcome.NotHandled;
            }

            var response = BridgeResponse.FromJson(Encoding.UTF8.GetString(frame));

            // Only a decoded reply clears the backoff, so a later call after a successful exchange
            // is never skipped even if an earlier one failed.
            lock (_gate)
            {
                _everConnected = true;
                _skipUntilUtc = DateTime.MinValue;
            }

            if (response.IsProtocolMismatch)
            {
                // The server and the running vsix speak an incompatible protocol —
                // almost certainly a half-updated install. Route to Failed with the
                // hint so Describe() surfaces it instead of silently serving from
                // the stale vsix, and so the next install retry isn't masked by
                // a fall-through bootstrap.
                payload = new
                {
                    success = false,
                    error = response.Error ?? "VS bridge protocol mismatch.",
                    protocolVersion = BridgeProtocol.Version,
                    hint = "Reinstall vs-claude-mcp so the server and the VS extension come from the same build.",
                };
                return Outcome.Failed;
            }

            // An unsupported command leaves the backoff cleared, so the bootstrap handles just
            // this call and the next call still tries the pipe.
            if (response.IsUnsupported)
                return Outcome.NotHandled;

            if (response.IsOk && response.PayloadJson is not null)
            {
                try
                {
                    using var parsed = JsonDocument.Parse(response.PayloadJson);
                    // Clone copies the element out of the document, which is disposed when this
                    // block exits; returning RootElement directly would leave payload pointing at
                    // freed memory.
                    payload = parsed.RootElement.Clone();
                    return Outcome.Handled;
                }
                catch (JsonException ex)
                {
                    // The in-process tool ran but returned malformed output.
                    // Surface it as a distinct failure rather than falling
                    // through to the PowerShell bootstrap, which would re-run
                    // the same tool with the same broken output shape.
                    payload = new
                    {
                        success = false,
                        error = $"The VS extension ran {toolName} but returned a malformed response " +
                                $"({ex.Message}). This is a bug in the tool; the extension is otherwise fine.",
                        bindingMethod = "vsix-inproc",
                    };
                    return Outcome.Failed;
                }
            }

            // Reached when the reply is not OK, or when it is OK but carries no payload; both are
            // reported as failures, not as a fall-through.
            payload = new
            {
                success = false,
                error = response.Error ?? "The VS bridge reported an unspecified failure.",
                bindingMethod = "vsix-inproc",
            };
            return Outcome.Failed;
        }
        catch (TimeoutException) { MarkUnavailable(); return Outcome.NotHandled; }
        catch (IOException)      { MarkUnavailable(); return Outcome.NotHandled; }
        catch (UnauthorizedAccessException) { MarkUnavailable(); return Outcome.NotHandled; }
        catch (Exception)        { MarkUnavailable(); return Outcome.NotHandled; }
    }

    /// <summary>
    /// Diagnostic snapshot used by the <c>get_bridge_info</c> MCP tool so an
    /// agent can tell whether the VSIX bridge is connected and which pipe
    /// it talks to.
    /// </summary>
    internal static object Describe()
    {
        // Resolved separately from TryCall so the pipe name can be reported even when the bridge
        // does not answer.
        var pid = VsProcessResolver.GetHostingVsPid();
        if (pid <= 0)
        {
            return new
            {
                connected = false,
                reason = "Could not resolve the hosting devenv.exe process id.",
                protocolVersion = BridgeProtocol.Version,
            };
        }

        // Goes through TryCall, so during the backoff window this reports "not listening" without
        // attempting a connection.
        var outcome = TryCall("get_bridge_info", default, out var payload);

        return outcome == Outcome.Handled
            ? (object)new
              {
                  connected = true,
                  protocolVersion = BridgeProtocol.Version,
                  pipeName = BridgeProtocol.PipeName(pid),
                  bridgeInfo = payload
              }
            : new
              {
                  connected = false,
                  reason = outcome == Outcome.Failed
                      ? "The VS extension answered but reported a problem; see the error below."
                      : "No in-process bridge is listening. Tools are being served by the PowerShell path.",
                  protocolVersion = BridgeProtocol.Version,
                  pipeName = BridgeProtocol.PipeName(pid),
                  ranBefore = _everConnected,
                  error = outcome == Outcome.Failed ? payload : null,
              };
    }

    private static void MarkUnavailable()
    {
        lock (_gate)
        {
            // Each failure extends the window to 5 seconds from now; it does not grow with
            // repeated failures.
            _skipUntilUtc = DateTime.UtcNow.Add(UnavailableBackoff);
        }
    }
}
