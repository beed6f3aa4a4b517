using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace VsClaudeMcp.Vsix
{
    // The launch settings for a session: every MCP server the user configured, minus
    // any that is this bridge out of process (the panel already serves it in process),
    // and minus the project servers the user has not approved yet.
    //
    // A `deniedMcpServers` entry names a server that will not be spawned. Where it can,
    // an entry names the server's command and arguments or its url rather than only its
    // name, so a server installed under another name is still matched.
    internal static class UserMcpServers
    {
        // Returns the path of the settings file, or null when it could not be written:
        // the caller then falls back to --strict-mcp-config alone, which leaves only the
        // in-process tools. Notes say which project servers were held back.
        public static string WriteLaunchSettings(string workingDirectory, List<string> notes, List<HeldBackServer> heldBack)
        {
            return WriteLaunchSettings(workingDirectory, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), notes, heldBack);
        }

        // home is a parameter for the tests.
        internal static string WriteLaunchSettings(string workingDirectory, string home, List<string> notes, List<HeldBackServer> heldBack)
        {
            try
            {
                // The bridge's own name is denied up front, so a server registered under it is
                // skipped before any other check; DenyIfOurs relies on this.
                var denied = new JArray(new JObject { ["serverName"] = "vs-claude-mcp" });
                var claudeJson = ReadJson(Path.Combine(home, ".claude.json"));
                var project = FindProject(claudeJson, workingDirectory);

                // User-wide servers are scanned only to deny copies of this bridge; they are never
                // held back for approval.
                foreach (var server in Servers(claudeJson?["mcpServers"] as JObject))
                    DenyIfOurs(denied, server);

                foreach (var server in Servers(project?["mcpServers"] as JObject))
                    DenyIfOurs(denied, server);

                var approval = ProjectApproval.Read(home, workingDirectory, project);

                foreach (var server in ProjectServers(workingDirectory))
                {
                    // A copy of this bridge is denied outright and neither approved nor listed as
                    // held back, even when its name is approved.
                    if (DenyIfOurs(denied, server)) continue;
                    // Unapproved servers wait for the user (Settings (⚙) › MCP
                    // servers); an approved one starts like any other user server.
                    if (approval.IsApproved(server.Name)) continue;

                    // Denied before the disabled check: a disabled server is still kept from
                    // starting, it just is not offered for approval.
                    denied.Add(Precise(server));
                    if (!approval.IsDisabled(server.Name))
                        heldBack.Add(new HeldBackServer { Name = server.Name, Runs = Runs(server) });
                }

                // heldBack may arrive non-empty from the caller; the note and count then include
                // those entries too.
                if (heldBack.Count > 0)
                {
                    var names = new List<string>();
                    foreach (var held in heldBack) names.Add("'" + held.Name + "'");
                    notes.Add("Not started: " + string.Join(", ", names) + " from this project's .mcp.json. A project's MCP servers run only once you approve them. Settings (⚙) › MCP servers shows what each would run and approves it; approved servers start with the next session.");
                }

                // A fresh name per session, so concurrent sessions never overwrite each other's
                // settings.
                var path = Path.Combine(Path.GetTempPath(), "vs-claude-mcp-settings-" + Guid.NewGuid().ToString("N") + ".json");
                File.WriteAllText(path, new JObject { ["deniedMcpServers"] = denied }.ToString());
                BridgeLog.Write("mcp: denying " + denied.ToString(Formatting.None) + (heldBack.Count > 0 ? " (" + heldBack.Count + " unapproved project server(s))" : ""));
                return path;
            }
            catch (Exception ex)
            {
                BridgeLog.Write("mcp: could not write the launch settings, falling back to --strict-mcp-config (in-process tools only): " + ex.Message);
                // On failure nothing is denied individually, so no server should be reported as
                // held back.
                heldBack.Clear();
                return null;
            }
        }

        // Adds `name` to the project's enabledMcpjsonServers in .claude\settings.local.json.
        // Returns null on success, or why the file could not be changed.
        public static string Approve(string workingDirectory, string name)
        {
            try
            {
                var directory = Path.Combine(workingDirectory, ".claude");
                var path = Path.Combine(directory, "settings.local.json");
                // A file that exists but does not parse throws here and is reported, rather than
                // being overwritten with a fresh object.
                var settings = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
                var enabled = settings["enabledMcpjsonServers"] as JArray;
                if (enabled == null) { enabled = new JArray(); settings["enabledMcpjsonServers"] = enabled; }

                // Approving a name twice is a no-op and leaves the file untouched.
                foreach (var existing in enabled)
                    if (existing.ToString() == name) return null;

                enabled.Add(name);
                Directory.CreateDirectory(directory);
                // Written without a byte order mark.
                File.WriteAllText(path, settings.ToString(), new System.Text.UTF8Encoding(false));
                BridgeLog.Write("mcp: approved project server '" + name + "' in " + path);
                return null;
            }
            catch (Exception ex)
            {
                BridgeLog.Write("mcp: could not approve '" + name + "': " + ex.Message);
                return ex.Message;
            }
        }

        // Every server this project would see: .mcp.json in this directory and in each
        // ancestor up to the drive root, with a closer directory's entry winning the
        // name.
        private static List<JProperty> ProjectServers(string workingDirectory)
        {
            var found = new List<JProperty>();
            // Server names compare case-sensitively, so "A" and "a" from different levels both
            // survive.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            DirectoryInfo directory;
            try { directory = string.IsNullOrEmpty(workingDirectory) ? null : new DirectoryInfo(workingDirectory); }
            catch { directory = null; }

            // Walks upward from the working directory, so the first directory to define a name
            // wins; later ancestors' entries with that name are skipped.
            for (; directory != null; directory = directory.Parent)
            {
                var servers = ReadJson(Path.Combine(directory.FullName, ".mcp.json"))?["mcpServers"] as JObject;
                foreach (var server in Servers(servers))
                    if (seen.Add(server.Name)) found.Add(server);
            }

            return found;
        }

        private static IEnumerable<JProperty> Servers(JObject servers)
        {
            if (servers == null) yield break;
            // Entries whose value is not an object are ignored everywhere.
            foreach (var property in servers.Properties())
                if (property.Value is JObject) yield return property;
        }

        // Denies a server that is this bridge out of process. Returns whether it is
        // ours, so the caller neither approves it nor holds it back.
        private static bool DenyIfOurs(JArray denied, JProperty server)
        {
            if (!IsOurs(server)) return false;
            // The name entry added at the start already covers this one, so no second entry is
            // added.
            if (server.Name == "vs-claude-mcp") return true;   // already denied by name

            BridgeLog.Write("mcp: '" + server.Name + "' is this bridge out of process, which the panel already serves in process -- not starting it.");
            denied.Add(Precise(server));
            return true;
        }

        // The narrowest denial entry for a server: its command line when neither the
        // command nor an argument holds a ${...} substitution, else its url, else its
        // name.
        private static JObject Precise(JProperty server)
        {
            var entry = (JObject)server.Value;
            var command = Text(entry["command"]);
            var url = Text(entry["url"]);

            // A command containing ${...} falls through to the name, not to the url, even when a
            // url is present.
            if (!string.IsNullOrEmpty(command) && !HasVariable(command))
            {
                var line = new JArray { command };
                var clean = true;
                if (entry["args"] is JArray args)
                    foreach (var arg in args)
                    {
                        // A variable may be substituted at connect time to anything at all.
                        var argument = arg.ToString();
                        // One variable anywhere drops the whole command line, not just that
                        // argument.
                        if (HasVariable(argument)) { clean = false; break; }
                        line.Add(argument);
                    }
                // An argument with a substitution in it cannot be pinned: keep the
                // coarse form.
                if (clean) return new JObject { ["serverCommand"] = line };
            }
            else if (string.IsNullOrEmpty(command) && !string.IsNullOrEmpty(url) && !HasVariable(url))
            {
                return new JObject { ["serverUrl"] = url };
            }
            return new JObject { ["serverName"] = server.Name };
        }

        // What the approval dialog says the server runs, for a project's .mcp.json.
        // The entry is shown exactly as written, because a name on its own is not
        // something anyone approves.
        private static string Runs(JProperty server)
        {
            var entry = (JObject)server.Value;
            var command = Text(entry["command"]);
            if (!string.IsNullOrEmpty(command))
            {
                var parts = new List<string> { command };
                if (entry["args"] is JArray args)
                    foreach (var arg in args) parts.Add(arg.ToString());
                return string.Join(" ", parts);
            }
            var url = Text(entry["url"]);
            if (!string.IsNullOrEmpty(url)) return url;
            return "(no command or URL given)";
        }

        // An absent value and a JSON null both count as absent; any other token is
        // rendered as its text.
        private static string Text(JToken token) =>
            token == null || token.Type == JTokenType.Null ? null : token.ToString();

        private static bool HasVariable(string text) => text.IndexOf("${", StringComparison.Ordinal) >= 0;

        // A command whose file name, or any of whose arguments, mentions VsClaudeMcp.
        private static bool IsOurs(JProperty server)
        {
            // Only the command's file name is matched, so a directory named VsClaudeMcp does not
            // count; any argument mentioning it does.
            var command = Text(server.Value["command"]);
            if (!string.IsNullOrEmpty(command) &&
                SafeFileName(command).IndexOf("VsClaudeMcp", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            if (server.Value["args"] is JArray args)
                foreach (var arg in args)
                    if (arg.ToString().IndexOf("VsClaudeMcp", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            return false;
        }

        // What the user has approved or disabled for this project's servers: the
        // user's settings, the project's shared and local settings, and the project's
        // entry in ~/.claude.json. A disabled name is never approved.
        private sealed class ProjectApproval
        {
            private readonly HashSet<string> _enabled = new HashSet<string>(StringComparer.Ordinal);
            private readonly HashSet<string> _disabled = new HashSet<string>(StringComparer.Ordinal);
            private bool _all;

            public static ProjectApproval Read(string home, string workingDirectory, JObject localProject)
            {
                var approval = new ProjectApproval();
                approval.Add(ReadJson(Path.Combine(home, ".claude", "settings.json")));
                if (!string.IsNullOrEmpty(workingDirectory))
                {
                    approval.Add(ReadJson(Path.Combine(workingDirectory, ".claude", "settings.json")));
                    approval.Add(ReadJson(Path.Combine(workingDirectory, ".claude", "settings.local.json")));
                }
                approval.Add(localProject);
                return approval;
            }

            public bool IsDisabled(string name) => _disabled.Contains(name);
            /// <summary>
            /// Disabled overrides both enableAllProjectMcpServers and an explicit enable, whatever
            /// source each came from.
            /// </summary>
            public bool IsApproved(string name) => !_disabled.Contains(name) && (_all || _enabled.Contains(name));

            private void Add(JObject source)
            {
                if (source == null) return;
                // Only a JSON boolean true counts; a string "true" is ignored. Once any source
                // sets it, no later source can clear it.
                if (source["enableAllProjectMcpServers"] is JToken all && all.Type == JTokenType.Boolean && (bool)source["enableAllProjectMcpServers"])
                    _all = true;
                AddNames(_enabled, source["enabledMcpjsonServers"] as JArray);
                AddNames(_disabled, source["disabledMcpjsonServers"] as JArray);
            }

            private static void AddNames(HashSet<string> into, JArray names)
            {
                if (names == null) return;
                foreach (var name in names)
                {
                    var text = name.ToString();
                    // Blank names are skipped so they can never approve or disable anything.
                    if (!string.IsNullOrEmpty(text)) into.Add(text);
                }
            }
        }

        // The project's entry in `~/.claude.json`, keyed by the project's path.
        private static JObject FindProject(JObject claudeJson, string workingDirectory)
        {
            var projects = claudeJson?["projects"] as JObject;
            if (projects == null || string.IsNullOrEmpty(workingDirectory)) return null;
            foreach (var property in projects.Properties())
                if (SamePath(property.Name, workingDirectory)) return property.Value as JObject;
            return null;
        }

        private static JObject ReadJson(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                return JObject.Parse(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                // A malformed or unreadable file counts as absent, so one bad file does not abort
                // the whole launch.
                BridgeLog.Write("mcp: could not read " + path + ": " + ex.Message);
                return null;
            }
        }

        private static string SafeFileName(string command)
        {
            // Path.GetFileName throws on characters that are illegal in paths; the raw command is
            // then matched instead.
            try { return Path.GetFileName(command) ?? command; }
            catch { return command; }
        }

        private static bool SamePath(string a, string b)
        {
            string Norm(string p)
            {
                try { p = Path.GetFullPath(p); } catch { }
                // Trailing separators are dropped so "C:\repo\" and "C:\repo" compare equal; the
                // comparison ignores case.
                return p.TrimEnd('\\', '/');
            }

            if (a == null || b == null) return false;
            return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
        }
    }
}
