/*
 * Serves tool requests from local MCP callers over a named pipe whose name comes from this process
 * id. Start launches a background accept loop. Each accepted connection is served on its own
 * joinable task, which reads UTF-8 JSON request frames, sends each through HandleAsync and writes
 * one response frame per request. HandleAsync checks the protocol version and licence state before
 * looking up a handler, then runs it on the UI thread or a thread-pool thread, as the handler
 * asks. Dispose cancels the one token that the accept loop and every connection loop check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using VsClaudeMcp.Contracts;

namespace VsClaudeMcp.Vsix
{
    internal sealed class BridgeServer : IDisposable
    {
        // A flood of MCP callers cannot be allowed to exhaust the pipe namespace.
        private const int MaxServerInstances = 8;
        /// <summary>
        /// Used for both the in and the out buffer of every pipe instance: 64 × 1024 = 65536 bytes.
        /// </summary>
        private const int BufferBytes = 64 * 1024;

        private readonly JoinableTaskFactory _jtf;
        private readonly ToolRegistry _tools;
        private readonly string _pipeName;
        /// <summary>
        /// Shared by the listen loop and every served connection; it is cancelled only in Dispose.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Starts at 0 and is set to 1 by the first Dispose; Interlocked.Exchange lets only that
        /// first call run the shutdown.
        /// </summary>
        private int _disposed;

        public BridgeServer(JoinableTaskFactory jtf, ToolRegistry tools)
        {
            _jtf = jtf ?? throw new ArgumentNullException(nameof(jtf));
            _tools = tools ?? throw new ArgumentNullException(nameof(tools));
            // The pipe name is keyed on this process id, so two running instances get distinct
            // pipes.
            _pipeName = BridgeProtocol.PipeName(Process.GetCurrentProcess().Id);
        }

        public void Start()
        {
            BridgeLog.Write($@"Bridge starting on pipe \\.\pipe\{_pipeName} (protocol v{BridgeProtocol.Version})");
            // Start returns at once; the loop keeps running on the thread pool until _cts is
            // cancelled.
            Task.Run(() => ListenLoopAsync(_cts.Token)).Forget();
        }

        private async Task ListenLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // Declared outside the try so both catch blocks can dispose an instance that was
                // created but never connected.
                NamedPipeServerStream pipe = null;
                try
                {
                    pipe = CreatePipe();
                    await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    pipe?.Dispose();
                    break;
                }
                catch (Exception ex)
                {
                    pipe?.Dispose();
                    BridgeLog.Write("Accept failed: " + ex.Message);
                    // The one-second pause keeps a failure that repeats from spinning this loop;
                    // cancellation during the pause also ends the loop.
                    try { await Task.Delay(1000, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
                    continue;
                }

                var accepted = pipe;
                // Not awaited, so the loop goes straight back to create the next listening
                // instance while this one is served; the finally disposes the pipe however serving
                // ends.
                _jtf.RunAsync(async () =>
                {
                    try { await ServeAsync(accepted, ct).ConfigureAwait(false); }
                    catch (Exception ex) { BridgeLog.Write("Connection faulted: " + ex.Message); }
                    finally
                    {
                        try { accepted.Dispose(); }
                        catch { /* ignore */ }
                    }
                }).Task.Forget();
            }

            BridgeLog.Write("Listen loop stopped.");
        }

        private NamedPipeServerStream CreatePipe()
        {
            var security = new PipeSecurity();

            // Same-user only. A different local account, or a LocalSystem process, is not
            // us - it must not be able to read our tool output or drive our handlers.
            SecurityIdentifier owner;
            using (var identity = WindowsIdentity.GetCurrent()) owner = identity.User;
            // A single allow rule, for the current user's SID only. CreateNewInstance lets later
            // CreatePipe calls add further instances under the same name.
            security.AddAccessRule(new PipeAccessRule(
                owner,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData |
                PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadPermissions,
                AccessControlType.Allow));

            // Asynchronous options are what let WaitForConnectionAsync observe the token; creating
            // more than MaxServerInstances instances fails and lands in the accept catch.
            return new NamedPipeServerStream(
                _pipeName,
                PipeDirection.InOut,
                MaxServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                BufferBytes,
                BufferBytes,
                security);
        }

        private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
        {
            // One request at a time per connection: read a frame, handle it, write the reply, then
            // read the next.
            while (!ct.IsCancellationRequested && pipe.IsConnected)
            {
                byte[] frame;
                try
                {
                    // A read IOException means the caller has gone; returning lets the caller's
                    // finally dispose the pipe.
                    frame = BridgeProtocol.ReadFrame(pipe);
                }
                catch (IOException)
                {
                    return;
                }

                // A null frame ends the conversation the same way.
                if (frame == null)
                    return;

                // Parse and handler failures come back as failed responses rather than exceptions,
                // so one bad request does not drop the connection.
                BridgeResponse response = await HandleAsync(Encoding.UTF8.GetString(frame), ct).ConfigureAwait(false);
                try
                {
                    BridgeProtocol.WriteFrame(pipe, Encoding.UTF8.GetBytes(response.ToJson()));
                }
                catch (IOException ex)
                {
                    BridgeLog.Write("Failed to write response: " + ex.Message);
                    return;
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order: parse, protocol version, licence, tool lookup, and only
        /// then the handler.
        /// </summary>
        private async Task<BridgeResponse> HandleAsync(string json, CancellationToken ct)
        {
            BridgeRequest request;
            try
            {
                request = BridgeRequest.FromJson(json);
            }
            catch (Exception ex)
            {
                BridgeLog.Write("Malformed request: " + ex.Message);
                // The request id is null because parsing failed before it could be read.
                return BridgeResponse.Failed(null, "Malformed bridge request: " + ex.Message);
            }

            // Only this protocol version is accepted; any other version gets a mismatch reply
            // echoing what the caller sent.
            if (request.Protocol != BridgeProtocol.Version)
            {
                BridgeLog.Write($"Protocol mismatch: caller sent v{request.Protocol}, extension speaks v{BridgeProtocol.Version}");
                return BridgeResponse.Mismatch(request.RequestId, request.Protocol);
            }

            // A lapsed licence stops the wheelhouse without removing the add-in: the probe
            // keeps answering, every tool declines exactly as one the backend does not serve.
            if (LicenceService.BlocksWheelhouse && request.Tool != "vs_ping")
                return BridgeResponse.Unsupported(request.RequestId, request.Tool);

            // An unknown tool name gets the same Unsupported reply as a tool blocked by the
            // licence.
            if (!_tools.TryGet(request.Tool, out ToolHandler handler))
                return BridgeResponse.Unsupported(request.RequestId, request.Tool);

            var clock = Stopwatch.StartNew();
            try
            {
                if (handler.RequiresUiThread)
                {
                    // Cancellation while waiting for the UI thread throws
                    // OperationCanceledException and lands in the cancelled catch below.
                    await _jtf.SwitchToMainThreadAsync(ct);
                }
                else
                {
                    // Moves handlers that don't need the UI thread onto the thread pool.
                    await TaskScheduler.Default;
                }

                string result = await handler.InvokeAsync(request.ArgumentsJson, ct).ConfigureAwait(false);

                // ConfigureAwait(false) leaves the thread open, so this forces the thread pool
                // before logging and building the reply, keeping that work off the UI thread.
                await TaskScheduler.Default;
                BridgeLog.Write($"{request.Tool} served in {clock.ElapsedMilliseconds} ms" +
                    (handler.RequiresUiThread ? " [ui]" : " [bg]"));
                return BridgeResponse.Ok(request.RequestId, result);
            }
            catch (OperationCanceledException)
            {
                // Each catch first leaves the UI thread, because the exception may have been
                // thrown there.
                await TaskScheduler.Default;
                return BridgeResponse.Failed(request.RequestId, request.Tool + " was cancelled.");
            }
            catch (ToolUnsupportedException ex)
            {
                // In-process mirror of the server's unsupported answer: a miss is a
                // miss either way, not an error with a stack trace attached.
                await TaskScheduler.Default;
                BridgeLog.Write(request.Tool + " declined in process: " + ex.Message);
                return BridgeResponse.Unsupported(request.RequestId, request.Tool);
            }
            catch (Exception ex)
            {
                await TaskScheduler.Default;
                // The log gets the full exception and the elapsed time; the caller gets only the
                // message.
                BridgeLog.Write(request.Tool + " threw after " + clock.ElapsedMilliseconds + " ms: " + ex);
                return BridgeResponse.Failed(request.RequestId, request.Tool + " failed in process: " + ex.Message);
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            BridgeLog.Write("Bridge shutting down.");
            // Cancel comes before the token source is disposed, so waiting accepts and connection
            // loops still see the cancellation.
            try { _cts.Cancel(); } catch { /* ignore */ }
            try { _cts.Dispose(); } catch { /* ignore */ }
        }
    }
}
