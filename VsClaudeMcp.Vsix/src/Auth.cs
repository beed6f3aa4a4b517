using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// Everything the panel needs to know about signing in: whether the bundled
    /// CLI is logged in, how, and how to start the browser flow.
    /// </summary>
    internal static class ClaudeAuth
    {
        /// <summary>
        /// The error a CLI answers with when its login is missing or expired.
        /// </summary>
        public const string AuthenticationFailedError = "authentication_failed";

        /// <summary>
        /// The sign-in URL pattern the login flow prints.
        /// </summary>
        private static readonly Regex Url = new Regex(@"https://\S+", RegexOptions.Compiled);

        /// <summary>
        /// Reads `claude auth status --json`. A bounded wait -- a stuck login
        /// probe must never hold the panel's start-up.
        /// </summary>
        public static Task<AuthStatus> CheckAsync(string workingDirectory, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var process = Process.Start(NewStartInfo("auth status --json", workingDirectory)))
                    {
                        // Stdin is closed at once so a status probe that stops to ask for input
                        // gets end-of-file instead of waiting out the full timeout.
                        process.StandardInput.Close();
                        // Both streams are drained in the background before the wait, so a child
                        // that fills one pipe cannot block and turn a quick answer into a timeout.
                        var json = process.StandardOutput.ReadToEndAsync();
                        var err = process.StandardError.ReadToEndAsync();
                        // Fifteen seconds is the longest the panel will wait; a null result here
                        // means "unknown", not "signed out".
                        if (!process.WaitForExit(15000))
                        {
                            try { process.Kill(); } catch { }
                            BridgeLog.Write("auth: `claude auth status` did not answer in 15s; starting anyway.");
                            return null;
                        }
                        // Result does not block here, because after WaitForExit returns true the
                        // redirected streams have reached end-of-file.
                        var status = ParseStatus(json.Result);
                        BridgeLog.Write("auth: status " + (status == null
                            ? "unreadable (exit " + process.ExitCode + "): " + Truncate(json.Result + " " + err.Result)
                            : status.LoggedIn ? "signed in (" + status.Method + ")" : "signed out"));
                        return status;
                    }
                }
                catch (Exception ex)
                {
                    // Not answering a status question is not the same as being
                    // signed out -- starting still tells the truth either way.
                    BridgeLog.Write("auth: could not check sign-in, starting anyway: " + ex.Message);
                    return null;
                }
            }, ct);
        }

        /// <summary>Reads the status a CLI prints. Null when it will not say.</summary>
        public static AuthStatus ParseStatus(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                // Anything the CLI prints before the first brace, such as a warning line, is
                // skipped so that only the JSON object gets parsed.
                var start = json.IndexOf('{');
                if (start < 0) return null;
                var obj = JObject.Parse(json.Substring(start));
                var loggedIn = obj["loggedIn"];
                // A missing or non-boolean loggedIn means the answer is unreadable, so the method
                // returns null instead of guessing false.
                if (loggedIn == null || loggedIn.Type != JTokenType.Boolean) return null;
                return new AuthStatus
                {
                    LoggedIn = (bool)loggedIn,
                    Method = (string)obj["authMethod"],
                    Email = (string)obj["email"],
                    Plan = (string)obj["subscriptionType"]
                };
            }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Whether a frame from the CLI carries the error it reports when it
        /// is logged out.
        /// </summary>
        public static bool IsAuthenticationFailure(JObject frame)
        {
            return frame != null
                && string.Equals((string)frame["error"], AuthenticationFailedError, StringComparison.Ordinal);
        }

        /// <summary>The first sign-in URL on a line, if there is one.</summary>
        public static string FindSignInUrl(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            var m = Url.Match(line);
            if (!m.Success) return null;
            return m.Value.TrimEnd('.', ',', ')');
        }

        internal static ProcessStartInfo NewStartInfo(string arguments, string workingDirectory)
        {
            var info = new ProcessStartInfo(ClaudeSession.ResolveExecutable(), arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false)
            };
            // A missing or empty directory is ignored and the child inherits the host's working
            // directory, so Start does not fail over a stale path.
            if (!string.IsNullOrEmpty(workingDirectory) && Directory.Exists(workingDirectory))
                info.WorkingDirectory = workingDirectory;
            // Every CLI this extension starts is tagged with the same entry point, the status
            // probe as well as the login.
            info.EnvironmentVariables["CLAUDE_CODE_ENTRYPOINT"] = "vsix";
            return info;
        }

        private static string Truncate(string text)
        {
            text = (text ?? "").Trim();
            return text.Length <= 300 ? text : text.Substring(0, 300) + "...";
        }
    }

    /// <summary>
    /// One `claude auth login` the panel is conducting: it runs the CLI, reads
    /// the URL out of its output, and can be answered with the code shown
    /// after the browser comes back.
    /// </summary>
    internal sealed class SignInProcess : IDisposable
    {
        private Process _process;
        private int _finished;

        /// <summary>The URL the panel should open.</summary>
        public event Action<string> SignInUrlFound;

        /// <summary>The flow ended, by success, failure or being cancelled.</summary>
        public event Action<int, string> Finished;

        /// <summary>The last non-empty line of output, for the panel to show.</summary>
        public string LastLine { get; private set; }

        /// <summary>
        /// Starts the login. <paramref name="console"/> selects the console
        /// sign-in flow.
        /// </summary>
        public void Start(bool console, string workingDirectory)
        {
            if (_process != null) throw new InvalidOperationException("This sign-in has already been started.");
            var info = ClaudeAuth.NewStartInfo(console ? "auth login --console" : "auth login", workingDirectory);
            _process = new Process { StartInfo = info, EnableRaisingEvents = true };
            _process.OutputDataReceived += (s, e) => OnLine(e.Data);
            _process.ErrorDataReceived += (s, e) => OnLine(e.Data);
            _process.Exited += (s, e) =>
            {
                // The parameterless wait lets the asynchronous output readers flush their last
                // lines, so LastLine is final before Finished is raised.
                try { _process.WaitForExit(); } catch { }
                int code;
                // ExitCode can throw once the process is gone or was never started. -1 is the same
                // code Cancel reports.
                try { code = _process.ExitCode; } catch { code = -1; }
                Finish(code);
            };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            BridgeLog.Write("auth: started `claude auth login" + (console ? " --console" : "") + "`.");
        }

        /// <summary>
        /// Hands the CLI the code by writing it to the login's stdin.
        /// </summary>
        public void SubmitCode(string code)
        {
            var process = _process;
            // A blank code is never written, because a bare newline would reach the login prompt
            // as an empty answer.
            if (process == null || string.IsNullOrWhiteSpace(code)) return;
            try
            {
                process.StandardInput.WriteLine(code.Trim());
                process.StandardInput.Flush();
                BridgeLog.Write("auth: sign-in code submitted.");
            }
            catch (Exception ex) { BridgeLog.Write("auth: could not submit the sign-in code: " + ex.Message); }
        }

        public void Cancel()
        {
            var process = _process;
            try { if (process != null && !process.HasExited) process.Kill(); }
            catch { }
            // Finish runs even when the kill fails or the process has already exited. The exchange
            // in Finish ensures only the first of Cancel or Exited reports.
            Finish(-1);
        }

        private void OnLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            var url = ClaudeAuth.FindSignInUrl(line);
            // The line goes to the log with the sign-in URL replaced.
            BridgeLog.Write("auth: " + (url == null ? line : line.Replace(url, "<sign-in url>")));
            if (url == null)
            {
                // Lines that contain the URL never become LastLine, so the panel's status text
                // never shows it.
                LastLine = line.Trim();
                return;
            }
            // Listener exceptions are swallowed here because this runs on the process's reader
            // thread, where an unhandled throw would end the host.
            try { SignInUrlFound?.Invoke(url); } catch { }
        }

        private void Finish(int code)
        {
            // Finished fires at most once, even when Exited and Cancel or Dispose race on
            // different threads.
            if (Interlocked.Exchange(ref _finished, 1) != 0) return;
            BridgeLog.Write("auth: `claude auth login` ended with " + code + ".");
            try { Finished?.Invoke(code, LastLine); } catch { }
        }

        public void Dispose()
        {
            // Disposing kills a login that is still running and reports it as cancelled (-1)
            // before the handle is released.
            Cancel();
            try { _process?.Dispose(); } catch { }
        }
    }
}
