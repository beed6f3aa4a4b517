using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VsClaudeMcp.Vsix
{
  // Routes the tool calls the panel does not implement in process to the MCP server
  // executable, using its one-shot mode: `VsClaudeMcp.exe --call <tool>` with the JSON
  // arguments on stdin, which replies on stdout.
  //
  // The executable is located at runtime rather than shipped. Nothing that failed here is
  // fatal -- the panel still serves the tools it implements in process, and says plainly
  // that the rest need the MCP server installed.
  internal sealed class ProxyTools
  {
    // Generous: builds and test discovery on a large solution can take minutes.
    private const int DefaultTimeoutMs = 300000;

    private readonly string _exePath;
    /// <summary>
    /// Written once, under _probeGate; the fast path reads it without the lock, so any nonzero
    /// value is final and the probe never runs twice.
    /// </summary>
    private int _oneShotState; // 0 unknown, 1 supported, 2 missing
    private readonly object _probeGate = new object();

    private ProxyTools(string exePath)
    {
      _exePath = exePath;
    }

    public string ExePath
    {
      get { return _exePath; }
    }

    /// <summary>
    /// Returns the first candidate that exists on disk, or null when none does; callers must handle
    /// null as "in-process tools only".
    /// </summary>
    public static ProxyTools Locate()
    {
      foreach (string candidate in Candidates())
      {
        try
        {
          if (string.IsNullOrEmpty(candidate)) continue;
          if (!File.Exists(candidate)) continue;
          BridgeLog.Write("proxy: found " + candidate);
          return new ProxyTools(candidate);
        }
        catch { }
      }

      BridgeLog.Write("proxy: VsClaudeMcp.exe not found; the panel will serve only in-process tools.");
      return null;
    }

    private static IEnumerable<string> Candidates()
    {
      // The environment variable is tried first so it overrides the per-user install location; an
      // unset variable yields null and is skipped.
      yield return Environment.GetEnvironmentVariable("VS_CLAUDE_MCP_EXE");

      string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      yield return Path.Combine(appData, @"Programs\vs-claude-mcp\VsClaudeMcp.exe");
    }

    private bool EnsureOneShotSupported()
    {
      // Double-checked: a settled answer skips the lock; the recheck inside stops two racing
      // callers from both starting the probe process.
      int state = Volatile.Read(ref _oneShotState);
      if (state != 0) return state == 1;

      lock (_probeGate)
      {
        if (_oneShotState != 0) return _oneShotState == 1;

        bool supported = false;
        try
        {
          bool timedOut;
          // A short 20 s timeout, not the 300 s default, so a broken install is reported quickly
          // on the first call.
          string probe = CallWithTimeout("get_server_info", "{}", timeoutMs: 20000, timedOut: out timedOut);
          // get_server_info returns a JSON document naming the server's binary path.
          supported = !timedOut && !string.IsNullOrWhiteSpace(probe) && probe.IndexOf("\"serverPath\"", StringComparison.Ordinal) >= 0;
        }
        catch (Exception ex)
        {
          BridgeLog.Write("proxy: one-shot probe failed: " + ex.Message);
        }

        // A failed or timed-out probe is recorded as missing for the life of this instance; the
        // executable is not probed again.
        _oneShotState = supported ? 1 : 2;
        BridgeLog.Write(supported
            ? "proxy: --call confirmed; non-migrated tools will route through " + _exePath
            : "proxy: " + _exePath + " does not answer --call (it predates one-shot mode, or is failing to start). "
              + "Reinstall the MCP server to give the panel the full toolset.");
        return supported;
      }
    }

    /// <summary>
    /// Call a tool on the MCP server. Runs the process off the caller's thread: a build can
    /// run for minutes, and blocking the UI thread would freeze the panel.
    /// </summary>
    public Task<string> CallAsync(string toolName, string argumentsJson, CancellationToken ct)
    {
      return Task.Run(() => Call(toolName, argumentsJson, ct), ct);
    }

    private string Call(string toolName, string argumentsJson, CancellationToken ct)
    {
      if (!EnsureOneShotSupported())
      {
        // An out-of-date install is the expected cause, so the message names the fix.
        return "{\"success\":false,\"error\":\"" + toolName + " is served by the Wheelhouse MCP server, which is "
          + "installed but does not support one-shot calls. Reinstall the MCP server (install.ps1) so the Wheelhouse "
          + "panel can reach the tools it does not implement in process.\"}";
      }

      bool timedOut;
      return CallWithTimeout(toolName, argumentsJson, DefaultTimeoutMs, out timedOut, ct);
    }

    private string CallWithTimeout(string toolName, string argumentsJson, int timeoutMs, out bool timedOut, CancellationToken ct = default(CancellationToken))
    {
      timedOut = false;

      ProcessStartInfo start = new ProcessStartInfo
      {
        FileName = _exePath,
        Arguments = "--call " + Quote(toolName),
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        StandardOutputEncoding = new UTF8Encoding(false),
        StandardErrorEncoding = new UTF8Encoding(false)
      };
      // Passes this process's id to the child through its environment.
      start.EnvironmentVariables["VS_CLAUDE_MCP_PID"] = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);

      DateTime started = DateTime.UtcNow;
      using (Process process = new Process { StartInfo = start })
      {
        process.Start();

        // UTF-8 without a BOM: the server parses stdin as JSON.
        using (StreamWriter stdin = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)))
        {
          // A null or empty argument string is sent as an empty JSON object, so the child always
          // receives a document.
          stdin.Write(string.IsNullOrEmpty(argumentsJson) ? "{}" : argumentsJson);
          // Disposing the writer closes stdin; the child sees end of input and can start
          // answering.
          stdin.Flush();
        }

        // Read both pipes before waiting: a child that fills one pipe's buffer while this
        // one waits on another is a deadlock.
        Task<string> outReader = process.StandardOutput.ReadToEndAsync();
        Task<string> errReader = process.StandardError.ReadToEndAsync();

        // Output is collected by the readers started above while this thread waits; a cancelled
        // caller ends the child instead of leaving it to run.
        bool exited;
        using (ct.Register(() => { try { process.Kill(); } catch { } }))
          exited = process.WaitForExit(timeoutMs);
        ct.ThrowIfCancellationRequested();

        if (!exited)
        {
          // Kill can throw if the process exits between the wait and the kill; that race is
          // ignored.
          try { process.Kill(); } catch { }
          timedOut = true;
          BridgeLog.Write("proxy: " + toolName + " timed out after " + timeoutMs + " ms.");
          return "{\"success\":false,\"error\":\"" + toolName + " timed out after " + (timeoutMs / 1000)
            + "s in the Wheelhouse MCP server.\"}";
        }

        string stdout = outReader.GetAwaiter().GetResult();
        string stderr = errReader.GetAwaiter().GetResult();
        // Example: a call that started 1,250 ms ago logs "served in 1250 ms".
        int elapsedMs = (int)(DateTime.UtcNow - started).TotalMilliseconds;

        BridgeLog.Write("proxy: " + toolName + " served in " + elapsedMs + " ms (exit " + process.ExitCode + ")");
        if (!string.IsNullOrWhiteSpace(stderr))
        {
          // Logged bounded and on one line: a stack trace on stderr would swamp the log.
          BridgeLog.Write("proxy: " + toolName + " stderr: " + Truncate(stderr, 400));
        }

        // Output is passed back unparsed; only empty or whitespace output is replaced with an
        // error object.
        if (string.IsNullOrWhiteSpace(stdout))
        {
          // A server that produced no output has died mid-request.
          return "{\"success\":false,\"error\":\"" + toolName + " produced no output (exit " + process.ExitCode
            + "). Check that the Wheelhouse MCP server is installed and current.\"}";
        }

        return stdout;
      }
    }

    /// <summary>
    /// Quotes one argument by the Windows command-line rules: backslashes count literally unless
    /// they precede a quote or the closing quote. Example: a"b\ becomes "a\"b\\".
    /// </summary>
    internal static string Quote(string value)
    {
      if (string.IsNullOrEmpty(value)) return "\"\"";
      StringBuilder quoted = new StringBuilder("\"");
      int backslashes = 0;
      foreach (char ch in value)
      {
        if (ch == '\\') { backslashes++; continue; }
        // Before a quote, n backslashes become 2n+1 so the quote stays literal; elsewhere they are
        // copied as they are.
        quoted.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
        quoted.Append(ch);
        backslashes = 0;
      }
      // Trailing backslashes are doubled so they do not escape the closing quote.
      quoted.Append('\\', backslashes * 2);
      return quoted.Append('"').ToString();
    }

    private static string Truncate(string value, int max)
    {
      if (string.IsNullOrEmpty(value)) return "";
      value = value.Replace("\r", "").Replace("\n", " ");
      // Example: with max 400, a 1,000-character trace becomes its first 400 characters plus
      // "...".
      return value.Length <= max ? value : value.Substring(0, max) + "...";
    }
  }
}
