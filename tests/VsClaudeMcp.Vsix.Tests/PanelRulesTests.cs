/*
 * Tests rules the panel applies without a running session. These cover which MCP servers from the
 * user and project config files are denied or held back at launch, and how approval releases one.
 * They also cover parsing /mcp commands, resolving them against reported server states and
 * describing the result, mapping context usage to a warning level, moving remote-control status
 * between states, and summarising repeated test runs. Each test builds its input inline, usually
 * in a temporary home folder, and checks the exact text the panel shows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace VsClaudeMcp.Vsix.Tests
{
    public class UserMcpServersTests
    {
        [Fact]
        public void LaunchSettings_DenyOurOwnServer_AndHoldBackUnapprovedProjectServers()
        {
            // TempHome supplies a root folder, and Write places files relative to it, creating
            // subfolders such as sln/.claude.
            using (var home = new TempHome())
            {
                string wd = Path.Combine(home.Root, "sln");
                // The user file holds this extension's own server by name, an older copy of its
                // executable registered under another name with arguments, and a server that has
                // only a url.
                home.Write(".claude.json", @"{""mcpServers"":{
                    ""vs-claude-mcp"":{""command"":""x.exe""},
                    ""old-bridge"":{""command"":""C:\\tools\\VsClaudeMcp.exe"",""args"":[""--stdio""]},
                    ""github"":{""url"":""https://example.invalid/mcp""}}}");
                // The project file holds unapproved servers of three shapes: db is a plain
                // command, docs is a url containing a substitution, and tunnel is a command
                // containing a substitution plus a url. It also holds approved, which the local
                // settings release.
                home.Write("sln/.mcp.json", @"{""mcpServers"":{
                    ""db"":{""command"":""db-server"",""args"":[""--port"",""5432""]},
                    ""docs"":{""url"":""https://docs.example.invalid/${TOKEN}""},
                    ""tunnel"":{""command"":""${HOME}/tunnel"",""url"":""https://tunnel.example.invalid/mcp""},
                    ""approved"":{""command"":""ok-server""}}}");
                // Listing a name in enabledMcpjsonServers is what releases a project server here.
                home.Write("sln/.claude/settings.local.json", @"{""enabledMcpjsonServers"":[""approved""]}");

                var notes = new List<string>();
                var heldBack = new List<HeldBackServer>();
                // The returned settings file belongs to the caller, which deletes it in finally.
                string path = UserMcpServers.WriteLaunchSettings(wd, home.Root, notes, heldBack);
                try
                {
                    var denied = (JArray)JObject.Parse(File.ReadAllText(path))["deniedMcpServers"];
                    // Entries are compared as compact JSON, so the spacing and key order of the
                    // expected strings must match exactly.
                    var texts = denied.Select(d => d.ToString(Newtonsoft.Json.Formatting.None)).ToList();
                    Assert.Contains("{\"serverName\":\"vs-claude-mcp\"}", texts);
                    // The old copy of this extension's executable is denied by its full command
                    // line, arguments included, not by its name.
                    Assert.Contains("{\"serverCommand\":[\"C:\\\\tools\\\\VsClaudeMcp.exe\",\"--stdio\"]}", texts);
                    // A project server whose command has no substitution is pinned by its exact
                    // command line.
                    Assert.Contains("{\"serverCommand\":[\"db-server\",\"--port\",\"5432\"]}", texts);
                    // A url with a substitution cannot be pinned: the name is denied instead.
                    Assert.Contains("{\"serverName\":\"docs\"}", texts);
                    // So is a command with one: its url says nothing of what the command starts.
                    Assert.Contains("{\"serverName\":\"tunnel\"}", texts);
                    // Neither the approved project server nor the user's url-only server is
                    // denied, and no entry pins a url.
                    Assert.DoesNotContain(texts, t => t.Contains("ok-server") || t.Contains("github") || t.Contains("example.invalid/mcp"));

                    // Only the three unapproved project servers are held back; names are sorted
                    // before comparing.
                    Assert.Equal(new[] { "db", "docs", "tunnel" }, heldBack.Select(h => h.Name).OrderBy(n => n));
                    // Runs joins the command and its arguments with single spaces.
                    Assert.Equal("db-server --port 5432", heldBack.Single(h => h.Name == "db").Runs);
                    // A single note is produced, and it names db in quotes.
                    Assert.Contains("'db'", Assert.Single(notes));
                }
                finally { File.Delete(path); }
            }
        }

        [Fact]
        public void Approve_AddsTheNameOnce_SoTheServerStartsNextTime()
        {
            using (var home = new TempHome())
            {
                string wd = Path.Combine(home.Root, "sln");
                home.Write("sln/.mcp.json", @"{""mcpServers"":{""db"":{""command"":""db-server""}}}");
                // Approve returns null when it succeeds. The second call must also return null,
                // and the list check below proves it did not add the name twice.
                Assert.Null(UserMcpServers.Approve(wd, "db"));
                Assert.Null(UserMcpServers.Approve(wd, "db"));
                // Approve created this settings file, because the test never wrote one under
                // sln/.claude.
                var enabled = JObject.Parse(File.ReadAllText(Path.Combine(wd, ".claude", "settings.local.json")))["enabledMcpjsonServers"];
                Assert.Equal(new[] { "db" }, enabled.Select(t => (string)t));

                var heldBack = new List<HeldBackServer>();
                // Once db is approved, writing the launch settings holds nothing back.
                string path = UserMcpServers.WriteLaunchSettings(wd, home.Root, new List<string>(), heldBack);
                File.Delete(path);
                Assert.Empty(heldBack);
            }
        }
    }

    public class McpCommandTests
    {
        /// <summary>
        /// Three reported servers cover the shapes Describe handles. The first is this extension's
        /// own, connected, of config type sdk, with two tools. The second failed, with an error, a
        /// scope and a stdio command. The third is a disabled http server.
        /// </summary>
        private static List<McpServerState> Servers() => McpServerState.Parse(JObject.Parse(@"{""mcpServers"":[
            {""name"":""vs-claude-mcp"",""status"":""connected"",""config"":{""type"":""sdk""},""tools"":[{},{}]},
            {""name"":""GitHub"",""status"":""failed"",""error"":""spawn ENOENT"",""scope"":""user"",""config"":{""type"":""stdio"",""command"":""gh-mcp"",""args"":[""serve""]}},
            {""name"":""docs"",""status"":""disabled"",""config"":{""type"":""http"",""url"":""https://d.invalid""}}]}"));

        [Fact]
        public void Parse_SplitsVerbAndTarget_AndRefusesWhatItCannotDo()
        {
            // IsMcp ignores case and surrounding spaces, but the word itself must end after mcp.
            Assert.True(McpCommand.IsMcp("  /MCP  "));
            Assert.False(McpCommand.IsMcp("/mcpx"));
            // status is taken as another name for list.
            Assert.Equal("list", McpCommand.Parse("/mcp status").Verb);
            // The verb is lowercased, and a quoted target keeps its inner space but loses the
            // quotes.
            var enable = McpCommand.Parse("/mcp Enable \"my server\"");
            Assert.Equal("enable", enable.Verb);
            Assert.Equal("my server", enable.Target);
            // Verbs that act on a server require a name, and an unknown verb's error names that
            // verb.
            Assert.Contains("needs a server name", McpCommand.Parse("/mcp disable").Error);
            Assert.StartsWith("There is no /mcp frobnicate", McpCommand.Parse("/mcp frobnicate x").Error);
        }

        [Fact]
        public void Resolve_FindsByNameOrAll_AndExplainsAMiss()
        {
            var servers = Servers();
            var none = new List<HeldBackServer>();
            // all expands to every reported server except this extension's own, in the reported
            // order.
            Assert.Equal(new[] { "GitHub", "docs" }, McpCommand.Parse("/mcp disable all").Resolve(servers, none, out _).Select(s => s.Name));
            // Names match without regard to case, so github finds GitHub.
            Assert.Equal("GitHub", Assert.Single(McpCommand.Parse("/mcp reconnect github").Resolve(servers, none, out _)).Name);

            // A held-back name resolves to null with an error saying it is unapproved, rather than
            // that it was not found.
            Assert.Null(McpCommand.Parse("/mcp enable db").Resolve(servers, new List<HeldBackServer> { new HeldBackServer { Name = "db", Runs = "db" } }, out string error));
            Assert.Contains("has not been approved", error);
            Assert.Null(McpCommand.Parse("/mcp enable nope").Resolve(servers, none, out error));
            // A name that matches nothing lists every reported server, this extension's own
            // included, in order.
            Assert.Contains("It has: vs-claude-mcp, GitHub, docs.", error);
        }

        [Fact]
        public void Describe_ListsEachServer_AndTheOutcomeOfAVerb()
        {
            var servers = Servers();
            string text = McpCommand.Describe(servers, new List<HeldBackServer>(), new List<string>());
            // Each line gives the name, the status, a tool count taken from the tools array, and
            // an origin; config type sdk reads as Visual Studio in process.
            Assert.Contains("vs-claude-mcp — connected · 2 tools · Visual Studio (in process)", text);
            // A failed server shows its error after the status, then its scope and its command
            // line.
            Assert.Contains("GitHub — failed: spawn ENOENT · user · runs gh-mcp serve", text);
            Assert.Contains("docs — disabled for this session", text);
            Assert.Contains("/mcp reconnect <name> tries a failed server again.", text);

            var disable = McpCommand.Parse("/mcp disable vs-claude-mcp");
            // DescribeOutcome compares the states before the verb with the states reported after
            // it.
            string outcome = disable.DescribeOutcome(servers.Take(1).ToList(), McpServerState.Parse(JObject.Parse(
                @"{""mcpServers"":[{""name"":""vs-claude-mcp"",""status"":""disabled"",""config"":{""type"":""sdk""}}]}")));
            Assert.StartsWith("Disabled for this session:\n  vs-claude-mcp — disabled for this session.", outcome);
            // Disabling this extension's own server adds a warning that the IDE's tools are gone,
            // and says how to bring them back.
            Assert.Contains("Visual Studio's tools are unavailable until /mcp enable vs-claude-mcp", outcome);
            Assert.Contains("Not saved", outcome);
        }
    }

    public class GaugeTests
    {
        [Fact]
        public void ContextPressure_MeasuresAgainstTheEnforcedThreshold_ElseTheWindow()
        {
            // 150000 used of a 200000 window is 75%.
            var usage = new ContextUsage { TokensUsed = 150000, ContextWindow = 200000 };
            // With no auto-compact state, pressure is measured against the window, so the figure
            // is an estimate and the level is 1.
            var byWindow = ContextPressure.For(usage, null);
            Assert.Equal(1, byWindow.Level);
            Assert.False(byWindow.Exact);
            Assert.Contains("at 75% of the model's context window", byWindow.Warning(usage, n => n.ToString(CultureInfo.InvariantCulture)));

            // An enforced threshold of 160000 with 150000 used leaves 10000 tokens. That gives
            // level 2 and an exact figure.
            var byThreshold = ContextPressure.For(usage, new AutoCompactState { Window = 200000, Threshold = 160000, Enforced = true });
            Assert.Equal(2, byThreshold.Level);
            Assert.Equal(10000, byThreshold.TokensLeft);
            Assert.StartsWith("Context is nearly full: about 10000 tokens", byThreshold.Warning(usage, n => n.ToString(CultureInfo.InvariantCulture)));

            // Not enforced: the threshold is only advisory.
            Assert.False(ContextPressure.For(usage, new AutoCompactState { Threshold = 160000 }).Exact);
            // With no window and no threshold known, five used tokens give level 0.
            Assert.Equal(0, ContextPressure.For(new ContextUsage { TokensUsed = 5 }, null).Level);
        }

        [Fact]
        public void RemoteControlStatus_FollowsItsTransitions_AndIgnoresStaleFrames()
        {
            // Off shows no indicator at all.
            Assert.Null(RemoteControlStatus.Off.Indicator());
            var attaching = RemoteControlStatus.Attaching();
            Assert.True(attaching.On);
            // Accepted reads the session url and the bridge epoch from the reply.
            var connected = attaching.Accepted(JObject.Parse(@"{""session_url"":""https://claude.invalid/s/1"",""bridge_epoch"":2}"));
            Assert.Equal("remote control: on", connected.Indicator());
            // A report from epoch 1, older than the accepted epoch 2, returns the same instance
            // unchanged. Epoch 3 is newer, so it marks the status failed.
            Assert.Same(connected, connected.Reports("failed", "old", 1));
            var failed = connected.Reports("failed", "relay lost", 3);
            Assert.True(failed.Failed);
            // Explain joins a headline, the reported reason and the session url with newlines.
            Assert.Equal("This session could not be offered to the Claude app.\nrelay lost\nhttps://claude.invalid/s/1", failed.Explain());
            Assert.Equal("remote control: unavailable", RemoteControlStatus.Refused(null).Indicator());
            // NameFor takes the last folder name, ignoring the trailing separator, and appends " —
            // Visual Studio".
            Assert.Equal("App — Visual Studio", RemoteControlStatus.NameFor("/src/App/"));
            Assert.False(RemoteControlOffer.Parse(JObject.Parse(@"{""remote_control_available"":false}")).Available);
        }

        [Fact]
        public void TestRepeats_FindsTestsThatDidNotDoTheSameThingEveryTime()
        {
            // Builds one recorded outcome per test name per run.
            TestOutcome T(string name, string outcome, int ms) => new TestOutcome { Name = name, Outcome = outcome, DurationMs = ms };
            var summary = TestRepeats.Summarise(new List<IList<TestOutcome>>
            {
                new List<TestOutcome> { T("A", "passed", 10), T("B", "passed", 5), T("C", "failed", 1), T("D", "passed", 1), T("D", "passed", 1) },
                new List<TestOutcome> { T("A", "failed", 30), T("B", "passed", 7), T("C", "failed", 1), T("D", "passed", 1), T("D", "passed", 1) },
                new List<TestOutcome> { T("A", "passed", 20), T("C", "failed", 1), T("D", "passed", 1), T("D", "passed", 1) },
            });
            // Four distinct names across all runs.
            Assert.Equal(4, summary.TotalTests);
            // D's two data rows count once per run.
            Assert.Equal(1, summary.AlwaysPassed);
            // D's verdict is about D itself, even though each run reports it twice.
            Assert.Equal("passed every time", summary.All.Single(r => r.Name == "D").Verdict);
            // C failed in all three runs.
            Assert.Equal(1, summary.AlwaysFailed);
            // A flips between pass and fail, and B is missing from the third run. Both count as
            // flaky, in the order A then B.
            Assert.Equal(new[] { "A", "B" }, summary.Flaky.Select(f => f.Name));
            var a = summary.Flaky[0];
            Assert.True(a.FlippedPassFail);
            // A ran in 10, 30 and 20 ms, giving a median of 20 and a spread of 30 − 10 = 20.
            Assert.Equal(20, a.MedianMs);
            Assert.Equal(20, a.SpreadMs);
            // A test that was absent from a run is reported as not having run in it.
            Assert.Equal("passed 2, did not run 1 of 3", summary.Flaky[1].Verdict);
            Assert.StartsWith("2 test(s) did not do the same thing every time across 3 runs, and 1 of them both passed AND failed.", summary.Verdict);
            // With a single run, the verdict declines to judge.
            Assert.StartsWith("One run cannot show flakiness", TestRepeats.Summarise(new List<IList<TestOutcome>> { new List<TestOutcome> { T("A", "passed", 1) } }).Verdict);
        }
    }
}
