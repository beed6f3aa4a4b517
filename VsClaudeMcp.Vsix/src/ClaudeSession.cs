using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// One conversation's claude CLI: started with the stream-json command line in the solution's
    /// folder, it raises <see cref="LineReceived"/> for each line it prints, on its own stdout
    /// thread, and takes one JSON line at a time on stdin from any thread.
    /// </summary>
    internal sealed class ClaudeSession : IDisposable
    {
        /// <summary>Points the panel at a particular claude executable (a test's stand-in, a private build).</summary>
        internal const string ExecutableVariable = "VS_CLAUDE_MCP_CLAUDE";

        // The panel's own MCP server, served in-band (see StreamJsonProtocol).
        private const string SdkServerConfig = "{\"mcpServers\":{\"vs-claude-mcp\":{\"type\":\"sdk\",\"name\":\"vs-claude-mcp\"}}}";

        private readonly Process _process;
        private readonly StreamWriter _stdin;
        private readonly object _writeGate = new object();
        private string _lastError;
        private int _disposed;

        /// <summary>One line the CLI printed, raised on the session's stdout thread.</summary>
        public event Action<string> LineReceived;

        /// <summary>The CLI ended: its exit code (-1 when unknown) and the last line it printed on stderr.</summary>
        public event Action<int, string> Exited;

        private ClaudeSession(Process process)
        {
            _process = process;
            // UTF-8 without a BOM: the CLI parses every stdin line as JSON.
            _stdin = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = false };
        }

        /// <summary>
        /// Starts claude for one conversation. <paramref name="settingsPath"/> is the launch settings
        /// (UserMcpServers); without it only the panel's own MCP server is used. A
        /// <paramref name="resumeSessionId"/> continues that conversation.
        /// </summary>
        public static ClaudeSession Start(string workingDirectory, string settingsPath, string resumeSessionId, bool streamPartial)
        {
            ProcessStartInfo info = ClaudeAuth.NewStartInfo(Arguments(settingsPath, resumeSessionId, streamPartial), workingDirectory);
            var process = new Process { StartInfo = info, EnableRaisingEvents = true };
            process.Start();
            var session = new ClaudeSession(process);
            BridgeLog.Write("session: started " + info.FileName + " " + info.Arguments + " (pid " + process.Id + ")");
            new Thread(session.PumpStdout) { IsBackground = true, Name = "claude stdout" }.Start();
            new Thread(session.PumpStderr) { IsBackground = true, Name = "claude stderr" }.Start();
            return session;
        }

        internal static string Arguments(string settingsPath, string resumeSessionId, bool streamPartial)
        {
            var args = new List<string>
            {
                "--output-format", "stream-json", "--input-format", "stream-json", "--verbose",
                "--permission-prompt-tool", "stdio",
                "--mcp-config", SdkServerConfig,
            };
            if (streamPartial) args.Add("--include-partial-messages");
            if (!string.IsNullOrEmpty(settingsPath)) { args.Add("--settings"); args.Add(settingsPath); }
            else args.Add("--strict-mcp-config");
            if (!string.IsNullOrEmpty(resumeSessionId)) args.Add("--resume=" + resumeSessionId);
            return string.Join(" ", args.Select(ProxyTools.Quote));
        }

        /// <summary>
        /// The claude executable: the one named in VS_CLAUDE_MCP_CLAUDE, else the one bundled with
        /// the extension, else the one on PATH or where its installers put it.
        /// </summary>
        public static string ResolveExecutable()
        {
            var candidates = new List<string> { Environment.GetEnvironmentVariable(ExecutableVariable) };
            string extension = Path.GetDirectoryName(typeof(ClaudeSession).Assembly.Location);
            candidates.Add(Path.Combine(extension, "claude", "claude.exe"));
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                candidates.Add(Path.Combine(dir.Trim(), "claude.exe"));
                candidates.Add(Path.Combine(dir.Trim(), "claude.cmd"));
                candidates.Add(Path.Combine(dir.Trim(), "claude"));
            }
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            candidates.Add(Path.Combine(profile, ".local", "bin", "claude.exe"));
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm", "claude.cmd"));
            foreach (string candidate in candidates)
            {
                try { if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate)) return candidate; }
                catch (ArgumentException) { }
            }
            // Left to the system to find, or to fail with its own words.
            return "claude";
        }

        /// <summary>Writes one line (compact JSON) to the CLI's stdin; safe from any thread.</summary>
        public void WriteLine(string line)
        {
            lock (_writeGate)
            {
                if (Volatile.Read(ref _disposed) != 0) return;
                try
                {
                    _stdin.Write(line);
                    _stdin.Write('\n');
                    _stdin.Flush();
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    BridgeLog.Write("session: could not write to claude: " + ex.Message);
                }
            }
        }

        private void PumpStdout()
        {
            try
            {
                string line;
                while ((line = _process.StandardOutput.ReadLine()) != null)
                {
                    try { LineReceived?.Invoke(line); }
                    catch (Exception ex) { BridgeLog.Write("session: a line handler threw: " + ex); }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                BridgeLog.Write("session: stdout closed: " + ex.Message);
            }
            int code = -1;
            try { if (_process.WaitForExit(5000)) code = _process.ExitCode; } catch (InvalidOperationException) { }
            BridgeLog.Write("session: claude exited with " + code + (_lastError != null ? ": " + _lastError : ""));
            try { Exited?.Invoke(code, _lastError); }
            catch (Exception ex) { BridgeLog.Write("session: an exit handler threw: " + ex); }
        }

        private void PumpStderr()
        {
            try
            {
                string line;
                while ((line = _process.StandardError.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    _lastError = line.Trim();
                    BridgeLog.Write("session: stderr: " + _lastError);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException) { }
        }

        /// <summary>Closes stdin, which ends the CLI; one that does not end in a few seconds is killed.</summary>
        public void Dispose()
        {
            lock (_writeGate)
            {
                if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
                try { _stdin.Dispose(); } catch (Exception) { }
            }
            try
            {
                if (!_process.WaitForExit(3000)) _process.Kill();
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception) { }
        }
    }
}
