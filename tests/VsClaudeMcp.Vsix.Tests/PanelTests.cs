/*
 * Drives the panel's conversation end to end. A ClaudeSession runs the CLI script under
 * stubs/claude, StreamJsonProtocol reads and writes its messages, and VsMcpServer answers its tool
 * calls from the IDE's registry. Conversation starts the session in its constructor and records
 * every protocol event into thread-safe collections. Tests send one prompt at a time with Turn,
 * and Dispose ends the session and removes the session files and environment variables it set.
 * Prompts beginning with tool or ask are expected to yield a tool call or a question, and each
 * test checks what the panel would show.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace VsClaudeMcp.Vsix.Tests
{
    /// <summary>
    /// The panel's conversation as ClaudeSessionControl joins it -- ClaudeSession, StreamJsonProtocol
    /// and VsMcpServer over a ToolRegistry -- against the stand-in claude CLI in stubs/claude.
    /// </summary>
    public class PanelTests
    {
        /// <summary>
        /// Walks up from the test output folder to the solution root and returns the script at
        /// stubs/claude/claude.
        /// </summary>
        internal static string StandInClaude()
        {
            DirectoryInfo root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "VsClaudeMcp.sln"))) root = root.Parent;
            return Path.Combine(root.FullName, "stubs", "claude", "claude");
        }

        /// <summary>A running conversation and everything it raised.</summary>
        private sealed class Conversation : IDisposable
        {
            /// <summary>
            /// The IDE is built without views; its folder root becomes the session's working
            /// directory.
            /// </summary>
            public readonly Ide Ide = new Ide(withViews: false);
            public readonly ClaudeSession Session;
            public readonly StreamJsonProtocol Protocol;
            /// <summary>
            /// Entries blocks so that Turn can wait for the next entry with a timeout. The queues
            /// are only read after the events have happened.
            /// </summary>
            public readonly BlockingCollection<TranscriptEntry> Entries = new BlockingCollection<TranscriptEntry>();
            public readonly ConcurrentQueue<string> Drafts = new ConcurrentQueue<string>();
            public readonly ConcurrentQueue<bool> Busy = new ConcurrentQueue<bool>();
            public readonly BlockingCollection<SwitchAnswer> Switches = new BlockingCollection<SwitchAnswer>();

            public Conversation(Action<StreamJsonProtocol> subscribe = null, bool signedOut = false, bool stream = true)
            {
                // Both variables must be set before Start so the launched script sees them. The
                // signed-out flag is set to 1 or removed.
                Environment.SetEnvironmentVariable(ClaudeSession.ExecutableVariable, StandInClaude());
                Environment.SetEnvironmentVariable("CLAUDE_STUB_SIGNED_OUT", signedOut ? "1" : null);
                Session = ClaudeSession.Start(Ide.Folder.Root, null, null, stream);
                // No proxy is given, so only in-process tools can be served.
                Protocol = new StreamJsonProtocol(Session, new VsMcpServer(() => Ide.Folder.Root, Ide.Registry, null, Ide.Jtf));
                Protocol.Entry += Entries.Add;
                // Null drafts are skipped, so Drafts holds only actual text.
                Protocol.DraftChanged += d => { if (d != null) Drafts.Enqueue(d); };
                Protocol.BusyChanged += Busy.Enqueue;
                Protocol.SwitchAnswered += Switches.Add;
                // The test's own handlers are added after the recording ones and before
                // SendInitialize, so they see every event from the first message on.
                subscribe?.Invoke(Protocol);
                Protocol.SendInitialize();
            }

            /// <summary>Sends a prompt and collects the transcript up to the end of its turn.</summary>
            public List<TranscriptEntry> Turn(string prompt)
            {
                Protocol.SendUserMessage(prompt);
                var turn = new List<TranscriptEntry>();
                while (true)
                {
                    // Each entry gets 30 seconds. On timeout, the message lists the turn so far as
                    // Kind:Text pairs.
                    Assert.True(Entries.TryTake(out TranscriptEntry entry, TimeSpan.FromSeconds(30)), "the turn did not end; so far: " + string.Join(" | ", turn.Select(t => t.Kind + ":" + t.Text)));
                    turn.Add(entry);
                    // A turn ends at TurnEnd or Error; anything after that is left for the next
                    // Turn.
                    if (entry.Kind == TranscriptKind.TurnEnd || entry.Kind == TranscriptKind.Error) return turn;
                }
            }

            public void Dispose()
            {
                // Ends the conversation, then detaches the protocol, then disposes the session.
                Protocol.EndSession();
                Protocol.Dispose();
                Session.Dispose();
                // The session's file, kept where the CLI keeps it.
                string kept = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "projects", SessionHistory.MangleDirectory(Ide.Folder.Root));
                if (Directory.Exists(kept)) Directory.Delete(kept, true);
                // The IDE goes last, because the path above is built from its folder root.
                Ide.Dispose();
                Environment.SetEnvironmentVariable(ClaudeSession.ExecutableVariable, null);
                Environment.SetEnvironmentVariable("CLAUDE_STUB_SIGNED_OUT", null);
            }
        }

        /// <summary>
        /// Returns the text of the turn's last Assistant entry; the turn must contain one.
        /// </summary>
        private static string Said(IEnumerable<TranscriptEntry> turn) =>
            turn.Last(e => e.Kind == TranscriptKind.Assistant).Text;

        [Fact]
        public void APrompt_IsAnsweredWithAStreamedDraft_AndEndsTheTurn()
        {
            // The prompt is shown, and busy starts, before it goes out: a reply quicker than the
            // panel's own handler cannot come first.
            using (var c = new Conversation(p => p.Entry += e => { if (e.Kind == TranscriptKind.User && e.Text == "hello there") Thread.Sleep(500); }))
            {
                // The warm-up turn finishes starting the session before the timed prompt.
                c.Turn("warm up");
                var turn = c.Turn("hello there");
                Assert.Equal("hello there", turn.First(e => e.Kind == TranscriptKind.User).Text);
                // The reply is the prompt in capitals, and a draft beginning HELL shows it arrived
                // in pieces first.
                Assert.Equal("HELLO THERE", Said(turn));
                Assert.Contains(c.Drafts, d => d.StartsWith("HELL", StringComparison.Ordinal));
                Assert.Equal(TranscriptKind.TurnEnd, turn.Last().Kind);
                // Busy only ever toggles between true and false, and it ends false.
                Assert.Equal(new[] { true, false }, c.Busy.Distinct().ToArray());
                Assert.False(c.Busy.Last());
            }
        }

        [Fact]
        public void AnAllowedToolCall_IsServedInProcess_AndADeniedOneIsNot()
        {
            bool allow = true;
            // The handler reads allow at each request, so changing it between turns changes the
            // answer.
            using (var c = new Conversation(p => p.PermissionRequested += r => { if (allow) r.Allow(); else r.Deny("Not now."); }))
            {
                var allowed = c.Turn("tool find_symbol {\"query\":\"Checkout\",\"match\":\"exact\"}");
                Assert.Contains(allowed, e => e.Kind == TranscriptKind.ToolUse);
                Assert.DoesNotContain(allowed, e => e.Kind == TranscriptKind.ToolResult && e.IsFailure);
                string said = Said(allowed);
                Assert.StartsWith("The tool answered: {", said);
                // vsix-inproc in the reply shows the call reached the in-process registry.
                Assert.Contains("\"bindingMethod\":\"vsix-inproc\"", said);

                allow = false;
                var denied = c.Turn("tool find_symbol {\"query\":\"Checkout\"}");
                Assert.Contains(denied, e => e.Kind == TranscriptKind.ToolResult && e.IsFailure);
                // The reason given to Deny reaches both the failed tool result and the reply.
                Assert.Equal("The tool was not allowed: Not now.", Said(denied));
            }
        }

        [Fact]
        public void AQuestion_IsAnsweredThroughTheForm_OrWithdrawnWhenTheTurnIsInterrupted()
        {
            bool answer = true;
            var withdrawn = new BlockingCollection<PermissionRequest>();
            using (var c = new Conversation(p =>
            {
                p.QuestionAsked += q =>
                {
                    Assert.Equal(new[] { "Red", "Blue" }, q.Questions[0].Options.Select(o => o.Label));
                    // Answer records the choice for the first question and Submit sends it.
                    // Otherwise the turn is interrupted while the question is still open.
                    if (answer) { q.Answer(q.Questions[0], "Blue"); q.Submit(); }
                    else p.Interrupt();
                };
                p.PermissionCancelled += withdrawn.Add;
            }))
            {
                Assert.Equal("You chose Blue.", Said(c.Turn("ask Which colour? | Red | Blue")));

                answer = false;
                // The interrupted turn ends on an entry whose text ends with interrupted.
                Assert.EndsWith("interrupted", c.Turn("ask Which colour? | Red | Blue").Last().Text);
                // Interrupting raises PermissionCancelled for the open question's request.
                Assert.True(withdrawn.TryTake(out PermissionRequest request, TimeSpan.FromSeconds(10)));
                // What the panel closes its question form by.
                Assert.NotNull(QuestionRequest.TryCreate(request));
                // The withdrawn request is already settled, so it cannot be answered again.
                Assert.True(request.IsSettled);
            }
        }

        [Fact]
        public void AModelSwitch_IsAccepted_OrRefusedWithTheSessionsWords()
        {
            using (var c = new Conversation())
            {
                c.Turn("warm up");
                // The answer to SetModel arrives through SwitchAnswered, not through the
                // transcript.
                c.Protocol.SetModel("stub-large");
                Assert.True(c.Switches.TryTake(out SwitchAnswer accepted, TimeSpan.FromSeconds(20)));
                Assert.True(accepted.IsModel);
                Assert.Null(accepted.Error);

                c.Protocol.SetModel("no-such-model");
                Assert.True(c.Switches.TryTake(out SwitchAnswer refused, TimeSpan.FromSeconds(20)));
                // A refusal carries the requested value and the session's own error text.
                Assert.Equal("no-such-model", refused.Value);
                Assert.Contains("Unknown model", refused.Error);
            }
        }

        [Fact]
        public void SignIn_IsReadFromTheCli_AndALapsedSignInIsRaised()
        {
            Environment.SetEnvironmentVariable(ClaudeSession.ExecutableVariable, StandInClaude());
            try
            {
                // CheckAsync runs the CLI from the temp folder and is blocked on with Result.
                AuthStatus status = ClaudeAuth.CheckAsync(Path.GetTempPath(), CancellationToken.None).Result;
                Assert.True(status.LoggedIn);
                Assert.Equal("developer@example.invalid", status.Email);
            }
            finally { Environment.SetEnvironmentVariable(ClaudeSession.ExecutableVariable, null); }

            var failed = new ManualResetEventSlim();
            using (var c = new Conversation(p => p.AuthenticationFailed += failed.Set, signedOut: true))
            {
                // Conversation's constructor has set the signed-out flag, so the same check now
                // reports no sign-in.
                Assert.False(ClaudeAuth.CheckAsync(Path.GetTempPath(), CancellationToken.None).Result.LoggedIn);
                c.Protocol.SendUserMessage("hello");
                // The failure is raised from the reply to a message and must arrive within 30
                // seconds.
                Assert.True(failed.Wait(TimeSpan.FromSeconds(30)));
            }
        }

        [Fact]
        public void Settings_AreKeptInTheirFile_AndTheSessionFollowsStreamReplies()
        {
            // Reflection reads the private static StatePath so the real settings file can be
            // backed up and restored.
            string path = (string)typeof(PanelSettings).GetField("StatePath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            string before = File.Exists(path) ? File.ReadAllText(path) : null;
            // The current values are kept so finally can put them back.
            bool stream = PanelSettings.StreamReplies, progress = PanelSettings.StatusBarProgress;
            try
            {
                PanelSettings.SetStreamReplies(false);
                PanelSettings.SetStatusBarProgress(false);
                // Settings are stored as key=value lines, with 0 for false.
                Assert.Contains("streamReplies=0", File.ReadAllLines(path));
                // The file now has statusBarProgress=0 followed by statusBarProgress=1. Load
                // ending with true shows the later line wins, while streamReplies stays false.
                File.AppendAllText(path, "statusBarProgress=1" + Environment.NewLine);
                PanelSettings.Load();
                Assert.True(PanelSettings.StatusBarProgress);
                Assert.False(PanelSettings.StreamReplies);

                using (var c = new Conversation(stream: PanelSettings.StreamReplies))
                {
                    Assert.Equal("NOT STREAMED", Said(c.Turn("not streamed")));
                    // Without streaming, no draft is raised before the reply.
                    Assert.Empty(c.Drafts);
                }
            }
            finally
            {
                PanelSettings.SetStreamReplies(stream);
                PanelSettings.SetStatusBarProgress(progress);
                // Removes the file if it did not exist before the test, otherwise restores its old
                // text.
                if (before == null) File.Delete(path);
                else File.WriteAllText(path, before);
            }
        }
    }

    public class SessionHistoryTests
    {
        [Fact]
        public void Recent_ListsThisFoldersSessions_AndLoadConversationReadsOne()
        {
            using (var folder = new TempHome())
            {
                string wd = folder.Root;
                // Session files live in the user's profile under .claude/projects/<mangled
                // folder>. The test creates that folder and deletes it afterwards.
                string projects = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "projects", SessionHistory.MangleDirectory(wd));
                Directory.CreateDirectory(projects);
                try
                {
                    string Line(object o) => JObject.FromObject(o).ToString(Newtonsoft.Json.Formatting.None);
                    // The first file holds a prompt with a git branch, an assistant text reply,
                    // and a compaction summary.
                    File.WriteAllLines(Path.Combine(projects, "11111111-aaaa.jsonl"), new[]
                    {
                        Line(new { type = "user", cwd = wd, gitBranch = "main", message = new { role = "user", content = "Fix the build" } }),
                        Line(new { type = "assistant", cwd = wd, message = new { role = "assistant", content = new[] { new { type = "text", text = "Done." } } } }),
                        Line(new { type = "user", cwd = wd, isCompactSummary = true, message = new { role = "user", content = "Summary of the work" } }),
                    });
                    // This file's cwd is another folder, so Recent leaves it out even though it
                    // sits in the same place.
                    File.WriteAllLines(Path.Combine(projects, "22222222-bbbb.jsonl"), new[]
                    {
                        Line(new { type = "user", cwd = "/somewhere/else", message = new { role = "user", content = "Elsewhere" } }),
                    });

                    var recent = SessionHistory.Recent(wd, 10);
                    var only = Assert.Single(recent);
                    // The session id is the file name without .jsonl.
                    Assert.Equal("11111111-aaaa", only.SessionId);
                    Assert.Equal("Fix the build", only.FirstPrompt);
                    Assert.Equal("main", only.GitBranch);

                    var entries = SessionHistory.LoadConversation(wd, only.SessionId, 0);
                    // The compact summary line becomes a Compaction entry rather than a User
                    // entry.
                    Assert.Equal(new[] { TranscriptKind.User, TranscriptKind.Assistant, TranscriptKind.Compaction }, entries.Select(e => e.Kind).ToArray());
                    Assert.Equal("Done.", entries[1].Text);
                    // The summary text is carried in Detail, not Text.
                    Assert.Equal("Summary of the work", entries[2].Detail);
                }
                finally { Directory.Delete(projects, true); }
            }
        }
    }
}
