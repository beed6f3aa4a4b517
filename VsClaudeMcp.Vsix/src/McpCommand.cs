using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VsClaudeMcp.Vsix
{
    // /mcp <verb> <target>
    //
    // /mcp lists the servers of this session and how each one is doing. /mcp reconnect <name> retries
    // a server; /mcp enable|disable <name|all> starts or stops one for this session.
    //
    // The verb and the target are pulled apart here and resolved against a server list handed in by
    // the caller.
    sealed class McpCommand
    {
        // Appended to every parse error.
        public const string Usage =
            "/mcp lists the servers; /mcp reconnect <name>, /mcp enable <name|all> and /mcp disable <name|all> act on them.";

        McpCommand() { }

        // "list" for /mcp, /mcp list and /mcp status; otherwise what the user is asking, lower-cased.
        public string Verb { get; private set; }
        public string Target { get; private set; }
        public string Error { get; private set; }

        public static bool IsMcp(string text)
        {
            if (text == null) return false;
            string t = text.Trim();
            return t.Equals("/mcp", StringComparison.OrdinalIgnoreCase)
                || t.StartsWith("/mcp ", StringComparison.OrdinalIgnoreCase);
        }

        public static McpCommand Parse(string text)
        {
            // Callers check IsMcp first, so the text starts with "/mcp" after trimming. Without
            // that check, null throws here and text shorter than four characters throws in
            // Substring.
            string rest = text.Trim().Substring(4).Trim();             // past the "/mcp"
            if (rest.Length == 0) return new McpCommand { Verb = "list" };

            int gap = rest.IndexOf(' ');
            string verb = (gap < 0 ? rest : rest.Substring(0, gap)).ToLowerInvariant();
            // Only the first space splits verb from target, so "enable my server" targets "my
            // server". One pair of surrounding quotes is stripped, so '"my server"' works too.
            string target = gap < 0 ? null : rest.Substring(gap + 1).Trim().Trim('"', '\'');

            switch (verb)
            {
                case "list":
                case "status":
                    return new McpCommand { Verb = "list" };

                case "reconnect":
                case "enable":
                case "disable":
                    // A target that is empty after trimming and unquoting counts as missing, e.g.
                    // /mcp enable "".
                    if (string.IsNullOrEmpty(target))
                        return new McpCommand { Error = "/mcp " + verb + " needs a server name, or all. " + Usage };
                    return new McpCommand { Verb = verb, Target = target };

                default:
                    return new McpCommand { Error = "There is no /mcp " + verb + ". " + Usage };
            }
        }

        // The servers the target names: "all" is every server except Visual Studio's own. When
        // nothing matches, error says why and null is returned.
        public List<McpServerState> Resolve(List<McpServerState> servers, IList<HeldBackServer> heldBack, out string error)
        {
            error = null;

            // "all" is checked before any name lookup, so a server actually called "all" can only
            // be reached as part of the whole set.
            if (string.Equals(Target, "all", StringComparison.OrdinalIgnoreCase))
            {
                // The in-process server is left out of "all" so a bulk disable does not switch off
                // Visual Studio's own tools. It can still be named on its own.
                List<McpServerState> subprocesses = servers.FindAll(s => !s.IsInProcess);
                if (subprocesses.Count > 0) return subprocesses;
                error = "This session has no MCP servers besides Visual Studio's own.";
                return null;
            }

            // Names match without regard to case. If two servers differ only in case, Find returns
            // the first one in list order.
            McpServerState found = servers.Find(s => string.Equals(s.Name, Target, StringComparison.OrdinalIgnoreCase));
            if (found != null) return new List<McpServerState> { found };

            // A held-back server was never started because it has not been approved, so the
            // message points at the settings instead of at the verbs.
            foreach (HeldBackServer h in heldBack)
                if (string.Equals(h.Name, Target, StringComparison.OrdinalIgnoreCase))
                {
                    error = "'" + h.Name + "' was not started: it is in the project's .mcp.json and has not been approved. "
                        + "Approve it in Settings (⚙) › MCP servers; it starts with the next session.";
                    return null;
                }

            // When the session has no servers, the list after "It has:" is empty.
            error = "This session has no MCP server called '" + Target + "'. It has: "
                + string.Join(", ", servers.ConvertAll(s => s.Name)) + ".";
            return null;
        }

        // What /mcp prints: one line per server, then the held-back ones and what to do about them,
        // and hints for failed servers and servers that need signing in.
        public static string Describe(IList<McpServerState> servers, IList<HeldBackServer> heldBack, ICollection<string> approved)
        {
            StringBuilder text = new StringBuilder("MCP servers in this session:");
            bool failed = false, needsAuth = false;
            foreach (McpServerState s in servers)
            {
                text.Append("\n  ").Append(s.Name).Append(" — ").Append(s.Describe()).Append(" · ").Append(s.Where());
                // These flags only decide whether the hints below are shown, so each hint appears
                // at most once however many servers match.
                failed |= s.Status == "failed";
                needsAuth |= s.Status == "needs-auth";
            }
            if (heldBack.Count > 0)
            {
                text.Append("\nNot started — the project's .mcp.json servers need your approval first:");
                foreach (HeldBackServer h in heldBack)
                    text.Append("\n  ").Append(h.Name).Append(" — ")
                        .Append(approved.Contains(h.Name) ? "approved, starts with the next session" : "would run " + h.Runs);
                text.Append("\nApprove them in Settings (⚙) › MCP servers.");
            }
            if (failed) text.Append("\n/mcp reconnect <name> tries a failed server again.");
            if (needsAuth) text.Append("\nSigning in happens in a terminal: run claude there, sign in from its /mcp, then /mcp reconnect <name> here.");
            text.Append("\n\n/mcp reconnect <name> · /mcp enable|disable <name|all> (this session only). To add a server, use claude mcp add in a terminal or the project's .mcp.json; it loads with the next session.");
            return text.ToString();
        }

        // The line printed after a verb acts on something.
        public string DescribeOutcome(List<McpServerState> targets, List<McpServerState> after)
        {
            // Only reconnect and enable are named here. Every other verb gets the disable heading,
            // which is sound only because Parse accepts nothing else.
            StringBuilder text = new StringBuilder(Verb == "reconnect" ? "Reconnected:" : Verb == "enable" ? "Enabled for this session:" : "Disabled for this session:");
            foreach (McpServerState before in targets)
            {
                // Outcomes are matched by exact, case-sensitive name. A target missing from the
                // after list is reported with its state from before the action.
                McpServerState now = after.Find(s => s.Name == before.Name) ?? before;
                text.Append("\n  ").Append(now.Name).Append(" — ").Append(now.Describe());
                if (now.IsInProcess && Verb == "disable")
                    text.Append(". Visual Studio's tools are unavailable until /mcp enable " + now.Name);
            }
            // Enable and disable change only the running session, and this line says so. Reconnect
            // changes nothing lasting, so it skips the note.
            if (Verb != "reconnect") text.Append("\nNot saved: the next session starts with every configured server.");
            return text.ToString();
        }
    }
}
