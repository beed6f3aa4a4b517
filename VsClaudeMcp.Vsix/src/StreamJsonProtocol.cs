using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VsClaudeMcp.Vsix
{
    // Speaks the CLI's stream-json control protocol directly.
    //
    // This replaces the Agent SDK. The SDK is a TypeScript library, and
    // Visual Studio cannot host Node, so the plain executable does the same
    // job instead: it owns the conversation, drives the MCP server the
    // bridge hosts, and the tools land on connection
    // "vs-claude-mcp:vs-claude-mcp".
    //
    // Two transport rules:
    //
    //   1. MCP traffic arrives in-band. The JSON-RPC message for our server is
    //      wrapped in a control_request; the reply goes back in a
    //      control_response. There is no separate connection to run.
    //
    //   2. The message is forwarded BARE, with the envelope keys "jsonrpc"
    //      and "result".
    //
    // Threading: Send() writes from whichever thread the session raises
    // LineReceived on, which is the session's stdout-pump thread. Nothing here
    // touches Visual Studio. VsMcpServer copes with any thread.
    internal sealed class StreamJsonProtocol : IDisposable
    {
        // The bridge's own editing tool. Its writes are matched by the
        // post-write hook alongside the built-in edit tools.
        private static readonly string EditFileTool = "mcp__vs-claude-mcp__edit_file";

        /// <summary>
        /// Raises on the session's LineReceived; the subscription is made in the constructor and
        /// removed in Dispose.
        /// </summary>
        private readonly ClaudeSession _session;
        private readonly VsMcpServer _mcpServer;
        /// <summary>
        /// The model named by system/init. PublishContext prefers this model's contextWindow over
        /// the largest one reported.
        /// </summary>
        private string _currentModel;
        /// <summary>
        /// Zero until a result frame reports a window. RaiseContext stays silent while this is
        /// zero.
        /// </summary>
        private long _contextWindow;     // the model's context window, as the session reports it
        /// <summary>
        /// Zero until an assistant message carries usage. RaiseContext stays silent while this is
        /// zero.
        /// </summary>
        private long _contextUsed;       // tokens the latest request put in context
        private int _turns;              // turns so far this session
        /// <summary>
        /// Only ever advanced through Interlocked.Increment in NextRequestId, so ids stay unique
        /// when requests are written from more than one thread.
        /// </summary>
        private int _nextRequestId;
        /// <summary>
        /// Compared against each control_response id to recognise the initialize acknowledgement.
        /// It is null until SendInitialize runs.
        /// </summary>
        private string _initializeRequestId;
        // A prompt handed over before the initialize reply is queued and sent
        // when the reply arrives.
        private QueuedPrompt _queuedUserMessage;
        // Held while a prompt checks _initialized and queues itself, and while the pump sets it,
        // so a prompt is never queued after the pump has taken the queue.
        private readonly object _promptGate = new object();
        /// <summary>
        /// Set only by a successful initialize acknowledgement. An error reply leaves it false, so
        /// every later prompt is queued.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Holds a single prompt. A second prompt sent before initialize is acknowledged replaces
        /// the first one.
        /// </summary>
        private sealed class QueuedPrompt
        {
            public string Text;
            public IList<Attachment> Attachments;
        }

        // A task the session reported, and whether it has been announced as
        // running in the background.
        private sealed class TaskState
        {
            /// <summary>
            /// Cut to 120 characters, and never left empty: Track falls back to "(unnamed task)".
            /// </summary>
            public string Description;
            /// <summary>
            /// Once true it stays true. Both task_started and task_updated only ever set it.
            /// </summary>
            public bool Backgrounded;
            /// <summary>
            /// Guards AnnounceBackground so a task is announced at most once. task_notification
            /// reports an ending only for tasks announced here.
            /// </summary>
            public bool Announced;
        }

        // The hook the session runs after a successful file write, named in the
        // initialize request.
        private const string OpenAfterWriteHook = "open_after_write";

        // Set when the session reports a turn as failed to authenticate, so the
        // result that follows is not reported as well.
        private volatile bool _authenticationFailed;

        // can_use_tool requests awaiting the panel's answer, keyed by the
        // request id the session chose.
        private readonly ConcurrentDictionary<string, PermissionRequest> _pendingPermissions
            = new ConcurrentDictionary<string, PermissionRequest>();

        // Background tasks keyed by task id. A task announces itself once --
        // when it is first seen in the background -- and is never shown again.
        private readonly Dictionary<string, TaskState> _tasks = new Dictionary<string, TaskState>();

        // Each MCP server's last reported status, keyed case-sensitively the
        // way the server names itself.
        private readonly Dictionary<string, string> _mcpStatus = new Dictionary<string, string>(StringComparer.Ordinal);

        // Settings requests awaiting an answer, keyed by the request id the
        // session was given. Only a refusal is worth saying aloud --
        // acceptance is the panel doing exactly what was asked.
        private readonly ConcurrentDictionary<string, string> _settingsRequests = new ConcurrentDictionary<string, string>();

        // Switches awaiting an answer. A refusal is shown, and undone, rather
        // than left to look like the switch worked.
        private readonly ConcurrentDictionary<string, SwitchAnswer> _switchRequests
            = new ConcurrentDictionary<string, SwitchAnswer>();

        // The reply in progress, accumulated from stream_event frames. Empty
        // between turns.
        private readonly StringBuilder _draft = new StringBuilder();

        // Requests awaiting an answer that is not a permission: asking for the
        // session's lists, changing the model. Keyed by the request id the
        // session was given, so its response can be matched back.
        private readonly ConcurrentDictionary<string, Action<JObject>> _controlAnswers
            = new ConcurrentDictionary<string, Action<JObject>>();

        /// <summary>
        /// The subscription is made here, so a line arriving before SendInitialize is still
        /// handled.
        /// </summary>
        public StreamJsonProtocol(ClaudeSession session, VsMcpServer mcpServer)
        {
            _session = session;
            _mcpServer = mcpServer;
            _session.LineReceived += OnLine;
        }

        public event Action<string> Activity;            // trace for the debug log
        public event Action<TranscriptEntry> Entry;      // something for the transcript, in order
        public event Action<SessionInfo> SessionDescribed;
        public event Action<bool> BusyChanged;
        public event Action<string> Progress;
        public event Action<PermissionRequest> PermissionRequested;
        public event Action<PermissionRequest> PermissionCancelled;

        // A tool request that is really a question for the user. Without a
        // subscriber the request falls back to the plain permission prompt.
        public event Action<QuestionRequest> QuestionAsked;

        // The switchable options the session advertised at startup.
        public event Action<SessionOptions> SessionOptionsAvailable;

        // The reply in progress so far, as it has been sent. Fires with null
        // when there is nothing to show -- when a new reply starts, and when
        // the finished message arrives and takes the draft's place.
        public event Action<string> DraftChanged;

        // A tool just wrote this file: give the panel the same opportunity it gets when
        // the viewer sends its own edits, so a CLI edit the user accepted can land in the
        // file the instant it touches disk.
        public event Action<string> FileWritten;

        // ---- outbound ---------------------------------------------------

        public void SendInitialize()
        {
            //    The hooks entry is what asks the session to run the
            //    open_after_write callback after each file write.
            _initializeRequestId = NextRequestId();
            // The matcher is a regular expression over tool names. The alternation covers the
            // built-in write tools and the bridge's own edit_file.
            var request = new JObject
            {
                ["subtype"] = "initialize",
                ["sdkMcpServers"] = new JArray { "vs-claude-mcp" },
                ["hooks"] = new JObject
                {
                    ["PostToolUse"] = new JArray
                    {
                        new JObject
                        {
                            // EditFileTool is concatenated in whole. Its hyphens are literal in
                            // the pattern, and the string contains no regex metacharacters.
                            ["matcher"] = "Write|Edit|MultiEdit|NotebookEdit|" + EditFileTool,
                            ["hookCallbackIds"] = new JArray { OpenAfterWriteHook }
                        }
                    }
                }
            };

            // The id is stored before this write, so the reply cannot come back before it can be
            // recognised.
            Send(new JObject
            {
                ["request_id"] = _initializeRequestId,
                ["type"] = "control_request",
                ["request"] = request
            });
            Report("-> initialize (sdkMcpServers: [vs-claude-mcp])");
        }

        /// <summary>
        /// Both null text and null attachments are accepted. Null text becomes an empty text block.
        /// </summary>
        public void SendUserMessage(string text, IList<Attachment> attachments = null)
        {
            // A prompt written before the initialize reply is held back and
            // sent once the reply arrives.
            lock (_promptGate)
            {
                if (!_initialized)
                {
                    // Overwrites any prompt already queued, so only the latest one is sent when
                    // initialize is acknowledged.
                    _queuedUserMessage = new QueuedPrompt { Text = text, Attachments = attachments };
                    Report("(prompt queued until initialize is acknowledged)");
                    return;
                }
            }
            WriteUserMessage(text, attachments);
        }

        /// <summary>
        /// Also called from HandleControlResponse on the stdout-pump thread, when a queued prompt
        /// is released.
        /// </summary>
        private void WriteUserMessage(string text, IList<Attachment> attachments = null)
        {
            // A new message clears any suggestion left from the previous turn.
            Raise(SuggestionOffered, (string)null);

            // Images travel as image blocks; files travel as a path in the
            // text, which the model reads with its own tools.
            var imageBlocks = new JArray();
            var paths = new List<string>();
            if (attachments != null)
            {
                foreach (var attachment in attachments)
                {
                    // Null entries in the attachment list are skipped rather than rejected.
                    if (attachment == null) continue;
                    if (attachment.IsImage)
                    {
                        imageBlocks.Add(new JObject
                        {
                            ["type"] = "image",
                            ["source"] = new JObject
                            {
                                ["type"] = "base64",
                                ["media_type"] = attachment.MediaType,
                                ["data"] = attachment.Base64
                            }
                        });
                    }
                    else if (!string.IsNullOrEmpty(attachment.FilePath))
                    {
                        // A non-image attachment with no path is dropped without any notice.
                        paths.Add(attachment.FilePath);
                    }
                }
            }

            // When text is empty, the separator is left out. For example, "" with paths a and b
            // becomes "Attached files:", then a and b on their own lines.
            string content = text ?? "";
            if (paths.Count > 0)
            {
                string eol = Environment.NewLine;
                // The label is singular for exactly one path and plural otherwise.
                content = (content.Length > 0 ? content + eol + eol : "")
                          + "Attached file" + (paths.Count == 1 ? "" : "s") + ":" + eol
                          + string.Join(eol, paths.ToArray());
            }

            // The text block follows the image blocks.
            imageBlocks.Add(new JObject { ["type"] = "text", ["text"] = content });
            // The transcript shows the content as sent, with the attachment list appended. It is
            // not the raw text the user typed. It is raised, and the busy state starts, before the
            // frame goes out, so a quick reply cannot be handled first; busy ends when a result
            // frame arrives, in PublishResult.
            Raise(Entry, new TranscriptEntry(TranscriptKind.User, content));
            Raise(BusyChanged, true);
            // parent_tool_use_id is written as an explicit null, the same marker
            // IsMainConversation reads as main-conversation traffic.
            Send(new JObject
            {
                ["type"] = "user",
                ["message"] = new JObject { ["role"] = "user", ["content"] = imageBlocks },
                ["parent_tool_use_id"] = null
            });
            // The text block was appended after the images, so it is subtracted back out of the
            // count.
            int imageCount = imageBlocks.Count - 1;
            Report("-> user: " + Truncate(content, 120)
                   + (imageCount > 0 ? " [+" + imageCount + " image(s)]" : ""));
        }

        // ---- inbound ----------------------------------------------------

        private void OnLine(string line)
        {
            // Blank lines are dropped before parsing. JObject.Parse would throw on them.
            if (string.IsNullOrWhiteSpace(line)) return;

            JObject frame;
            // A line that is valid JSON but not an object, such as an array, still throws a
            // JsonReaderException, which derives from JsonException, so it is logged and skipped
            // too.
            try { frame = JObject.Parse(line); }
            catch (JsonException ex)
            {
                BridgeLog.Write("protocol: unparseable line (" + ex.Message + "): " + Truncate(line, 200));
                return;
            }

            // A frame with no type gives null. It falls through the switch, is traced as "<- :
            // ...", and then matches no case in Publish.
            string type = (string)frame["type"];
            switch (type)
            {
                case "control_request":
                    HandleControlRequest(frame);
                    return;

                case "control_response":
                    // The session's reply to a control_request of our own.
                    HandleControlResponse(frame);
                    return;

                case "control_cancel_request":
                    // The session has abandoned an earlier request.
                    HandleControlCancel(frame);
                    return;

                // Keep-alives are dropped silently, so they neither flood the trace nor reach
                // Publish.
                case "keep_alive":
                    return;
            }

            // Deltas are too fine-grained to be worth a line each in the trace log.
            if (type != "stream_event")
                Report("<- " + DescribeConversationFrame(frame, type));

            // Protocol frames returned above and never reach Publish. Only conversation frames get
            // here.
            Publish(frame, type);
        }

        // What the panel shows of the conversation itself, separated from the
        // protocol chatter above.
        private void Publish(JObject frame, string type)
        {
            switch (type)
            {
                case "system":
                    PublishSystem(frame);
                    break;

                // EndDraft runs before the authentication check, so a failed turn does not leave
                // its streamed text behind.
                case "assistant":
                    // The finished message takes the draft's place. Subagent
                    // turns only ever reach here whole.
                    if (IsMainConversation(frame)) EndDraft();

                    // The flag makes PublishResult skip the result that follows this frame.
                    if (ClaudeAuth.IsAuthenticationFailure(frame))
                    {
                        _authenticationFailed = true;
                        Report("<- assistant: authentication_failed");
                        Raise(AuthenticationFailed);
                        // The message content is not published, so the failure text does not also
                        // appear as an assistant reply.
                        break;
                    }
                    // Usage is read before the content is published, so the gauge is current when
                    // the transcript updates.
                    PublishAssistantUsage(frame);
                    PublishContent(frame["message"]?["content"] as JArray, fromUser: false);
                    break;

                case "user":
                    // A compaction's summary arrives as a user message too,
                    // which would otherwise show as something typed at us.
                    if (PublishCompactSummary(frame))
                        break;
                    PublishContent(frame["message"]?["content"] as JArray, fromUser: true);
                    break;

                case "result":
                    PublishResult(frame);
                    break;

                case "tool_progress":
                {
                    string name = ShortToolName((string)frame["tool_name"]);
                    // Falls back to 0 when the field is missing. A value that does not fit an int
                    // throws and ends processing of the line.
                    int seconds = (int?)frame["elapsed_time_seconds"] ?? 0;
                    Raise(Progress, name + " — " + seconds + "s");
                    break;
                }

                case "rate_limit_event":
                    PublishRateLimit(frame);
                    break;

                // Declared without braces. The variable's scope is the whole switch, so no other
                // case can reuse the name suggestion.
                case "prompt_suggestion":
                    string suggestion = (string)frame["suggestion"];
                    // A blank suggestion is ignored rather than clearing the current one. Only
                    // WriteUserMessage clears it, by raising null.
                    if (string.IsNullOrWhiteSpace(suggestion)) break;
                    Report("<- prompt_suggestion: " + Truncate(suggestion, 100));
                    Raise(SuggestionOffered, suggestion);
                    break;

                case "stream_event":
                    PublishStreamEvent(frame);
                    break;
            }
        }

        private void PublishSystem(JObject frame)
        {
            string subtype = (string)frame["subtype"];

            // The init frame reports the model, tools and MCP servers. It also marks the start of
            // work, which PublishResult ends.
            if (subtype == "init")
            {
                var tools = frame["tools"] as JArray;
                // Cached for PublishContext, which uses it to pick this model's context window.
                _currentModel = (string)frame["model"];
                var info = new SessionInfo
                {
                    Model = _currentModel,
                    PermissionMode = (string)frame["permissionMode"],
                    SessionId = (string)frame["session_id"],
                    WorkingDirectory = (string)frame["cwd"],
                    ToolCount = tools == null ? 0 : tools.Count,
                    OutputStyle = (string)frame["output_style"],
                    // Only for a build of Claude Code that offers it: HasFastMode is
                    // what gates whether the panel shows the switch at all.
                    HasFastMode = frame["fast_mode_state"] != null,
                    FastModeState = (string)frame["fast_mode_state"],
                    FastModeDisabledReason = (string)frame["fast_mode_disabled_reason"]
                };
                Raise(SessionDescribed, info);

                // Only the servers the session actually started.
                PublishMcpServers(frame["mcp_servers"] as JArray);

                // Busy is raised again here. The call is idempotent with the raise from
                // WriteUserMessage.
                Raise(BusyChanged, true);
            }
            else if (subtype == "compact_boundary" || subtype == "microcompact_boundary")
            {
                // A compaction discards older history -- say so rather than
                // letting the model seem to have forgotten something silently.
                PublishCompaction(frame, micro: subtype == "microcompact_boundary");
            }
            else if (subtype == "autocompact_state")
            {
                // Sent when the auto-compact window or threshold is resolved,
                // and again when the configuration changes.
                var state = frame["autocompact_state"] as JObject ?? frame;
                // Missing numbers fall back to 0, and a missing enforced flag falls back to false.
                var snapshot = new AutoCompactState
                {
                    Window = (long?)state["window"] ?? 0,
                    Threshold = (long?)state["threshold"] ?? 0,
                    Enforced = (bool?)state["enforced"] ?? false,
                    Source = (string)state["source"]
                };
                Report("<- autocompact_state: compacts at " + snapshot.Threshold + " of " + snapshot.Window
                       + " tokens" + (snapshot.Enforced ? "" : " (not enforced)")
                       + (string.IsNullOrEmpty(snapshot.Source) ? "" : ", from " + snapshot.Source));
                Raise(AutoCompactChanged, snapshot);
            }
            else if (subtype == "bridge_state")
            {
                // Remote-control hand-off state, passed on to the panel.
                string state = (string)frame["state"];
                string detail = (string)frame["detail"];
                long epoch = (long?)frame["bridge_epoch"] ?? 0;
                Report("<- bridge_state " + state + " (epoch " + epoch + ")"
                       + (string.IsNullOrEmpty(detail) ? "" : ": " + detail));
                Raise(RemoteControlReported,
                      new RemoteControlFrame { State = state, Detail = detail, Epoch = epoch });
            }
            else if (subtype == "local_command")
            {
                // Both the hyphenated and the underscored spellings are accepted. The hyphenated
                // key wins when both are present.
                string name = (string)frame["command-name"] ?? (string)frame["command_name"];
                string output = (string)frame["command-message"] ?? (string)frame["content"];
                Raise(Entry, new TranscriptEntry(TranscriptKind.Note,
                             string.IsNullOrEmpty(name) ? "Local command ran." : name + " ran.")
                { Detail = output });
            }
            else if (subtype == "task_started" || subtype == "task_updated"
                     || subtype == "task_progress" || subtype == "task_notification"
                     || subtype == "background_tasks_changed")
            {
                // Every task subtype shares one handler, which branches on subtype.
                PublishTask(frame, subtype);
            }
            else if (subtype == "status")
            {
                PublishStatus(frame);
            }
            else if (subtype == "thinking_tokens")
            {
                // Known and deliberately not shown.
            }
            else
            {
                // Unknown subtypes are logged rather than shown, so a new kind of frame cannot put
                // raw JSON in the transcript.
                BridgeLog.Write("protocol: unhandled system subtype '" + subtype + "'");
            }
        }

        // Text as it is generated, for output that takes a while. Deltas for a
        // subagent's turns are ignored: they would write a second reply into
        // the one on the panel, and the tool blocks are the record of that
        // work.
        private void PublishStreamEvent(JObject frame)
        {
            // Subagent deltas are dropped before anything else, so they never touch _draft.
            if (!IsMainConversation(frame)) return;
            var inner = frame["event"] as JObject;
            if (inner == null) return;

            string type = (string)inner["type"];
            if (type == "content_block_start")
            {
                // A new block begins a new reply. Without this the previous
                // turn's text would sit in front of it.
                EndDraft();
                return;
            }
            if (type != "content_block_delta") return;

            var delta = inner["delta"] as JObject;
            // Only text_delta is accumulated. Other delta types, such as tool input or thinking,
            // are skipped.
            if (delta == null || (string)delta["type"] != "text_delta") return;

            string text = (string)delta["text"];
            if (string.IsNullOrEmpty(text)) return;

            _draft.Append(text);
            // The whole draft is raised each time, not just the delta, so a subscriber can simply
            // replace what it shows.
            Raise(DraftChanged, _draft.ToString());
        }

        private void EndDraft()
        {
            // When the draft is already empty, no null is raised, so repeated calls do not signal
            // the panel again.
            if (_draft.Length == 0) return;
            _draft.Clear();
            Raise(DraftChanged, null);
        }

        // parent_tool_use_id is null in the main session and names the
        // spawning tool inside a subagent.
        private static bool IsMainConversation(JObject frame)
        {
            var parent = frame["parent_tool_use_id"];
            // Both a missing key and an explicit JSON null count as the main conversation.
            return parent == null || parent.Type == JTokenType.Null;
        }

        // What the session is doing right now, beyond running a tool, and the
        // outcome of a compaction.
        private void PublishStatus(JObject frame)
        {
            string status = (string)frame["status"];
            string compactResult = (string)frame["compact_result"];
            string compactError = (string)frame["compact_error"];

            // The outcome of a compaction rather than a state it is in.
            if (!string.IsNullOrEmpty(compactResult))
            {
                // Only "success", compared without regard to case, counts as a success. Any other
                // value is shown as an error.
                bool ok = string.Equals(compactResult, "success", StringComparison.OrdinalIgnoreCase);
                Raise(Entry, new TranscriptEntry(
                    ok ? TranscriptKind.Note : TranscriptKind.Error,
                    ok
                        ? "Conversation compacted."
                        : "Compaction " + compactResult + (string.IsNullOrEmpty(compactError) ? "." : ": " + compactError)));
                BridgeLog.Write("protocol: compact_result " + compactResult
                                + (string.IsNullOrEmpty(compactError) ? "" : " (" + compactError + ")"));
                return;
            }

            // An empty status is dropped rather than raised, so the progress indicator keeps its
            // last text.
            if (string.IsNullOrEmpty(status)) return;

            Raise(Progress, status);
            BridgeLog.Write("protocol: status " + status);
        }

        private void PublishTask(JObject frame, string subtype)
        {
            // This is a full snapshot, but tasks missing from it are not removed. Removal happens
            // only through task_notification.
            if (subtype == "background_tasks_changed")
            {
                // The authoritative set as of this instant. Ambient tasks are
                // the session's own housekeeping and are not announced.
                var tasks = frame["tasks"] as JArray;
                if (tasks == null) return;
                foreach (var item in tasks)
                {
                    string id = (string)item["task_id"];
                    if (string.IsNullOrEmpty(id)) continue;
                    // Ambient items are skipped before Track, so they are never added to _tasks.
                    if ((bool?)item["ambient"] == true) continue;
                    var state = Track(id, (string)item["description"]);
                    state.Backgrounded = true;
                    AnnounceBackground(state);
                }
                return;
            }

            string taskId = (string)frame["task_id"];
            // Every per-task subtype below needs an id to find its TaskState.
            if (string.IsNullOrEmpty(taskId)) return;

            // A task the session runs and discards for itself goes nowhere
            // near the panel.
            if (subtype == "task_started")
            {
                // Skipped tasks are never tracked, so their later updates, progress and
                // notifications all fail the lookup and are ignored.
                if ((bool?)frame["skip_transcript"] == true || (bool?)frame["ambient"] == true)
                    return;
                var state = Track(taskId, (string)frame["description"]);
                // This uses |=, so a task already marked as backgrounded by a
                // background_tasks_changed snapshot stays backgrounded.
                state.Backgrounded |= (bool?)frame["is_backgrounded"] == true;

                if (state.Backgrounded)
                    AnnounceBackground(state);
                else
                    Raise(Progress, state.Description);
            }
            else if (subtype == "task_updated")
            {
                TaskState state;
                // Updates for tasks that were never started, or were skipped, are ignored.
                if (!_tasks.TryGetValue(taskId, out state)) return;
                var patch = frame["patch"] as JObject;
                if (patch == null) return;

                string description = (string)patch["description"];
                if (!string.IsNullOrEmpty(description))
                    state.Description = Truncate(description, 120);
                // Only the first switch into the background produces an announcement. A patch
                // setting it back to false is ignored.
                if ((bool?)patch["is_backgrounded"] == true && !state.Backgrounded)
                {
                    state.Backgrounded = true;
                    AnnounceBackground(state);
                }
            }
            else if (subtype == "task_progress")
            {
                TaskState state;
                if (!_tasks.TryGetValue(taskId, out state)) return;

                // A task announced in the conversation is not reported again
                // in the progress indicator.
                if (state.Backgrounded) return;

                // The session's summary reads better than the raw tool name;
                // the description is the fallback.
                string summary = (string)frame["summary"];
                string lastTool = (string)frame["last_tool_name"];
                // When summary is "Reading" it is shown as is. Without a summary, description
                // "Build" with last tool "mcp__vs-claude-mcp__run_build" shows "Build —
                // run_build".
                Raise(Progress, !string.IsNullOrEmpty(summary) ? Truncate(summary, 120)
                             : string.IsNullOrEmpty(lastTool) ? state.Description
                             : state.Description + " — " + ShortToolName(lastTool));
            }
            else if (subtype == "task_notification")
            {
                TaskState state;
                if (!_tasks.TryGetValue(taskId, out state)) return;
                // The entry is removed before the Announced check, so foreground tasks are
                // forgotten as well, just without a note.
                _tasks.Remove(taskId);
                if (!state.Announced) return;

                string status = (string)frame["status"];
                string summary = (string)frame["summary"];
                string outputFile = (string)frame["output_file"];
                // Only "failed" is shown as an error. Any status that is not listed is reported as
                // "ended (status)".
                bool failed = status == "failed";
                string outcome = status == "completed" ? "finished"
                               : failed ? "failed"
                               : status == "stopped" ? "was stopped"
                               : "ended (" + status + ")";
                string detail = string.IsNullOrEmpty(summary) ? null : summary;
                if (!string.IsNullOrEmpty(outputFile))
                    detail = (detail == null ? "" : detail + "\n\n") + "Output: " + outputFile;

                Raise(Entry, new TranscriptEntry(failed ? TranscriptKind.Error : TranscriptKind.Note,
                    "Background task " + outcome + ": " + state.Description)
                { Detail = detail });
            }
        }

        /// <summary>
        /// This creates the entry on first sight. A later empty description never overwrites a name
        /// that is already known.
        /// </summary>
        private TaskState Track(string id, string description)
        {
            TaskState state;
            if (!_tasks.TryGetValue(id, out state))
            {
                state = new TaskState();
                _tasks[id] = state;
            }
            if (!string.IsNullOrEmpty(description))
                state.Description = Truncate(description, 120);
            if (string.IsNullOrEmpty(state.Description))
                state.Description = "(unnamed task)";
            return state;
        }

        private void AnnounceBackground(TaskState task)
        {
            // Announced is set before the event is raised, so a subscriber that throws cannot
            // cause a second announcement.
            if (task.Announced) return;
            task.Announced = true;
            Raise(Entry, new TranscriptEntry(TranscriptKind.Note,
                "Running in the background: " + task.Description));
        }

        // One note per change in a server's state, so the conversation records
        // what changed rather than repeating the same status.
        private void PublishMcpServers(JArray servers)
        {
            if (servers == null) return;
            foreach (var item in servers)
            {
                string name = (string)item["name"];
                string status = (string)item["status"];
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(status)) continue;

                string previous;
                // A server not seen before leaves previous as null, so its first status always
                // counts as a change and is logged as "(new)".
                _mcpStatus.TryGetValue(name, out previous);
                // An unchanged status is skipped entirely, so a server that stays "failed" is
                // reported only once.
                if (previous == status) continue;
                _mcpStatus[name] = status;

                BridgeLog.Write("protocol: MCP server '" + name + "' " + (previous ?? "(new)") + " -> " + status);

                if (status == "failed")
                    Raise(Entry, new TranscriptEntry(TranscriptKind.Error,
                        "MCP server '" + name + "' failed to connect, so its tools are unavailable.")
                    { Detail = (string)item["error"] });
                else if (status == "needs-auth")
                    Raise(Entry, new TranscriptEntry(TranscriptKind.Error,
                        "MCP server '" + name + "' needs authentication, so its tools are unavailable until it is signed in."));
                else if (status == "connected" && (previous == "failed" || previous == "needs-auth"))
                    Raise(Entry, new TranscriptEntry(TranscriptKind.Note,
                        "MCP server '" + name + "' is connected again."));
            }
        }

        private void PublishCompaction(JObject frame, bool micro)
        {
            var meta = frame["compact_metadata"] as JObject;
            string trigger = meta == null ? null : (string)meta["trigger"];
            // A missing key gives null and leaves the token counts out of the message. A pre count
            // with no post count shows only the pre count.
            long? preTokens = meta == null ? null : (long?)meta["pre_tokens"];
            long? postTokens = meta == null ? null : (long?)meta["post_tokens"];

            string message = micro ? "Conversation micro-compacted" : "Conversation compacted";
            // The trigger is shown only when it is "auto" or "manual". Other trigger values leave
            // the plain message.
            if (trigger == "auto") message += " automatically";
            else if (trigger == "manual") message += " on request";
            if (preTokens != null)
                message += " — " + Compact(preTokens.Value)
                         + (postTokens == null ? "" : " → " + Compact(postTokens.Value)) + " tokens";
            message += ".";

            //    Shown as a quiet note, so the panel signals that an older
            //    exchange has been let go.
            Raise(Entry, new TranscriptEntry(TranscriptKind.Note, message));
            BridgeLog.Write("protocol: " + message);
        }

        /// <summary>
        /// Examples: 1234567 becomes "1.2m", 45600 becomes "45.6k", 2000 becomes "2k", and 999
        /// stays "999". The output follows the current culture's decimal separator.
        /// </summary>
        private static string Compact(long tokens)
        {
            if (tokens >= 1000000) return (tokens / 1000000.0).ToString("0.0") + "m";
            if (tokens >= 1000) return (tokens / 1000.0).ToString("0.#") + "k";
            return tokens.ToString();
        }

        // The account's remaining rate headroom.
        //
        // The per-window utilization is passed to the gauge so the user can see
        // the account is close to a limit -- nothing automated acts on it.
        // A message the account actually rejected is announced in the
        // conversation; a warning gets one quiet line.
        private void PublishRateLimit(JObject frame)
        {
            var info = frame["rate_limit_info"] as JObject;
            if (info == null) return;

            string status = (string)info["status"];

            // Any failure building the gauge is logged, and processing still continues to the
            // announcement below.
            try
            {
                var windows = info["unifiedWindows"] as JObject;
                var limits = new RateLimitStatus
                {
                    Status = status,
                    IsUsingOverage = (bool?)info["isUsingOverage"] ?? false,
                    OverageStatus = (string)info["overageStatus"],
                    OverageDisabledReason = (string)info["overageDisabledReason"]
                };

                if (windows != null)
                {
                    ReadWindow(windows["five_hour"] as JObject,
                        f => limits.FiveHourFraction = f,
                        r => limits.FiveHourResetsLocal = r);
                    ReadWindow(windows["seven_day"] as JObject,
                        f => limits.SevenDayFraction = f,
                        r => limits.SevenDayResetsLocal = r);
                }

                Raise(RateLimitChanged, limits);
            }
            catch (Exception ex)
            {
                BridgeLog.Write("protocol: could not read rate limits: " + ex.Message);
            }

            // No status, or "allowed", means there is nothing to say in the conversation. The
            // gauge above has already been updated.
            if (string.IsNullOrEmpty(status) || status == "allowed") return;

            if (status != "rejected")
            {
                // A warning means the account is close to a limit; worth one
                // quiet line, not worth interrupting the conversation.
                Raise(Entry, new TranscriptEntry(TranscriptKind.Note, "Rate limit: " + status));
                return;
            }

            string window = DescribeWindow((string)info["rateLimitType"]);
            // A missing or non-positive reset time gives null, and the message then says "it
            // resets" instead of a time.
            DateTime? resetsLocal = LocalFromUnixSeconds((long?)info["resetsAt"]);
            bool onOverage = (bool?)info["isUsingOverage"] ?? false;

            string message = "Usage limit reached"
                + (window == null ? "" : " (" + window + ")")
                + (onOverage
                    ? "; continuing on overage credits."
                    : "; requests stop until " + (resetsLocal != null ? DescribeWhen(resetsLocal.Value) : "it resets") + ".");

            // A rejection covered by overage is shown as a note, because requests continue.
            Raise(Entry, new TranscriptEntry(onOverage ? TranscriptKind.Note : TranscriptKind.Error, message));
        }

        /// <summary>
        /// A window that is missing leaves both values unset. A window missing utilization sets the
        /// fraction to 0, and a missing reset time leaves the reset unset.
        /// </summary>
        private static void ReadWindow(JObject window, Action<double> setFraction, Action<DateTime?> setReset)
        {
            if (window == null) return;
            setFraction((double?)window["utilization"] ?? 0);
            var reset = LocalFromUnixSeconds((long?)window["resetsAt"]);
            if (reset != null) setReset(reset);
        }

        private static DateTime? LocalFromUnixSeconds(long? seconds)
        {
            // Zero, negative or missing seconds all give null rather than 1970.
            if (seconds == null || seconds.Value <= 0) return null;
            var utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds.Value);
            // Converted to local time for display. For example, 1700000000 is 2023-11-14 22:13:20
            // UTC before conversion.
            return utc.ToLocalTime();
        }

        // Compaction replays the conversation to the session as a *user*
        // message. Detected by the session's own "isCompactSummary" flag where
        // present, with a text match as backstop for builds that omit the flag.
        private bool PublishCompactSummary(JObject frame)
        {
            string text = TextOf(frame["message"]?["content"]);
            // An empty or text-free user message is never treated as a summary, whatever the flag
            // says.
            if (string.IsNullOrWhiteSpace(text)) return false;

            bool flagged = (bool?)frame["isCompactSummary"] ?? false;
            // The text match is applied only when the flag is absent or false.
            if (!flagged && !LooksLikeCompactSummary(text)) return false;

            Report("<- compact summary (" + text.Length + " chars)");
            Raise(Entry, new TranscriptEntry(TranscriptKind.Compaction, "Context compaction complete")
            {
                Detail = text.Trim()
            });
            return true;
        }

        private static string DescribeWindow(string rateLimitType)
        {
            switch (rateLimitType)
            {
                case "five_hour": return "five-hour window";
                case "seven_day": return "seven-day window";
                case null:
                case "": return null;
                // Unknown types are still shown. For example, "weekly_opus" becomes "weekly opus
                // limit".
                default: return rateLimitType.Replace('_', ' ') + " limit";
            }
        }

        private static string DescribeWhen(DateTime when)
        {
            // A reset within 12 hours shows as a time only. Anything later also gets the day name.
            // A time already past also counts as under 12 hours.
            return when - DateTime.Now < TimeSpan.FromHours(12)
                ? when.ToString("HH:mm")
                : when.ToString("ddd HH:mm");
        }

        private static string TextOf(JToken content)
        {
            // Accepts either a bare string or an array of blocks. Any other shape gives null.
            if (content == null) return null;
            if (content.Type == JTokenType.String) return (string)content;
            var blocks = content as JArray;
            if (blocks == null) return null;

            var texts = new List<string>();
            foreach (var block in blocks)
            {
                if ((string)block["type"] != "text") continue;
                string t = (string)block["text"];
                if (!string.IsNullOrWhiteSpace(t)) texts.Add(t);
            }
            // Only non-blank text blocks are joined, with a blank line between them. Null means
            // there was no text at all.
            return texts.Count == 0 ? null : string.Join(Environment.NewLine + Environment.NewLine, texts.ToArray());
        }

        /// <summary>
        /// The match is a case-insensitive prefix check after leading whitespace, so an ordinary
        /// message that merely quotes the phrase later on does not match.
        /// </summary>
        internal static bool LooksLikeCompactSummary(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            string head = text.TrimStart();
            return head.StartsWith("This session is being continued from a previous conversation", StringComparison.OrdinalIgnoreCase)
                || head.StartsWith("Your task is to create a detailed summary of the conversation", StringComparison.OrdinalIgnoreCase);
        }

        // Every content block sent by the session, in the order it arrived.
        // An assistant message can interleave text, thinking and tool calls,
        // and the transcript must show them in that order.
        private void PublishContent(JArray content, bool fromUser)
        {
            // A message without a content array publishes nothing.
            if (content == null) return;

            foreach (var block in content)
            {
                string blockType = (string)block["type"];
                switch (blockType)
                {
                    case "text":
                        string text = (string)block["text"];
                        // Blank text blocks are skipped, so empty assistant fragments do not
                        // create transcript rows.
                        if (string.IsNullOrWhiteSpace(text)) break;

                        // The output of a local command arrives as a user
                        // message wearing this envelope. Left as text it would
                        // show the raw markup in the panel.
                        string output;
                        // Only user messages are checked for the envelope. An assistant reply that
                        // starts with the same markup is shown as text.
                        if (fromUser && TryReadLocalCommandOutput(text, out output))
                        {
                            // A command with no output says nothing worth showing.
                            if (string.IsNullOrWhiteSpace(output)) break;
                            // The whole output belongs in the detail area; the
                            // line itself is cut at 200 characters.
                            Raise(Entry, new TranscriptEntry(TranscriptKind.Note, Truncate(output.Trim(), 200))
                            {
                                Detail = output.Trim()
                            });
                            break;
                        }

                        Raise(Entry, new TranscriptEntry(fromUser ? TranscriptKind.User : TranscriptKind.Assistant, text));
                        break;

                    case "thinking":
                        string thinking = (string)block["thinking"];
                        // A thinking block with no text still gets a row, with a placeholder.
                        Raise(Entry, new TranscriptEntry(TranscriptKind.Thinking, thinking ?? "(thinking)"));
                        break;

                    case "tool_use":
                        string toolName = (string)block["name"];
                        // A search for a tool's schema reads as noise next to
                        // the work it then performs.
                        if (string.Equals(toolName, "ToolSearch", StringComparison.Ordinal)) break;

                        string shortName = ShortToolName(toolName);

                        // The request rendered as indented JSON, so the user
                        // can see what was asked. Nothing is cut off -- the
                        // area scrolls.
                        var input = block["input"];
                        Raise(Entry, new TranscriptEntry(TranscriptKind.ToolUse, shortName)
                        {
                            ToolName = shortName,
                            Detail = input == null ? null : input.ToString(Formatting.Indented)
                        });
                        break;

                    case "tool_result":
                        PublishToolResult(block);
                        break;
                }
            }
        }

        // A command a user typed ran, and its output came back as a user
        // message wrapped in a <local-command-...> element.
        //
        // Returns true with the output in place when the text is one of these,
        // and false otherwise.
        private static bool TryReadLocalCommandOutput(string text, out string output)
        {
            output = null;
            string head = text.TrimStart();
            // The prefix check ignores case and leading whitespace.
            if (!head.StartsWith("<local-command-", StringComparison.OrdinalIgnoreCase)) return false;

            // The body starts after the first '>', which closes the opening tag.
            int bodyStart = head.IndexOf('>');
            if (bodyStart < 0) return false;

            int end = head.LastIndexOf("</local-command-", StringComparison.OrdinalIgnoreCase);
            // Without a closing tag after the body, the rest of the text is returned as the
            // output.
            output = end > bodyStart
                ? head.Substring(bodyStart + 1, end - bodyStart - 1)
                : head.Substring(bodyStart + 1);
            return true;
        }

        private void PublishToolResult(JToken block)
        {
            // A missing content field gives "" rather than null.
            var payload = FlattenToolResult(block["content"]);

            // Reference data, not an outcome: a tool search's result is a
            // tool_reference block, and it would leave a "search" row after
            // each tool's own row.
            if (payload != null && payload.IndexOf("\"tool_reference\"", StringComparison.Ordinal) >= 0)
                return;

            bool isError = (bool?)block["is_error"] ?? false;

            // An MCP tool can also report failure from inside a result whose
            // transport succeeded; the bridge's tool_error envelope carries
            // success=false.
            if (!isError && payload != null
                && payload.IndexOf("\"success\":false", StringComparison.Ordinal) >= 0)
            {
                isError = true;
            }

            Raise(Entry, new TranscriptEntry(TranscriptKind.ToolResult, SummariseResult(payload, isError))
            {
                Detail = payload,
                IsFailure = isError
            });
        }

        private void PublishResult(JObject frame)
        {
            // The busy state is cleared before anything else, so it ends even if a later step
            // returns early.
            Raise(BusyChanged, false);

            // A turn that ended without a final message leaves its draft behind.
            EndDraft();

            // The flag is reset here, so only the result directly after an authentication failure
            // is suppressed.
            if (_authenticationFailed)
            {
                _authenticationFailed = false;
                return;
            }

            // Refreshed every turn: it is the session's own record of the current
            // switch.
            if (frame["fast_mode_state"] != null)
                Raise(SessionDescribed, new SessionInfo
                {
                    HasFastMode = true,
                    FastModeState = (string)frame["fast_mode_state"],
                    FastModeDisabledReason = (string)frame["fast_mode_disabled_reason"]
                });

            string subtype = (string)frame["subtype"];
            // A missing subtype is treated the same as success.
            if (subtype != null && subtype != "success")
            {
                string reason = (string)frame["terminal_reason"];
                Raise(Entry, new TranscriptEntry(TranscriptKind.Error,
                    "Turn ended: " + subtype.Replace('_', ' ')
                    + (string.IsNullOrEmpty(reason) || reason == "completed" ? "" : " (" + DescribeTerminalReason(reason) + ")"))
                {
                    // Not shortened: the result text is where the session says
                    // what it tried and why it gave up.
                    Detail = (string)frame["result"] ?? frame.ToString(Formatting.Indented)
                });
                return;
            }

            // An error subtype returned above, so context usage is refreshed only after a
            // successful result.
            int? turns = (int?)frame["num_turns"];
            // This is read as an int. A duration over about 24.8 days of milliseconds would throw
            // out of the handler for this line.
            int? durationMs = (int?)frame["duration_ms"];
            double? cost = (double?)frame["total_cost_usd"];

            // Logged only, not shown beside the duration.
            if (cost != null) BridgeLog.Write("protocol: turn cost $" + cost.Value.ToString("0.0000"));

            // An interrupted turn still ends with a success result; the
            // outcome is carried by terminal_reason instead, and it belongs on
            // the duration line it cut short.
            string stopReason = (string)frame["terminal_reason"];
            // Aborts are shown on the duration line, so they are excluded from the separate note
            // below.
            bool aborted = stopReason == "aborted_streaming" || stopReason == "aborted_tools";

            if (durationMs != null)
                Raise(Entry, new TranscriptEntry(TranscriptKind.TurnEnd,
                    (durationMs.Value / 1000.0).ToString("0.0") + "s" + (aborted ? " · interrupted" : "")));

            // Only reasons other than completed and aborts get their own line, as an error or a
            // note depending on IsFailedTermination.
            if (!string.IsNullOrEmpty(stopReason) && stopReason != "completed" && !aborted)
            {
                bool failed = IsFailedTermination(stopReason);
                Raise(Entry, new TranscriptEntry(failed ? TranscriptKind.Error : TranscriptKind.Note,
                    (failed ? "Turn stopped: " : "Turn ended: ") + DescribeTerminalReason(stopReason) + "."));
            }

            // A missing num_turns is recorded as 0 turns.
            PublishContext(frame, turns == null ? 0 : turns.Value);
        }

        // Whether a turn that ended in this way failed, as opposed to the
        // session declining to carry on, which is a state rather than a fault.
        private static bool IsFailedTermination(string reason)
        {
            // Any reason not listed here, including one the session adds later, counts as a note
            // rather than an error.
            switch (reason)
            {
                case "blocking_limit":
                case "rapid_refill_breaker":
                case "prompt_too_long":
                case "image_error":
                case "model_error":
                case "api_error":
                case "malformed_tool_use_exhausted":
                case "budget_exhausted":
                case "structured_output_retry_exhausted":
                case "tool_deferred_unavailable":
                case "turn_setup_failed":
                    return true;
                default:
                    return false;
            }
        }

        private static string DescribeTerminalReason(string reason)
        {
            switch (reason)
            {
                case "aborted_streaming": return "interrupted while Claude was writing";
                case "aborted_tools": return "interrupted while a tool was running";
                case "max_turns": return "it reached the turn limit";
                case "hook_stopped": return "a hook stopped it";
                case "stop_hook_prevented": return "a stop hook ended it";
                case "tool_deferred": return "a tool call was deferred";
                case "background_requested": return "it was moved to the background";
                case "blocking_limit": return "the conversation is too long to continue";
                case "prompt_too_long": return "the prompt is too long for the model";
                case "image_error": return "an image could not be processed";
                case "model_error": return "the model returned an error";
                case "api_error": return "the API returned an error";
                case "malformed_tool_use_exhausted": return "the model kept producing malformed tool calls";
                case "budget_exhausted": return "the budget ran out";
                case "structured_output_retry_exhausted": return "structured output kept failing validation";
                case "tool_deferred_unavailable": return "a deferred tool was unavailable";
                case "turn_setup_failed": return "the turn could not be set up";
                // Unlisted reasons are still readable: "some_reason" becomes "some reason". reason
                // is never null here, because both callers check for empty first.
                default: return reason.Replace('_', ' ');
            }
        }

        private void PublishAssistantUsage(JObject frame)
        {
            // A message's usage is the most recent reading of how much context
            // the session is now carrying, which is the figure the gauge needs.
            try
            {
                var message = frame["message"] as JObject;
                var usage = message == null ? null : message["usage"] as JObject;
                if (usage == null) return;

                // This context figure is input plus cache-read plus cache-creation tokens. For
                // example, 1200 + 40000 + 800 makes 42000. Output tokens are not counted.
                long used = 0;
                used += (long?)usage["input_tokens"] ?? 0;
                used += (long?)usage["cache_read_input_tokens"] ?? 0;
                used += (long?)usage["cache_creation_input_tokens"] ?? 0;
                // A message with no input counts keeps the previous reading rather than dropping
                // the gauge to zero.
                if (used <= 0) return;

                _contextUsed = used;
                RaiseContext();
            }
            catch (Exception ex)
            {
                BridgeLog.Write("protocol: could not read assistant usage: " + ex.Message);
            }
        }

        private void RaiseContext()
        {
            // Nothing is raised until both a usage figure and a window are known.
            if (_contextUsed <= 0 || _contextWindow <= 0) return;
            Raise(ContextChanged, new ContextUsage
            {
                TokensUsed = _contextUsed,
                ContextWindow = _contextWindow,
                Turns = _turns
            });
        }

        private void PublishContext(JObject frame, int turns)
        {
            try
            {
                _turns = turns;

                long window = 0;
                var usage = frame["modelUsage"] as JObject;
                if (usage != null)
                {
                    foreach (var property in usage.Properties())
                    {
                        long w = (long?)property.Value["contextWindow"] ?? 0;
                        // An exact name match wins and ends the search. Otherwise the largest
                        // window seen is kept. For example, {a:200000, b:1000000} with model "a"
                        // gives 200000.
                        if (_currentModel != null && property.Name == _currentModel)
                        {
                            window = w;
                            break;
                        }
                        if (w > window) window = w;
                    }
                }
                // A result without modelUsage keeps the last known window.
                if (window > 0) _contextWindow = window;

                RaiseContext();
            }
            catch (Exception ex)
            {
                BridgeLog.Write("protocol: could not read context usage: " + ex.Message);
            }
        }

        private static string FlattenToolResult(JToken content)
        {
            if (content == null) return "";
            if (content.Type == JTokenType.String) return (string)content;

            var blocks = content as JArray;
            // An object that is not an array is kept as compact JSON rather than dropped.
            if (blocks == null) return content.ToString(Formatting.None);

            var parts = new List<string>();
            foreach (var block in blocks)
            {
                string text = (string)block["text"];
                // Blocks without text, such as images or tool_reference, are kept as compact JSON,
                // which is what the tool_reference test in PublishToolResult relies on.
                parts.Add(text ?? block.ToString(Formatting.None));
            }
            return string.Join("\n", parts.ToArray());
        }

        // The tool's own reply, condensed to one line. The tools in this bridge
        // hand back structured JSON as text, so pull the part that says what
        // happened rather than measuring how big the answer was.
        private static string SummariseResult(string payload, bool isError)
        {
            if (string.IsNullOrWhiteSpace(payload)) return isError ? "failed" : "done";

            try
            {
                string head = payload.TrimStart();
                // Only payloads that start with '{' are parsed. A failed parse falls through to
                // DescribeText.
                if (head.StartsWith("{", StringComparison.Ordinal))
                {
                    var json = JObject.Parse(head);

                    // The order is error text first, then diagnostic counts, then the success
                    // flag.
                    string error = (string)json["error"];
                    if (!string.IsNullOrEmpty(error)) return Truncate(error, 100);

                    int? errors = (int?)json["errorCount"];
                    int? warnings = (int?)json["warningCount"];
                    if (errors != null || warnings != null)
                        return (errors ?? 0) + " errors, " + (warnings ?? 0) + " warnings";

                    bool? success = (bool?)json["success"];
                    if (success != null) return success.Value ? "ok" : "failed";
                }
            }
            catch { } // not JSON after all -- fall through to the text rule

            return DescribeText(payload);
        }

        private static string DescribeText(string payload)
        {
            string trimmed = payload.Trim();
            if (trimmed.Length == 0) return "done";

            // Counts '\n' characters only. A payload with carriage returns only counts as one
            // line.
            int lines = 1;
            foreach (char c in trimmed) if (c == '\n') lines++;

            return lines > 1
                ? lines + " lines" + (trimmed.Length < 2048 ? "" : " · " + (trimmed.Length / 1024) + " KB")
                : Truncate(trimmed, 80);
        }

        // The tools arrive namespaced ("mcp__vs-claude-mcp__run_build");
        // the panel reads better without the plumbing.
        private static string ShortToolName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "(tool)";
            // This must match the prefix in EditFileTool. The session builds names as mcp__, then
            // the server, then __, then the tool.
            const string prefix = "mcp__vs-claude-mcp__";
            return name.StartsWith(prefix, StringComparison.Ordinal) ? name.Substring(prefix.Length) : name;
        }

        // ---- helpers ----------------------------------------------------

        private static void Raise<T>(Action<T> handler, T value)
        {
            if (handler == null) return;
            try { handler(value); } catch (Exception ex) { BridgeLog.Write("protocol: subscriber threw: " + ex.Message); }
        }

        private static void Raise(Action handler)
        {
            if (handler == null) return;
            try { handler(); } catch (Exception ex) { BridgeLog.Write("protocol: subscriber threw: " + ex.Message); }
        }

        // The session's answer to one of this host's control requests.
        private void HandleControlResponse(JObject frame)
        {
            var response = frame["response"] as JObject;
            if (response == null) return;

            // A missing id gives null. It then matches nothing below, unless initialize has not
            // been sent, in which case _initializeRequestId is null too.
            string id = (string)response["request_id"];

            // The initialize acknowledgement carries the model list and the
            // session's other startup details.
            if (id == _initializeRequestId)
            {
                // On error the prompt stays queued and _initialized stays false, so later prompts
                // are queued as well.
                string status = (string)response["subtype"];
                if (status == "error")
                {
                    Report("<- initialize FAILED: " + (response["error"]?.ToString()));
                    return;
                }
                lock (_promptGate) _initialized = true;
                Report("<- initialize ok -- MCP server 'vs-claude-mcp' is registered.");
                // Commands, account, options and the initial permission mode are published from
                // the same payload, inside PublishModels.
                PublishModels(response["response"] as JObject);

                Raise(RemoteControlOffered, RemoteControlOffer.Parse(response["response"] as JObject));

                // Interlocked.Exchange takes the prompt exactly once, even if SendUserMessage
                // queues one at the same moment.
                var queued = System.Threading.Interlocked.Exchange(ref _queuedUserMessage, null);
                if (queued != null) WriteUserMessage(queued.Text, queued.Attachments);
                return;
            }

            // A rejected setting is worth saying aloud.
            string what;
            // TryRemove runs whatever the outcome, so each settings entry is discarded when its
            // answer arrives, and only refusals are shown.
            if (id != null && _settingsRequests.TryRemove(id, out what)
                && (string)response["subtype"] == "error")
            {
                Raise(Entry, new TranscriptEntry(TranscriptKind.Error,
                    "Could not change " + what + ": " + ((string)response["error"] ?? "the session refused it") + "."));
            }

            // The answer to a switch is carried to the panel, which undoes the
            // chip and says why if it was refused.
            if (id != null && _switchRequests.TryRemove(id, out var answered))
            {
                if ((string)response["subtype"] == "error")
                    answered.Error = (string)response["error"] ?? "the session refused it";
                Raise(SwitchAnswered, answered);
            }

            // Whatever asked for this gets it now.
            if (id != null && _controlAnswers.TryRemove(id, out var answer))
            {
                // Each id is removed before its callback runs, so a callback fires at most once. A
                // callback that throws is logged and does not stop the trace line.
                try { answer(response); }
                catch (Exception ex)
                {
                    BridgeLog.Write("protocol: control answer handler threw: " + ex.Message);
                }
            }
            Report("<- control_response " + (string)response["subtype"] + " for " + id
                   + ((string)response["subtype"] == "error" ? ": " + (string)response["error"] : ""));
        }

        public event Action<ContextUsage> ContextChanged;

        //    The session's own auto-compact snapshot (autocompact_state).
        public event Action<AutoCompactState> AutoCompactChanged;

        public event Action<string> SuggestionOffered;

        public event Action<RateLimitStatus> RateLimitChanged;

        public event Action<List<ModelOption>> ModelsAvailable;

        // The slash commands the session offers.
        public event Action<List<SlashCommand>> CommandsAvailable;

        // Who the session is signed in as.
        public event Action<string> AccountDescribed;
        public event Action AuthenticationFailed;

        public event Action<RemoteControlOffer> RemoteControlOffered;
        public event Action<RemoteControlFrame> RemoteControlReported;

        // ---- model switching --------------------------------------------

        // The session swaps models without restarting, so nothing is lost by
        // doing it mid-conversation.
        public void SetModel(string model)
        {
            if (string.IsNullOrWhiteSpace(model)) return;
            string id = NextRequestId();
            // Registered before sending, so the answer cannot arrive before there is an entry to
            // match it.
            _switchRequests[id] = new SwitchAnswer { IsModel = true, Value = model };
            Send(new JObject
            {
                ["request_id"] = id,
                ["type"] = "control_request",
                ["request"] = new JObject { ["subtype"] = "set_model", ["model"] = model }
            });
            Report("-> set_model " + model);
        }


        // Fires when the session answers a switch, with the error filled in
        // when it refused, so the panel can undo what it showed.
        public event Action<SwitchAnswer> SwitchAnswered;

        // ---- post-turn controls ------------------------------------------

        public void Interrupt()
        {
            // Nothing is registered for this id, so its control_response is only traced.
            Send(new JObject
            {
                ["request_id"] = NextRequestId(),
                ["type"] = "control_request",
                ["request"] = new JObject { ["subtype"] = "interrupt" }
            });
            Report("-> interrupt");
        }

        // Ends the session cleanly: the CLI closes the MCP connection and
        // exits, so its stream closes too.
        public void EndSession()
        {
            // As with Interrupt, the answer is only traced.
            Send(new JObject
            {
                ["request_id"] = NextRequestId(),
                ["type"] = "control_request",
                ["request"] = new JObject { ["subtype"] = "end_session" }
            });
            Report("-> end_session");
        }

        // ---- status bar settings -----------------------------------------

        // Switches how the session handles actions, mid-session.
        public void SetPermissionMode(string mode)
        {
            if (string.IsNullOrWhiteSpace(mode)) return;
            string id = NextRequestId();
            _switchRequests[id] = new SwitchAnswer { IsModel = false, Value = mode };
            Send(new JObject
            {
                ["request_id"] = id,
                ["type"] = "control_request",
                ["request"] = new JObject { ["subtype"] = "set_permission_mode", ["mode"] = mode }
            });
            Report("-> set_permission_mode " + mode);
        }

        // Asks the session for its MCP servers, as it currently sees them.
        public void RequestMcpStatus(Action<List<McpServerState>, string> answer)
        {
            // The callback gets either a list or an error text, never both.
            SendControl(new JObject { ["subtype"] = "mcp_status" }, response =>
            {
                if ((string)response["subtype"] == "error")
                {
                    answer(null, ControlError(response));
                    return;
                }
                answer(McpServerState.Parse(response["response"] as JObject), null);
            });
        }

        // Connects or disconnects a server in this session.
        public void ToggleMcpServer(string name, bool enabled, Action<string> done)
        {
            // done receives null for success, or the error text when the session refused.
            SendControl(new JObject { ["subtype"] = "mcp_toggle", ["serverName"] = name, ["enabled"] = enabled },
                response => done((string)response["subtype"] == "error" ? ControlError(response) : null));
        }

        public void ReconnectMcpServer(string name, Action<string> done)
        {
            SendControl(new JObject { ["subtype"] = "mcp_reconnect", ["serverName"] = name },
                response => done((string)response["subtype"] == "error" ? ControlError(response) : null));
        }

        // Turns remote control of the session on or off. The answer can be an
        // error, which is passed on to the caller.
        public void SetRemoteControl(bool enabled, string name, Action<JObject, string> done)
        {
            var request = new JObject { ["subtype"] = "remote_control", ["enabled"] = enabled };
            // A name is sent only when enabling, and only when one is given.
            if (enabled && !string.IsNullOrEmpty(name)) request["name"] = name;

            SendControl(request, response =>
            {
                if ((string)response["subtype"] == "error")
                {
                    done(null, ControlError(response));
                    return;
                }
                done(response["response"] as JObject, null);
            });
        }

        // Sends a control request whose response is handed to the given
        // callback, matched by request id in HandleControlResponse.
        private void SendControl(JObject request, Action<JObject> answer)
        {
            string id = NextRequestId();
            // Registered before Send, so a fast reply finds the callback in place. A request that
            // is never answered leaves its entry in the dictionary.
            _controlAnswers[id] = answer;
            Send(new JObject { ["request_id"] = id, ["type"] = "control_request", ["request"] = request });
            Report("-> " + request.ToString(Formatting.None));
        }

        private static string ControlError(JObject response)
        {
            var error = response["error"];
            // A missing or null error gives the generic refusal text. Any other token is passed on
            // in its JSON text form.
            return error == null || error.Type == JTokenType.Null
                ? "the session refused it"
                : error.ToString();
        }

        public void SetOutputStyle(string style)
        {
            if (string.IsNullOrWhiteSpace(style)) return;
            ApplySettings(new JObject { ["outputStyle"] = style }, "the output style");
        }

        public void SetFastMode(bool on)
        {
            ApplySettings(new JObject { ["fastMode"] = on }, "fast mode");
        }

        // Written through the session's own settings layer (apply_flag_settings)
        // rather than any re-spawn.
        private void ApplySettings(JObject settings, string what)
        {
            string id = NextRequestId();
            // Holds the wording for a refusal message, for example "Could not change fast mode:
            // ...".
            _settingsRequests[id] = what;
            Send(new JObject
            {
                ["request_id"] = id,
                ["type"] = "control_request",
                ["request"] = new JObject { ["subtype"] = "apply_flag_settings", ["settings"] = settings }
            });
            Report("-> apply_flag_settings " + settings.ToString(Formatting.None));
        }

        private void PublishCommands(JObject payload)
        {
            try
            {
                var commands = payload["commands"] as JArray;
                if (commands == null) return;

                var list = new List<SlashCommand>();
                foreach (var item in commands)
                {
                    string name = (string)item["name"];
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    list.Add(new SlashCommand
                    {
                        Name = name,
                        Description = (string)item["description"],
                        ArgumentHint = (string)item["argumentHint"]
                    });
                }
                // Sorted by name, ignoring case, so the panel's list does not depend on the
                // session's order.
                list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                Report("<- " + list.Count + " slash commands");
                Raise(CommandsAvailable, list);
            }
            catch (Exception ex)
            {
                BridgeLog.Write("protocol: could not read the command list: " + ex.Message);
            }
        }

        // The output styles, agents and fast-mode state the session reports
        // at startup.
        private void PublishSessionOptions(JObject payload)
        {
            try
            {
                var options = new SessionOptions
                {
                    OutputStyle = (string)payload["output_style"],
                    FastModeState = (string)payload["fast_mode_state"],
                    FastModeDisabledReason = (string)payload["fast_mode_disabled_reason"]
                };

                var styles = payload["available_output_styles"] as JArray;
                if (styles != null)
                    foreach (var s in styles)
                    {
                        string name = (string)s;
                        // Blank style names are skipped.
                        if (!string.IsNullOrWhiteSpace(name)) options.OutputStyles.Add(name);
                    }

                // Agents arrive either as bare names or as objects with a
                // description; take both.
                var agents = payload["agents"] as JArray;
                if (agents != null)
                    foreach (var a in agents)
                    {
                        // Anything that is not an object is read as a bare string. A token of any
                        // other type, such as a number, would be converted to text and used as a
                        // name.
                        bool isObject = a.Type == JTokenType.Object;
                        string name = isObject ? (string)a["name"] : (string)a;
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        options.Agents.Add(new AgentOption
                        {
                            Name = name,
                            Description = isObject ? (string)a["description"] : null
                        });
                    }

                Report("<- " + options.Agents.Count + " agents, " + options.OutputStyles.Count
                       + " output styles, fast mode " + (options.FastModeState ?? "not reported"));
                Raise(SessionOptionsAvailable, options);
            }
            catch (Exception ex)
            {
                BridgeLog.Write("protocol: could not read the session options: " + ex.Message);
            }
        }

        // The account object, when present, gives the signed-in address and
        // the subscription behind the conversation.
        private void PublishAccount(JObject payload)
        {
            try
            {
                var account = payload["account"] as JObject;
                if (account == null) return;

                string email = (string)account["email"];
                string subscription = (string)account["subscriptionType"];
                // If neither field is present, no event is raised at all, rather than an empty
                // line.
                if (string.IsNullOrEmpty(email) && string.IsNullOrEmpty(subscription)) return;

                string line = string.IsNullOrEmpty(email) ? subscription
                            : string.IsNullOrEmpty(subscription) ? email
                            : email + " · " + subscription;
                Raise(AccountDescribed, line);
            }
            catch (Exception ex)
            {
                BridgeLog.Write("protocol: could not read the account: " + ex.Message);
            }
        }

        // The initialize acknowledgement lists the models the session will
        // accept; the panel selects from them rather than offering names a
        // given setup might reject outright.
        //
        // The list is read in both plausible forms -- plain strings and option
        // objects -- and the shape is logged when it finds neither.
        private void PublishModels(JObject payload)
        {
            // A null payload skips the permission mode, commands, account, options and models
            // together.
            if (payload == null) return;

            try
            {
                // The keys are logged unconditionally, so the shape of the payload can be checked
                // from the log.
                BridgeLog.Write("protocol: initialize response keys: "
                                + string.Join(", ", payload.Properties().Select(p => p.Name).ToArray()));

                // The permission mode in effect as the session starts.
                string mode = (string)payload["current_permission_mode"];
                if (!string.IsNullOrEmpty(mode))
                    Raise(SessionDescribed, new SessionInfo { PermissionMode = mode });

                PublishCommands(payload);
                PublishAccount(payload);
                PublishSessionOptions(payload);

                var models = payload["models"] as JArray;
                if (models == null) return;

                var options = new List<ModelOption>();
                foreach (var item in models)
                {
                    if (item.Type == JTokenType.String)
                    {
                        // A bare string serves as both the value and the display name.
                        options.Add(new ModelOption { Value = (string)item, DisplayName = (string)item });
                        continue;
                    }

                    string value = (string)item["value"];
                    // Objects without a value are dropped, because the value is what set_model
                    // sends.
                    if (string.IsNullOrEmpty(value)) continue;

                    options.Add(new ModelOption
                    {
                        Value = value,
                        DisplayName = (string)item["displayName"] ?? value,
                        Description = (string)item["description"],
                        ResolvedModel = (string)item["resolvedModel"]
                    });
                }

                // Reaching here means the entries were neither strings nor objects with a value.
                // The first one is logged to show its shape.
                if (options.Count == 0)
                {
                    BridgeLog.Write("protocol: model list present but unparsed; first entry: "
                                    + Truncate(models.First?.ToString(Formatting.None), 400));
                    return;
                }

                Report("<- " + options.Count + " models available");
                Raise(ModelsAvailable, options);
            }
            catch (Exception ex)
            {
                BridgeLog.Write("protocol: could not read the model list: " + ex.Message);
            }
        }

        // ---- inbound requests from the session --------------------------

        private void HandleControlRequest(JObject frame)
        {
            string id = (string)frame["request_id"];
            var request = frame["request"] as JObject;
            // A request without a body gives a null subtype, which then gets an error reply below
            // rather than silence.
            string subtype = (string)request?["subtype"];

            if (subtype == "mcp_message")
            {
                HandleMcpMessage(id, request);
                return;
            }

            if (subtype == "can_use_tool")
            {
                HandlePermissionRequest(id, request);
                return;
            }

            if (subtype == "hook_callback")
            {
                HandleHookCallback(id, request);
                return;
            }

            // Say so rather than leaving the session waiting.
            Report("<- control_request " + subtype + " (not handled)");
            // Every unhandled request gets an error reply, so the session never waits on one.
            SendControlError(id, "Not implemented by this host: " + subtype);
        }

        // The session calls a hook by id and sends the event it was attached to.
        // Every callback is answered first, so the session never waits on it,
        // and judged afterwards.
        private void HandleHookCallback(string requestId, JObject request)
        {
            // The success reply is sent before the id is checked, so unknown callbacks are
            // answered too, and work below cannot delay the session.
            SendControlSuccess(requestId, new JObject());

            string callbackId = (string)request["callback_id"];
            if (callbackId != OpenAfterWriteHook)
            {
                Report("<- hook_callback " + callbackId + " (unknown id; answered and ignored)");
                return;
            }

            var input = request["input"]?["tool_input"] as JObject;
            // Edit tools use file_path and NotebookEdit uses notebook_path. The first non-null one
            // is used.
            string path = input == null ? null : (string)input["file_path"] ?? (string)input["notebook_path"];
            Report("<- hook_callback " + callbackId + " " + (path ?? "(no path in tool_input)"));
            // With no path there is nothing to record or open.
            if (string.IsNullOrEmpty(path)) return;

            // Which lines changed is taken from what the tool did (tool_response)
            // where it says, and from the arguments otherwise.
            RecordEditedLines(
                (string)request["input"]?["tool_name"],
                path,
                input,
                request["input"]?["tool_response"]);

            // The panel opens the file and re-marks its changes the instant the
            // session's write lands.
            Raise(FileWritten, path);
        }

        // What the tool did to the file: the hunks, taken from the result when there is one,
        // otherwise reconstructed from the arguments alone. Recorded so the panel can put a
        // saved-but-uncommitted change in the gutter.
        private static void RecordEditedLines(string toolName, string path, JObject toolInput, JToken toolResponse)
        {
            try
            {
                if (toolName == EditFileTool)
                {
                    // A replacement the bridge could not apply says why; recording it would
                    // paint a change that never happened.
                    string responseText = ResponseText(toolResponse);
                    // The same compact-JSON "success":true text test as in PublishToolResult. Any
                    // other form, or a missing response, records nothing.
                    if (responseText == null || responseText.IndexOf("\"success\":true", StringComparison.Ordinal) < 0)
                        return;

                    // The file as it is on disk after the replacement, with the
                    // replaced and replacing text.
                    ClaudeEdits.RecordReplacement(path, "edit_file",
                        System.IO.File.ReadAllText(path),
                        (string)toolInput?["old_string"],
                        (string)toolInput?["new_string"],
                        (bool?)toolInput?["replace_all"] == true);
                    return;
                }

                var response = toolResponse as JObject;
                if (response == null) return;

                // For a create, the response's content is preferred, with the tool's input as the
                // fallback.
                if ((string)response["type"] == "create")
                {
                    string content = (string)response["content"] ?? (string)toolInput?["content"];
                    ClaudeEdits.RecordCreate(path, toolName,
                        ClaudeEdits.LineCount(content));
                    return;
                }

                var patch = response["structuredPatch"] as JArray;
                // A patch that is missing or empty records nothing.
                if (patch == null || patch.Count == 0) return;

                var hunks = new List<PatchHunk>();
                foreach (var hunk in patch)
                {
                    var lines = new List<string>();
                    var raw = hunk["lines"] as JArray;
                    if (raw != null)
                        foreach (var line in raw) lines.Add((string)line ?? "");

                    hunks.Add(new PatchHunk
                    {
                        OldStart = (int?)hunk["oldStart"] ?? 0,
                        OldLines = (int?)hunk["oldLines"] ?? 0,
                        NewStart = (int?)hunk["newStart"] ?? 0,
                        NewLines = (int?)hunk["newLines"] ?? 0,
                        Lines = lines
                    });
                }
                ClaudeEdits.RecordPatch(path, toolName, hunks);
            }
            catch (Exception ex)
            {
                BridgeLog.Write("protocol: could not record the lines " + toolName + " changed: " + ex.Message);
            }
        }

        // The response as plain text, whichever shape it arrives in: a bare
        // string, content blocks, or an object holding content blocks.
        private static string ResponseText(JToken response)
        {
            if (response == null) return null;
            if (response.Type == JTokenType.String) return (string)response;
            // A JObject without a content array, or with content that is not an array, is returned
            // as compact JSON.
            var blocks = response as JArray ?? (response as JObject)?["content"] as JArray;
            if (blocks == null) return response.ToString(Formatting.None);
            var sb = new StringBuilder();
            // Blocks without text add nothing. Block texts are joined with no separator.
            foreach (var block in blocks) sb.Append((string)block["text"]);
            return sb.ToString();
        }

        private void HandlePermissionRequest(string requestId, JObject request)
        {
            // A missing tool name gets a placeholder, and missing input becomes an empty object,
            // so PermissionRequest always gets values.
            string toolName = (string)request["tool_name"] ?? "(unnamed tool)";
            var toolInput = request["input"] as JObject ?? new JObject();
            string toolUseId = (string)request["tool_use_id"];

            // What the session says it is about to do, which the panel uses
            // instead of the tool name and the raw input.
            string summary = FirstNonEmpty(
                (string)request["description"],
                (string)request["title"],
                (string)request["display_name"]);

            var pending = new PermissionRequest(this, requestId, toolName, toolInput, toolUseId, summary);

            // A question the user is meant to ANSWER arrives through this same door as a
            // permission prompt: the tool's input is the question and its output is the
            // answer. If it parses and someone is listening, the panel shows a form to fill
            // in; otherwise it goes through the ordinary permission path.
            var question = QuestionRequest.TryCreate(pending);
            // A question goes to the form only when it parses and a QuestionAsked subscriber
            // exists. Otherwise it goes to the ordinary prompt below.
            if (question != null && QuestionAsked != null)
            {
                // Stored before the handler runs, so a cancel arriving during the handler still
                // finds it.
                _pendingPermissions[requestId] = pending;
                Report("<- question: " + question.Questions.Count + (question.Questions.Count == 1 ? " question" : " questions"));
                try { QuestionAsked(question); }
                catch (Exception ex)
                {
                    BridgeLog.Write("protocol: question handler threw: " + ex.Message);
                    // If showing the question fails, the request is denied, so the session does
                    // not wait.
                    pending.Deny("The question could not be shown: " + ex.Message);
                }
                return;
            }

            // The delegate is copied once, so the null check and the call use the same subscriber
            // list.
            var handler = PermissionRequested;
            if (handler == null)
            {
                // Nothing can answer. Refuse rather than leaving the session
                // waiting for a response that will never come.
                Report("<- can_use_tool " + toolName + " -- denied, no permission UI attached.");
                // The request is denied without being stored, so a later cancel for this id finds
                // nothing.
                pending.Deny("No permission UI is attached to this session.");
                return;
            }

            // Stored before the handler is called, for the same reason as for questions.
            _pendingPermissions[requestId] = pending;
            Report("<- can_use_tool " + toolName + " " + Truncate(toolInput.ToString(Formatting.None), 160));

            try
            {
                handler(pending);
            }
            catch (Exception ex)
            {
                BridgeLog.Write("protocol: permission handler threw: " + ex.Message);
                pending.Deny("The permission prompt could not be shown: " + ex.Message);
            }
        }

        // The session withdrew a request. Only a still-pending one is given up;
        // anything already answered is left alone.
        private void HandleControlCancel(JObject frame)
        {
            string requestId = (string)frame["request_id"];
            Report("<- control_cancel_request " + requestId);

            PermissionRequest pending;
            // A request that was already answered has already been removed by AnswerPermission, so
            // a late cancel stops here.
            if (requestId == null || !_pendingPermissions.TryRemove(requestId, out pending)) return;

            pending.MarkCancelled();
            try { PermissionCancelled?.Invoke(pending); }
            catch { } // the panel may already have moved on
        }

        // Called from any thread by PermissionRequest: replies to the pending
        // request and records what the user chose.
        internal void AnswerPermission(PermissionRequest request, JObject answer, string narration)
        {
            // Removed first, so a cancel arriving while this write is in flight
            // cannot be matched against an answer already sent.
            PermissionRequest ignored;
            // If the request was cancelled first, the answer is still sent. Only the dictionary
            // entry is guarded.
            _pendingPermissions.TryRemove(request.RequestId, out ignored);

            SendControlSuccess(request.RequestId, answer);
            Report("-> " + narration);
        }

        private static string FirstNonEmpty(params string[] candidates)
        {
            foreach (string candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate)) return candidate;
            }
            return null;
        }

        // SDK-hosted MCP traffic arrives here.
        private void HandleMcpMessage(string requestId, JObject request)
        {
            string serverName = (string)request["server_name"];
            var message = request["message"] as JObject;

            // The only server served in-band is the one named in the initialize request.
            if (serverName != "vs-claude-mcp")
            {
                SendControlError(requestId, "SDK MCP server not found: " + serverName);
                return;
            }

            if (message == null)
            {
                SendControlError(requestId, "mcp_message carried no message.");
                return;
            }

            // VsMcpServer answers notifications with null. The control request
            // still gets a reply, synthesized here, so the session is never
            // left waiting for one.
            _mcpServer.Handle(message, response =>
            {
                // The synthesized reply uses id 0, which answers the control request without
                // matching any JSON-RPC id.
                if (response == null)
                    response = new JObject
                    {
                        ["jsonrpc"] = "2.0",
                        ["result"] = new JObject(),
                        ["id"] = 0
                    };

                SendControlSuccess(requestId, new JObject { ["mcp_response"] = response });
            });
        }

        // ---- outbound ---------------------------------------------------

        private void SendControlSuccess(string requestId, JObject payload)
        {
            Send(new JObject
            {
                ["type"] = "control_response",
                ["response"] = new JObject
                {
                    ["subtype"] = "success",
                    ["request_id"] = requestId,
                    ["response"] = payload
                }
            });
        }

        private void SendControlError(string requestId, string message)
        {
            Send(new JObject
            {
                ["type"] = "control_response",
                ["response"] = new JObject
                {
                    ["subtype"] = "error",
                    ["request_id"] = requestId,
                    ["error"] = message
                }
            });
        }

        /// <summary>
        /// Used only for the trace log. Its output never reaches the transcript.
        /// </summary>
        private static string DescribeConversationFrame(JObject frame, string type)
        {
            switch (type)
            {
                case "system":
                    string subtype = (string)frame["subtype"];
                    if (subtype == "init")
                    {
                        var tools = frame["tools"] as JArray;
                        var servers = frame["mcp_servers"] as JArray;
                        return "system/init -- model=" + frame["model"]
                             + ", tools=" + (tools == null ? "?" : tools.Count.ToString())
                             + ", mcp_servers=" + (servers == null ? "?" : servers.ToString(Formatting.None));
                    }
                    // Task frames are logged whole.
                    if (subtype != null && (subtype.StartsWith("task_", StringComparison.Ordinal)
                                            || subtype == "background_tasks_changed"))
                        return "system/" + subtype + " -- " + Truncate(frame.ToString(Formatting.None), 400);
                    return "system/" + subtype;

                case "assistant":
                    return "assistant: "
                        + SummariseContent(frame["message"]?["content"] as JArray);

                case "user":
                    return "user (echo): "
                        + SummariseContent(frame["message"]?["content"] as JArray);

                case "result":
                    return "result/" + (string)frame["subtype"]
                        + " -- turns=" + frame["num_turns"]
                        + ", cost=$" + frame["total_cost_usd"]
                        + ", reason=" + (frame["terminal_reason"] ?? (JToken)"none")
                        + ", " + Truncate((string)frame["result"] ?? "", 200);

                default:
                    return type + ": " + Truncate(frame.ToString(Formatting.None), 200);
            }
        }

        private static string SummariseContent(JArray content)
        {
            if (content == null) return "(no content)";
            var parts = new List<string>();
            foreach (var block in content)
            {
                string blockType = (string)block["type"];
                switch (blockType)
                {
                    case "text":
                        parts.Add(Truncate((string)block["text"], 200));
                        break;
                    case "tool_use":
                        parts.Add("[tool_use " + block["name"] + " " + Truncate(block["input"]?.ToString(Formatting.None), 120) + "]");
                        break;
                    case "tool_result":
                        var c = block["content"];
                        string cText = c == null ? null : c.ToString(Formatting.None);
                        parts.Add("[tool_result " + Truncate(cText, 160) + "]");
                        break;
                    case "thinking":
                        parts.Add("[thinking]");
                        break;
                    default:
                        parts.Add("[" + blockType + "]");
                        break;
                }
            }
            // Blocks are joined by spaces, so the summary stays on one log line.
            return string.Join(" ", parts);
        }

        // ---- transport --------------------------------------------------

        private void Send(JObject frame)
        {
            // Written as compact JSON, so each frame is exactly one line of the line protocol.
            _session.WriteLine(frame.ToString(Formatting.None));
        }

        private string NextRequestId()
        {
            // For example "vsix-1", "vsix-2". The counter starts at zero, so the first id is
            // vsix-1.
            return "vsix-" + System.Threading.Interlocked.Increment(ref _nextRequestId);
        }

        private void Report(string message)
        {
            BridgeLog.Write("protocol: " + message);
            // A subscriber that throws is ignored, so tracing cannot interrupt protocol handling.
            try { Activity?.Invoke(message); } catch { }
        }

        private static string Truncate(string value, int max)
        {
            // Null becomes "", which is what callers such as Truncate(models.First?...) rely on.
            if (string.IsNullOrEmpty(value)) return "";
            // Newlines are removed before measuring. For example, "a\r\nb" becomes "a b", and a
            // 130-character value with max 120 becomes the first 120 characters plus "...".
            value = value.Replace("\r", "").Replace("\n", " ");
            return value.Length <= max ? value : value.Substring(0, max) + "...";
        }

        public void Dispose()
        {
            // Only the line subscription is undone. Pending requests and callbacks are left as
            // they are.
            _session.LineReceived -= OnLine;
        }
    }
}
