using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VsClaudeMcp.Vsix
{
    /// <summary>What the server's setup found and did.</summary>
    internal sealed class SetupResult
    {
        public ServerCopyDecision Decision { get; set; }
        public Version BundledVersion { get; set; }
        /// <summary>The installed copy's version before the setup; null when there was none.</summary>
        public Version InstalledVersion { get; set; }
        /// <summary>The server Claude Code starts.</summary>
        public string ServerPath { get; set; }
        /// <summary>The registration in ~/.claude.json was written (it was missing or different).</summary>
        public bool Registered { get; set; }
        /// <summary>Why ~/.claude.json was left alone: it could not be read. The other steps still ran.</summary>
        public string RegistrationError { get; set; }
        public GuidanceOutcome? Guidance { get; set; }
        public string GuidancePath { get; set; }
        /// <summary>Why a step failed; the steps before it stand.</summary>
        public string Error { get; set; }

        /// <summary>Something the user should hear about.</summary>
        public bool Noteworthy =>
            Error != null || Registered || RegistrationError != null
            || Decision == ServerCopyDecision.Install || Decision == ServerCopyDecision.Upgrade || Decision == ServerCopyDecision.InstalledIsNewer
            || Guidance == GuidanceOutcome.OrphanMarker;
    }

    /// <summary>
    /// Runs at package start, off the UI thread: puts the MCP server bundled with the extension
    /// where ProxyTools and VersionInfo look for it, registers it for Claude Code in ~/.claude.json,
    /// and writes the guidance block into ~/.claude/CLAUDE.md. Never throws.
    /// </summary>
    internal static class ServerSetup
    {
        /// <summary>The name Claude Code knows the server by: the same as the panel's in-process server.</summary>
        internal const string ServerName = VsMcpServer.ServerName;
        internal const string GuidanceBegin = "<!-- vs-claude-mcp:begin -->";
        internal const string GuidanceEnd = "<!-- vs-claude-mcp:end -->";
        private const string ServerAssembly = "VsClaudeMcp.dll";
        private const string ServerExe = "VsClaudeMcp.exe";

        internal static readonly string Guidance = GuidanceBegin + @"
## Visual Studio (vs-claude-mcp)
When Visual Studio is running, the vs-claude-mcp MCP server serves its tools:
- Call vs_ping first in a session, and whenever tools fail in ways that make no sense.
- Write files Visual Studio has open with edit_file: the change lands in the editor with one undo, keeping the file's encoding and line endings.
- Check one file with get_file_diagnostics rather than a build; look code up with find_symbol, find_references and get_symbol_info rather than text search.
" + GuidanceEnd;

        public static SetupResult Run(string registryRoot)
        {
            BridgeLog.Write("setup: running for " + (registryRoot ?? "(unknown hive)"));
            return Run(
                Path.Combine(Path.GetDirectoryName(typeof(ServerSetup).Assembly.Location), "Server"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "vs-claude-mcp"),
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        }

        /// <summary>The setup over given folders; the tests pass a temporary home.</summary>
        internal static SetupResult Run(string bundled, string installed, string home)
        {
            var result = new SetupResult { ServerPath = Path.Combine(installed, ServerExe) };
            try
            {
                result.BundledVersion = VersionOf(bundled);
                if (result.BundledVersion == null)
                {
                    result.Error = "The extension carries no MCP server (" + Path.Combine(bundled, ServerAssembly) + " is missing).";
                    return result;
                }
                result.InstalledVersion = VersionOf(installed);
                result.Decision = ServerSetupRules.Decide(result.BundledVersion, result.InstalledVersion,
                    result.InstalledVersion != null && SameFiles(bundled, installed));
                if (result.Decision == ServerCopyDecision.Install || result.Decision == ServerCopyDecision.Upgrade || result.Decision == ServerCopyDecision.Refresh)
                    Copy(bundled, installed);
                BridgeLog.Write("setup: server " + result.Decision + " (bundled " + result.BundledVersion + ", installed " + (result.InstalledVersion?.ToString() ?? "none") + ")");

                string claudeJson = Path.Combine(home, ".claude.json");
                try { result.Registered = Register(claudeJson, result.ServerPath); }
                catch (JsonException ex)
                {
                    result.RegistrationError = claudeJson + " could not be read, so " + ServerName + " was not registered in it (" + ex.Message + ").";
                    BridgeLog.Write("setup: " + result.RegistrationError);
                }
                result.GuidancePath = Path.Combine(home, ".claude", "CLAUDE.md");
                result.Guidance = WriteGuidance(result.GuidancePath);
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                BridgeLog.Write("setup: failed: " + ex);
            }
            return result;
        }

        private static Version VersionOf(string folder)
        {
            string path = Path.Combine(folder, ServerAssembly);
            return File.Exists(path) ? AssemblyName.GetAssemblyName(path).Version : null;
        }

        private static IEnumerable<string> Files(string folder) =>
            Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(folder.Length).TrimStart('\\', '/'));

        private static bool SameFiles(string bundled, string installed) =>
            Files(bundled).All(f =>
            {
                string there = Path.Combine(installed, f);
                return File.Exists(there) && File.ReadAllBytes(there).SequenceEqual(File.ReadAllBytes(Path.Combine(bundled, f)));
            });

        private static void Copy(string bundled, string installed)
        {
            foreach (string f in Files(bundled))
            {
                string target = Path.Combine(installed, f);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                try { File.Copy(Path.Combine(bundled, f), target, overwrite: true); }
                catch (IOException ex)
                {
                    throw new IOException("The MCP server could not be updated (" + ex.Message + "). A Claude Code session may be running it: close it and restart Visual Studio.", ex);
                }
            }
        }

        /// <summary>Adds or corrects the server's entry in ~/.claude.json, keeping every other entry. True when it wrote.</summary>
        private static bool Register(string claudeJson, string serverPath)
        {
            JObject config = File.Exists(claudeJson) ? JObject.Parse(File.ReadAllText(claudeJson)) : new JObject();
            if (!(config["mcpServers"] is JObject servers)) config["mcpServers"] = servers = new JObject();
            var entry = new JObject { ["type"] = "stdio", ["command"] = serverPath, ["args"] = new JArray(), ["env"] = new JObject() };
            if (JToken.DeepEquals(servers[ServerName], entry)) return false;
            servers[ServerName] = entry;
            File.WriteAllText(claudeJson, config.ToString(Formatting.Indented), new UTF8Encoding(false));
            BridgeLog.Write("setup: registered " + ServerName + " in " + claudeJson);
            return true;
        }

        /// <summary>Writes the guidance block between its markers, leaving the rest of the file as it is.</summary>
        internal static GuidanceOutcome WriteGuidance(string path)
        {
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, Guidance + "\n", new UTF8Encoding(false));
                return GuidanceOutcome.Created;
            }
            string text = File.ReadAllText(path);
            int begin = text.IndexOf(GuidanceBegin, StringComparison.Ordinal);
            int end = text.IndexOf(GuidanceEnd, StringComparison.Ordinal);
            if (begin < 0 && end < 0)
            {
                string separator = text.Length == 0 || text.EndsWith("\n") ? "\n" : "\n\n";
                File.WriteAllText(path, text + separator + Guidance + "\n", new UTF8Encoding(false));
                return GuidanceOutcome.Appended;
            }
            // One marker without the other: someone edited the block by hand; it is left alone.
            if (begin < 0 || end < begin) return GuidanceOutcome.OrphanMarker;
            string current = text.Substring(begin, end + GuidanceEnd.Length - begin);
            if (current.Replace("\r\n", "\n") == Guidance.Replace("\r\n", "\n")) return GuidanceOutcome.Unchanged;
            File.WriteAllText(path, text.Substring(0, begin) + Guidance + text.Substring(end + GuidanceEnd.Length), new UTF8Encoding(false));
            return GuidanceOutcome.Replaced;
        }
    }
}
