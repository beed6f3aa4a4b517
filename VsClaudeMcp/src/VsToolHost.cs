/*
 * Serves a catalog of Visual Studio tools over MCP and runs them. GetTools turns a hand-written
 * list of anonymous tool definitions into the SDK's Tool objects once and caches them. Call
 * serialises a call's arguments, passes them to Dispatch, and wraps the reply as a JSON text
 * block, adding an image block when the reply names a PNG. Dispatch offers each call to
 * BridgeClient first. When that declines, Dispatch checks the catalog's required arguments and
 * then either refuses an extension-only tool or runs an Execute method. Each Execute method builds
 * a command line, runs a PowerShell script through RunPowerShellScript, and parses its stdout as
 * JSON, turning failures into error objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ModelContextProtocol.Protocol;

namespace VsClaudeMcp;

/// <summary>
/// Owns the tool surface of vs-claude-mcp: the tool catalog, input validation, and
/// dispatch (preferring the in-process VS bridge, falling back to PowerShell scripts).
///
/// Deliberately free of transport concerns -- no stdin/stdout reading, no JSON-RPC framing,
/// no line-ending negotiation. The MCP SDK handles transport.
/// </summary>
internal class VsToolHost
{
    /// <summary>
    /// The cached catalog. It is null until the first GetTools call fills it. After that, every
    /// caller sees the same list instance, MissingArguments included, so the definitions are
    /// serialised and deserialised only once for the life of this host object.
    /// </summary>
    private IList<Tool>? _tools;

    /// <summary>Read options for deserialising the hand-written tool definitions.</summary>
    private static readonly JsonSerializerOptions _toolReadOptions = new() { PropertyNameCaseInsensitive = true };
    // A larger PNG is not attached; the reply keeps only its path.
    private const long MaxInlineImageBytes = 8 * 1024 * 1024;

    /// <summary>
    /// vs_ping's catalog description, held as a constant and referenced from the vs_ping entry in
    /// GetToolDefinitions. Clients receive it as the tool's documentation, so this wording is what
    /// tells a model when vs_ping is worth calling and which fields to read first.
    /// </summary>
    private const string VsPingDescription = "Check, in one call, whether Visual Studio is ready for the other tools. Read `summary` first: it leads with the verdict and names what is wrong -- no solution open, a solution still loading, a modal dialog up, VS's UI thread not answering, the in-process extension not answering. Also returns ready (true/false), solution (open, fullyLoaded, path, projectCount, unloadedProjectCount), debuggerMode (design/break/run), build (state, and failed projects in the last build), modalDialogOpen, uiThreadResponsive, and which path serves the tools (bindingMethod vsix-inproc = the extension; otherwise PowerShell, with `bridge` saying why). Call it at the start of a session, and first whenever tools fail in ways that do not make sense: one call, instead of inferring VS's state from a chain of unrelated failures.";

    /// <summary>
    /// Returns the catalog that the MCP layer advertises and that MissingArguments reads its
    /// required lists from. The first call builds it by round-tripping GetToolDefinitions through
    /// JSON. Later calls return the same cached list without touching the definitions again.
    /// </summary>
    public IList<Tool> GetTools()
    {
        // A non-null cache means the round trip below has already run. Returning early keeps
        // repeated tool listings and the per-call argument checks in MissingArguments from
        // re-serialising every definition.
        if (_tools != null)
            return _tools;

        // Route the hand-written tool catalog through JsonSerializer so the anonymous
        // definitions become the SDK's Tool objects.
        var serializedTools = JsonSerializer.SerializeToElement(GetToolDefinitions(), _jsonOptions);
        // Case-insensitive reading lets the anonymous objects' lower-case names (name,
        // description, inputSchema) bind to Tool's properties whatever casing those use. If the
        // whole payload deserialises to null, an empty list is cached instead. The server would
        // then advertise no tools, and MissingArguments would find nothing required.
        _tools = JsonSerializer.Deserialize<List<Tool>>(serializedTools, _toolReadOptions) ?? new();
        // The cached list is returned directly, so a caller that modified it would change what
        // every later caller, including argument validation, sees.
        return _tools;
    }

    /// <summary>Runs a tool, reporting failures as an error-flagged result rather than throwing.</summary>
    public CallToolResult Call(string toolName, IDictionary<string, JsonElement>? arguments)
    {
        // Everything from serialising the arguments to building the content blocks runs inside
        // this one try. An exception anywhere, Dispatch included, therefore reaches the client as
        // an error-flagged result rather than as a failure of the request itself.
        try
        {
            // A null argument map becomes an empty dictionary, so Dispatch and every Execute
            // method always receive a JSON object. For a call with no arguments that object is {},
            // and its TryGetProperty lookups simply find nothing, so each optional argument takes
            // its default.
            var serializedArguments = JsonSerializer.SerializeToElement(arguments ?? new Dictionary<string, JsonElement>(), _jsonOptions);
            // rawResult is either an anonymous object built in this file or, on the script path,
            // the JsonElement that JsonSerializer.Deserialize<object> produced from a script's
            // output. Both kinds go through the same serialisation below, so the client cannot
            // tell which path answered except from the fields themselves.
            var rawResult = Dispatch(toolName, serializedArguments);

            // Serialising once gives a single JsonElement used three ways: its raw text becomes
            // the text block, it is inspected for imagePath, and it becomes StructuredContent.
            // _jsonOptions drops null-valued properties of anonymous objects. For example,
            // get_server_info's reply omits serverMtimeUtc entirely when the binary is missing
            // rather than sending it as null.
            var serializedResult = JsonSerializer.SerializeToElement(rawResult, _jsonOptions);
            // The text block always carries the full compact JSON, image path included, so a
            // client that ignores image blocks still receives the whole reply.
            var content = new List<ContentBlock> { new TextContentBlock { Text = serializedResult.GetRawText() } };
            // Only a reply that names an existing PNG under the size cap gains a second block. For
            // every other reply AttachedImage returns null, and the content stays a single text
            // block.
            if (AttachedImage(serializedResult) is { } image)
                content.Add(image);

            // StructuredContent is set only when the reply is a JSON object. A script that prints
            // an array or a bare string still reaches the client in full through the text block,
            // but with no structured copy beside it.
            return new CallToolResult
            {
                Content = content,
                StructuredContent = serializedResult.ValueKind == JsonValueKind.Object ? serializedResult : null
            };
        }
        catch (Exception ex)
        {
            // The full exception, stack trace and inner exceptions included, goes to the temp-file
            // log, while the client is shown only its message.
            Log(ex);
            // Only exceptions that escape Dispatch arrive here. Failures that a tool reports
            // itself (a script answering success false, a refusal, an unknown tool) come back as
            // ordinary results without IsError. This one mirrors the tools' own failure shape,
            // success false plus error, and sets IsError as well.
            return new CallToolResult
            {
                IsError = true,
                Content = [new TextContentBlock { Text = JsonSerializer.Serialize(new { success = false, error = ex.Message }, _jsonOptions) }]
            };
        }
    }

    /// <summary>
    /// An image travels in its own protocol block, not inside the JSON. capture_screenshot
    /// puts the PNG's path in its reply's imagePath; this reads the file and attaches it, so
    /// the picture arrives as an image the model can look at rather than a path to go fetch
    /// with another tool. Only PNGs under a size cap, only while the file is still there;
    /// anything else leaves the reply as it was, inside the text block.
    /// </summary>
    internal static ImageContentBlock? AttachedImage(JsonElement payload)
    {
        // Only IOException and UnauthorizedAccessException are handled here. Any other exception
        // type propagates to Call, whose catch turns the whole reply into an error result.
        try
        {
            // The payload must be a JSON object whose imagePath is a string. A reply that is an
            // array, that lacks imagePath, or that holds it as null or a number gets no image, and
            // the reply goes out as text only.
            if (payload.ValueKind != JsonValueKind.Object ||
                !payload.TryGetProperty("imagePath", out var e) || e.ValueKind != JsonValueKind.String)
                return null;

            // GetString on a String element yields the path text, which may be empty. An empty
            // path, or one that no longer names a file on disk, ends the attempt quietly and
            // leaves the path in the text block.
            var path = e.GetString();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            // The extension comparison ignores case, so shot.PNG qualifies. The block is always
            // labelled image/png, and a .jpg file or a path with no extension is left as a path in
            // the text.
            if (!string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase))
                return null;
            // The length is read before the bytes, so an oversized file is never loaded. With the
            // cap at 8 * 1024 * 1024, a file of 8,388,608 bytes is attached and one a byte larger
            // is not.
            if (new FileInfo(path).Length > MaxInlineImageBytes)
                return null;
            // The whole file is read into memory and handed to the SDK's
            // ImageContentBlock.FromBytes with the MIME type given here. The file itself is left
            // where it is.
            return ImageContentBlock.FromBytes(File.ReadAllBytes(path), "image/png");
        }
        // The file can be removed or locked between the check and the read; that costs the
        // image, not the result. The failure is logged.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log(ex);
            return null;
        }
    }

    /// <summary>
    /// Appends one line per exception to vs-claude-mcp.log in the user's temp folder. Each line is
    /// prefixed with the local time in the round-trip O format and the word ERROR. get_server_info
    /// reports the same path as logPath, together with its size.
    /// </summary>
    private static void Log(Exception ex)
    {
        // Any failure to write the log is swallowed. Log is called from inside catch blocks, and
        // an exception thrown here would replace the error that is being reported.
        try
        {
            // AppendAllText creates the file on first use and appends to it afterwards, so the log
            // grows across runs of the server. Exception.ToString contributes the type, message,
            // stack trace and any inner exceptions.
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "vs-claude-mcp.log"),
                $"{DateTime.Now:O} ERROR: {ex}\n");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds the catalog as anonymous objects whose property names become the JSON keys: name,
    /// description, and an inputSchema in JSON Schema form with type, properties and required.
    /// GetTools converts these objects to Tool objects, Dispatch routes on the same names, and
    /// MissingArguments enforces each required array. A tool listed here with no Dispatch case
    /// reaches the fallback's unknown-tool answer, and a Dispatch case with no entry here is never
    /// advertised.
    /// </summary>
    private object[] GetToolDefinitions()
    {
        // GetTools keeps the order of this array. Array.Empty<string>() serialises as [], so a
        // tool with no required arguments passes the required-argument check whatever it is sent.
        return new object[]
        {
            new
            {
                // The name is the key that Dispatch switches on and that BridgeClient receives.
                // Renaming a tool here without renaming its Dispatch case leaves calls to it
                // unrouted on the fallback path. Each description is built by concatenating string
                // literals, so it still reaches the client as one JSON string.
                name = "get_error_list",
                description = "Returns entries from Visual Studio's Error List. With the in-process VS extension this reads the LIVE Error List, so it includes things the MSBuild stdout parse never saw -- live analyzer diagnostics, IntelliSense errors, entries from other tooling -- and reflects the current state rather than whenever run_build last ran. Without the extension it falls back to replaying the last run_build's cached output; the 'source' field says which (errorListTable = the Error List's own table, with error codes; errorListDte = live but without codes; lastBuildCache = replay). On the table path errors[] is exactly what the Error List window shows, so its current filters apply to it -- but the counts (errorCount/warningCount/messageCount/count) are totals INCLUDING entries those filters hide whenever countsIncludeHidden is true, visibleCount is what the window shows, and hiddenByFilters says how many of each severity the filters are hiding. An empty errors[] beside a non-zero hiddenByFilters means the user's view is filtered, not that the list is clean. " +
                               "DEFAULT: errors only -- pass include_warnings=true to also see warnings and messages.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        summary = new { type = "boolean", description = "Return only counts (errorCount/warningCount/count), no errors[]. Use to ask 'did the last build pass?' without paying for the full error list." },
                        include_warnings = new { type = "boolean", description = "Also include warnings and messages in errors[]. Default false (errors only). Does not change the counts." },
                        limit = new { type = "integer", description = "Cap the number of items returned in errors[]. Use to bound response size when there are many errors." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "show_diff",
                description = "Opens Visual Studio's real diff viewer comparing a file's current contents against proposed contents, so a human can read the change in the editor they already use rather than as JSON. " +
                               "DOES NOT CHANGE THE FILE -- showing and applying are separate; apply the change yourself once the user agrees. " +
                               "By DEFAULT it does not wait: it opens the window and returns immediately, so an unattended run never stalls. Pass wait_for_review=true to block until the window is closed, or let the user's 'require review before edits' setting (the gear in the Wheelhouse panel) decide. When it waits, the proposed side is EDITABLE: the user can correct your proposal in place, and reviewedContent returns whatever they left, so apply that rather than your original. Note that closing the window is not by itself approval. " +
                               "REQUIRES the in-process VS extension.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        file_path = new { type = "string", description = "Absolute path to the existing file being changed." },
                        proposed_content = new { type = "string", description = "The FULL proposed text of the file, not a patch or a fragment." },
                        title = new { type = "string", description = "Caption for the diff tab. Defaults to '<filename> (proposed)'." },
                        wait_for_review = new { type = "boolean", description = "Block until the user closes the diff window, then return what they left. Defaults to the user's review toggle, which is off unless they turned it on." }
                    },
                    required = new[] { "file_path", "proposed_content" }
                }
            },
            new
            {
                name = "show_bridge_window",
                description = "Opens the 'Wheelhouse' tool window in Visual Studio, showing whether the in-process bridge is live, recent activity from the event journal, and the user's 'require review before edits' toggle. Useful when the user asks what you are doing in their IDE, or when you want them to turn review on or off. REQUIRES the in-process VS extension.",
                inputSchema = new { type = "object", properties = new { }, required = Array.Empty<string>() }
            },
            new
            {
                name = "capture_screenshot",
                description = "Takes a picture of Visual Studio as the user sees it, theme included, and returns it as an image: the whole IDE by default, one tool window or document by caption (window: 'Wheelhouse', 'Error List', 'Solution Explorer', or part of a file name), window: 'dialog' for a dialog VS is showing, or window: 'app' for the app being debugged -- its frontmost window, which is the dialog it is showing if it shows one ('app:<title text>' picks another; the answer lists them). The app is captured running or paused at a breakpoint, even behind VS; only processes VS is debugging are ever looked at, and a console app is better read with get_output. Use it to check how a UI change actually renders, to see what the user is pointing at, or to read a dialog that is blocking VS or the app. The window is captured even when another application covers it. A hidden window is shown for the picture only if you pass show: true, because that changes the user's layout and leaves it open. The PNG is also saved under %TEMP%\\Wheelhouse\\screenshots (the answer gives the path; the last 30 are kept) and is scaled down to max_width (default 1600). A picture shows whatever is in that window, so take one when looking will actually help. REQUIRES the in-process VS extension.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        window = new { type = "string", description = "What to capture: omit (or 'ide') for the whole IDE, 'dialog' for an open dialog, 'app' or 'app:<title text>' for the app being debugged, otherwise part of a tool window's caption or a document's file name. A failed match lists the windows there are." },
                        show = new { type = "boolean", description = "Bring a hidden tool window or background document into view for the picture. Default false: it changes the user's layout and leaves the window open." },
                        max_width = new { type = "integer", description = "Scale the picture down to at most this many pixels wide. Default 1600, between 200 and 4000." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "wait_for_event",
                description = "Blocks until something happens in Visual Studio, then returns it. Categories: debugger (break/run/design/exception), build (begin/done/per-project), solution (opened/closing/project added or removed), document (saved/opened/closing), errorlist (entries changed). A real event wait, not a poll -- it returns the instant VS raises the event, so waiting costs nothing. Pass nextSeq from a previous call as after_seq to continue where you left off; events that arrived while you were not waiting are still delivered, so nothing is missed BETWEEN calls. Returns only the first matching batch, so loop with after_seq to follow a sequence (e.g. buildBegin then buildDone). " +
                               "LIMITS: nothing is pushed to you -- an event sits in the journal until you ask, so a long-running task needs you to come back and call again. The journal is in VS's memory, bounded to 500 events, and is gone when VS closes. It only starts when the extension loaded, so events from before that are invisible -- in particular the FIRST solutionOpened of a session is usually missed, because the solution opens before the extension autoloads. REQUIRES the in-process VS extension.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        categories = new { type = "string", description = "Comma-separated categories to wait for (e.g. 'build,debugger'). Omit for any." },
                        after_seq = new { type = "integer", description = "Only return events after this sequence number. Use nextSeq from the previous call. Omit to wait for genuinely new events only." },
                        timeout_seconds = new { type = "integer", description = "How long to wait. Default 30, max 300. Returns timedOut=true with no events if nothing happens." },
                        limit = new { type = "integer", description = "Cap events returned. Default 100." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "get_events",
                description = "Returns Visual Studio events that have already happened, without waiting -- use to catch up on what changed while you were doing something else (a build finishing, the solution reloading, an exception being thrown). Instant: it reads a journal the extension has already filled. Same categories as wait_for_event. " +
                               "LIMITS, which matter for what you can conclude from it: the journal lives in VS's memory and is gone when VS closes, so it is recent history and not an audit log; it is bounded to 500 events and errorlist entries coalesce within 500ms, so bursts are collapsed; if your cursor is older than the oldest retained entry the response sets missedEvents=true rather than presenting a gap as complete. It also only covers events since the extension loaded -- anything earlier, typically including the FIRST solutionOpened of a session, was never recorded. An empty result therefore means 'nothing recorded', not 'nothing happened'. REQUIRES the in-process VS extension.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        categories = new { type = "string", description = "Comma-separated categories to include (e.g. 'build,errorlist'). Omit for all." },
                        after_seq = new { type = "integer", description = "Only return events after this sequence number. Omit for everything retained." },
                        limit = new { type = "integer", description = "Cap events returned. Default 100." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "set_error_list_filter",
                description = "Turns Visual Studio's Error List filters on and off. Use when get_error_list returns a 'filterWarning' saying the window is hiding entries you asked for -- the Error List shows a filtered view, and get_error_list deliberately reports what the user is actually looking at rather than silently changing their IDE. This tool makes that change explicit, so prefer telling the user what you are changing and why. Only the flags you pass are touched; the rest of the view is left alone, and the response reports before/after so you can restore it. The call waits for the Error List to actually re-filter before returning, so a get_error_list straight afterwards sees the new set; 'entriesSettled' reports whether that wait completed. REQUIRES the in-process VS extension.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        show_errors = new { type = "boolean", description = "Show entries with severity Error." },
                        show_warnings = new { type = "boolean", description = "Show entries with severity Warning." },
                        show_messages = new { type = "boolean", description = "Show entries with severity Message." },
                        show_build_errors = new { type = "boolean", description = "Show entries whose source is a build." },
                        show_other_errors = new { type = "boolean", description = "Show entries from sources other than a build (live analyzers, IntelliSense, other tooling)." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "get_output",
                description = "Reads a Visual Studio Output window pane as text -- Build, Debug, Tests, or any other pane. REQUIRES the in-process VS extension: Output panes are tool-window-bound and cannot be read from outside devenv.exe, which is why the older guidance told users to wire up file logging (Serilog/NLog/TraceListener) just to let Claude see what their app printed. That workaround is no longer needed. " +
                               "Returns the TAIL by default, since the interesting part of build and debug output is the end. The response lists availablePanes, so call it once with no pane to discover what exists. Note a pane only exists once something has written to it -- an absent Debug pane means nothing has been debugged this session, not that output was lost -- and a pane holds only what VS has buffered, so very old output may already be gone.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        pane = new { type = "string", description = "Pane name, matched case-insensitively as a substring (e.g. 'Debug', 'Build', 'Tests'). Defaults to Build, then the first pane that exists." },
                        tail_lines = new { type = "integer", description = "Return only the last N lines. Default 200. Pass 0 for the whole pane." },
                        limit = new { type = "integer", description = "Hard cap on returned characters, applied after tail_lines. Default 100000." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "get_project_info",
                description = "Information about the open VS solution and its projects. " +
                              "With no arguments: the solution overview (solution file, format, startup projects, and each project's name, path, type GUID and language). " +
                              "With `project` (a name, unique name or project-file path): that project's full model, for SDK-style and old-style projects alike -- the active configuration and the available configurations and platforms; target frameworks; key MSBuild properties as evaluated for the active configuration (TargetFramework(s), OutputType, AssemblyName, RootNamespace, LangVersion, Nullable, OutputPath, TargetPath and more), so conditions and imports are already applied (a multi-targeted project is evaluated for the target framework VS currently has active); project, COM and assembly references (assemblies that come from packages or from the framework itself are counted, not listed); and NuGet packages from NuGet itself, packages.config included -- direct packages with requested and resolved versions, transitive ones counted unless include_transitive is true. Pass `properties` to read any other MSBuild property by name. An ambiguous or unknown project name returns the candidates. The per-project view needs the in-process VS extension; without it only the overview is available.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        project = new { type = "string", description = "Project to describe in full: its name, unique name, or the path to its project file. Omit for the solution overview." },
                        properties = new { type = "array", items = new { type = "string" }, description = "Extra MSBuild property names to evaluate, beyond the default set. A name the project does not define is listed under propertiesNotSet." },
                        include_transitive = new { type = "boolean", description = "Also list transitive NuGet packages (normally only counted). Default false." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "get_debug_variable",
                description = "Evaluate a variable or expression in the current debug context -- a name, or any expression the debugger can evaluate (order.Items.Count, $exception.InnerException). Requires break mode. Pass frame (an index from get_call_stack) to evaluate in a caller's frame instead of the top one; that also moves VS's selected frame, as double-clicking the Call Stack row does (extension only).",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        name = new { type = "string", description = "Variable name or expression." },
                        frame = new { type = "integer", description = "Optional stack frame to evaluate in, as numbered by get_call_stack (0 = top). Extension only." }
                    },
                    required = new[] { "name" }
                }
            },
            new
            {
                name = "run_build",
                description = "Build the solution (or a single project) via Visual Studio's MSBuild. Returns parsed errors with file/line/code/message. " +
                               "DEFAULT response shape is tight: errors only (no warnings) and no MSBuild output tail -- ~5x smaller than the full firehose and what you want 95% of the time. Pass include_warnings / include_output_tail to opt in. The full unfiltered diagnostics are always cached so get_error_list can re-filter without rebuilding. " +
                               "Takes 22-60s per call; if you only changed one file, prefer get_file_diagnostics (scoped to the single project, typically 5-15s).",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        config = new { type = "string", description = "Build configuration (Debug/Release). Default Debug." },
                        project = new { type = "string", description = "Optional: restrict to one project by name. If omitted, builds the whole solution." },
                        summary = new { type = "boolean", description = "Return only counts (errorCount/warningCount/count). Use to check pass/fail without paying for the full error list." },
                        include_warnings = new { type = "boolean", description = "Also include warnings in errors[]. Default false (errors only). Counts always reflect totals." },
                        include_output_tail = new { type = "boolean", description = "Also include the trailing MSBuild output as 'outputTail'. Default false. Use only when parsed errors aren't enough (e.g. the build failed before any compiler ran)." },
                        limit = new { type = "integer", description = "Cap the number of items returned in errors[]. Use to bound response size when there are many errors." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "edit_file",
                description = "Edit a file IN Visual Studio so the change is visible to the user in real time. The edit appears with VS's modified-line indicators, becomes part of VS's undo stack (one Ctrl+Z reverts the whole call), and the file is saved to disk afterward so a follow-up run_build sees it. Use this in PREFERENCE to the built-in Edit tool when VS is running -- and in preference to sed, PowerShell or any script that rewrites the file: VS keeps the file's encoding, BOM and line endings, which an external tool has to guess and often gets wrong. " +
                               "Three ways to say what changes: old_string (exact text, the default); old_string with regex=true; or start_line/end_line to replace, delete or insert whole lines -- the way to remove a large block without quoting all of it. A line-range edit trusts line numbers, so pass start_line_contains (and end_line_contains) with a fragment of those lines: if the file has shifted, the edit is refused, not misplaced. The response to a line-range edit echoes the first and last lines it removed. " +
                               "With the in-process VS extension it runs inside VS: all replacements land as one atomic edit, it works even while VS shows a dialog, and a file it opens does not take keyboard focus (and follows the panel's 'Bring files Claude writes to the front' setting). " +
                               "If this tool returns success:false, fall back to the built-in Edit tool -- except when the response has vsBusy:true or bufferOnly:true. vsBusy means VS is showing a modal dialog (often 'file modified outside the editor, reload?') and refused the edit after retrying for 10s; the file was not changed. bufferOnly means the opposite: the change IS in VS's editor but could not be saved, so the buffer and the disk now differ and writing the file another way would leave whichever is saved last. In both cases ask the user (dismiss the dialog, or save with Ctrl+S) rather than editing the file on disk behind VS's back.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        file_path = new { type = "string", description = "Absolute path to the file to edit. The file must exist." },
                        old_string = new { type = "string", description = "Exact text to find (or a pattern, with regex). Must match a unique location unless replace_all is true. Leave it out for a line-range edit." },
                        new_string = new { type = "string", description = "Replacement text. Empty to delete. With regex, $1 / ${name} insert groups and $$ is a literal dollar." },
                        replace_all = new { type = "boolean", description = "If true, replace every occurrence; otherwise old_string must match exactly once." },
                        regex = new { type = "boolean", description = "Treat old_string as a .NET regular expression. Multiline is on (^ and $ anchor lines), and $ works in CRLF files. Runs under a 2s limit." },
                        start_line = new { type = "integer", description = "Line-range edit: the first line (1-based) to replace with new_string. Lines are whole lines; new_string gets a line break at the end if it lacks one." },
                        end_line = new { type = "integer", description = "Line-range edit: the last line to replace, inclusive. Defaults to start_line. start_line - 1 inserts before start_line without removing anything; start_line = line count + 1 appends." },
                        start_line_contains = new { type = "string", description = "Line-range guard: text that line start_line must contain. If the file has shifted since you read it, the edit is refused and nothing changes. Recommended." },
                        end_line_contains = new { type = "string", description = "Line-range guard: text that line end_line must contain." }
                    },
                    required = new[] { "file_path", "new_string" }
                }
            },
            new
            {
                name = "navigate_to",
                description = "Open a file in Visual Studio and (optionally) position the caret at a specific line/column. Useful for directing the user's attention to a relevant location.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        file_path = new { type = "string", description = "Absolute path to the file. Must exist." },
                        line = new { type = "integer", description = "1-based line number. If omitted or 0, just opens the file without moving the caret." },
                        column = new { type = "integer", description = "1-based column. Defaults to 1." }
                    },
                    required = new[] { "file_path" }
                }
            },
            new
            {
                name = "get_active_document",
                description = "Return information about the document currently focused in Visual Studio: path, language, dirty state, cursor position, containing project. Useful for grounding edits in what the user is currently looking at.",
                inputSchema = new { type = "object", properties = new { }, required = Array.Empty<string>() }
            },
            new
            {
                name = "find_references",
                description = "Find all references to the symbol at file/line/column, resolved semantically by Roslyn across the whole solution. " +
                              "RETURNS THE ACTUAL LIST: each reference gives filePath, line, column, owning project, the source line as a snippet, and whether it is the declaration. This is real semantic analysis, not text search -- overloads, generics and shadowed names resolve correctly. " +
                              "Requires the in-process VS extension; without it this falls back to merely triggering VS's Find All References UI and returns no list. Check the 'source' field to tell which you got ('roslyn' = real results). " +
                              "References in classic ASP.NET MVC views (.cshtml / .vbhtml) are included too. Views compile at runtime and are in no compilation, so the views that mention the name are found by text, opened hidden in VS's Razor editor, and Roslyn decides which mentions really are this symbol; those rows carry inView: true, at the view's own line. The views block says what was searched (viewsMentioningName, viewsOpened, truncated), so no rows can be told apart from not searched. Costs roughly 0.3s per view that mentions the name: include_views=false skips it, view_limit caps it (default 50). " +
                              "References in ASP.NET Core views (generated into the project by the Razor SDK) are reported at their .cshtml / .razor lines too, also with inView: true. " +
                              "The starting position must be in C#, not in a view: use the symbol's declaration or a C# usage.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        file_path = new { type = "string", description = "Absolute path to the file containing the symbol." },
                        line = new { type = "integer", description = "1-based line containing the symbol." },
                        column = new { type = "integer", description = "1-based column on the symbol. Defaults to 1." },
                        include_declaration = new { type = "boolean", description = "Include the symbol's own declaration in the results. Default true." },
                        limit = new { type = "integer", description = "Cap returned references. Declarations sort first, then by file and position, so a limit keeps the most useful rows." },
                        include_views = new { type = "boolean", description = "Also search classic ASP.NET MVC views. Default true." },
                        view_limit = new { type = "integer", description = "At most this many views that mention the name are opened and checked. Default 50." }
                    },
                    required = new[] { "file_path", "line" }
                }
            },
            new
            {
                name = "rename_symbol",
                description = "Rename the symbol at file/line/column across the whole solution, semantically, via Roslyn. " +
                              "This is a real refactor, not find-and-replace: it follows the symbol through overloads, generics, inheritance and partial classes, and will not touch an unrelated identifier that happens to share the name. " +
                              "APPLIES BY DEFAULT and returns every file and line it changed. Every affected file is opened in the VS editor first, so the whole rename lands in one undo transaction and a single Ctrl+Z reverts all of it -- that costs a tab per changed file, which open_files=false suppresses at the price of losing undo for files that were closed. The response's undoHint and filesOpenInEditor confirm what actually happened. Pass preview=true for a dry run that changes nothing. " +
                              "Comments and strings are left alone unless you opt in, since those matches are heuristic. " +
                              "REQUIRES the in-process VS extension -- there is no PowerShell fallback for this tool, so it returns unsupported without it. Symbols declared outside the solution (framework or NuGet types) are refused. " +
                              "References in classic ASP.NET MVC views (.cshtml / .vbhtml) are renamed too: views compile at runtime and are in no project, so the views that reference the symbol are found (by text, then confirmed by Roslyn), opened in VS's Razor editor, and the rename reaches into them through the editor; they are saved, and listed in changes with inView: true at their own lines. The views block says what was searched; view_limit caps how many views are opened (default 50) and its note says when some were not, and include_views=false skips views entirely. " +
                              "Roslyn resolves what conflicts it can but cannot guarantee the result compiles: run get_file_diagnostics on the changed files afterwards. Run compile_views afterwards when views were involved. " +
                              "ASP.NET Core views are NOT renamed: their code is generated from the .cshtml and a rename cannot change generated code, so references there keep the old name; they are listed in aspNetCoreViews with exact line and column, to update with edit_file.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        file_path = new { type = "string", description = "Absolute path to the file containing the symbol." },
                        line = new { type = "integer", description = "1-based line containing the symbol." },
                        column = new { type = "integer", description = "1-based column on the symbol. Defaults to 1." },
                        new_name = new { type = "string", description = "The new identifier." },
                        preview = new { type = "boolean", description = "Dry run: report what would change without changing anything. Default false (the rename is applied)." },
                        rename_in_comments = new { type = "boolean", description = "Also rename matches in comments. Heuristic text matching. Default false." },
                        rename_in_strings = new { type = "boolean", description = "Also rename matches in string literals. Heuristic text matching. Default false." },
                        rename_overloads = new { type = "boolean", description = "Rename all overloads of a method, not just the one at this position. Default false." },
                        rename_file = new { type = "boolean", description = "Also rename the containing file to match, when the symbol is a type. Default false." },
                        save = new { type = "boolean", description = "Save modified open documents to disk afterwards so builds see the change. Default true." },
                        open_files = new { type = "boolean", description = "Open every affected file in the editor before applying, so the whole rename is undoable with one Ctrl+Z. Default true. Set false on a very large rename to avoid opening a tab per file, accepting that edits to files that were closed cannot then be undone." },
                        include_views = new { type = "boolean", description = "Also rename references in classic ASP.NET MVC views. Default true." },
                        view_limit = new { type = "integer", description = "At most this many views that mention the name are opened. Default 50." }
                    },
                    required = new[] { "file_path", "line", "new_name" }
                }
            },
            new
            {
                name = "find_symbol",
                description = "Search this solution's source for a symbol by name -- the semantic replacement for grepping for a type name and reading whatever the text search happened to hit. Returns each match with its kind, containing type or namespace, file, line, column, project and accessibility, so you can go straight to the declaration. " +
                              "Matches on the symbol's OWN name, not the fully-qualified one: default match=contains, or exact / starts_with. SOURCE ONLY -- framework and NuGet symbols are never searched, because there is no file you could open to read them. Results are ranked exact-match first, then prefix, so a limit keeps the rows most likely to be the one you meant. REQUIRES the in-process VS extension (Wheelhouse); there is no PowerShell fallback.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        query = new { type = "string", description = "The name to look for. Compared against the symbol's own name (e.g. 'OrderRepository', 'Save'), not a namespace-qualified path." },
                        match = new { type = "string", description = "How to compare: 'contains' (default), 'exact', or 'starts_with'. All are case-insensitive." },
                        kind = new { type = "string", description = "Restrict to one kind: class, interface, struct, enum, delegate, method, property, field, event, namespace. Or 'type' / 'member' for the broad groups. Omit for everything." },
                        project = new { type = "string", description = "Restrict the search to one project by name. Omit to search the whole solution." },
                        limit = new { type = "integer", description = "Cap the rows returned. Default 50. totalCount always reports how many matched." }
                    },
                    required = new[] { "query" }
                }
            },
            new
            {
                name = "get_symbol_info",
                description = "What Visual Studio shows when you hover a symbol, plus where it is declared: signature, kind, accessibility, static/abstract/virtual/override, XML doc summary and per-parameter docs, return type and parameters for a method, base type and interfaces for a type, and the file/line/column of EVERY declaration -- which makes this go-to-definition as well. " +
                              "Identify the symbol EITHER by position (file_path + line, optionally column) OR by name (symbol). The name form accepts 'Member', 'Type.Member' or a fully-qualified name; if several symbols share it the response lists the candidates with their locations rather than silently picking one. Pass include_members=true on a type to also get its members with signatures and docs. " +
                              "REQUIRES the in-process VS extension (Wheelhouse); there is no PowerShell fallback.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        file_path = new { type = "string", description = "Absolute path to the file containing the symbol. Use with line (and optionally column) to identify it exactly." },
                        line = new { type = "integer", description = "1-based line the symbol appears on. Required when identifying by position." },
                        column = new { type = "integer", description = "1-based column on the symbol. Defaults to 1." },
                        symbol = new { type = "string", description = "Name to look up instead of a position: 'OrderRepository', 'OrderRepository.Save', or fully qualified. Only symbols declared in this solution's source can be found by name." },
                        include_members = new { type = "boolean", description = "When the symbol is a type, also list its members with signatures and doc summaries. Default false." },
                        member_limit = new { type = "integer", description = "Cap the members listed when include_members is on. Default 60." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "find_related_symbols",
                description = "Answers 'what is related to this symbol, and how' across the whole solution, semantically. " +
                              "relation=base_types (a type's base chain and interfaces; for a member, what it overrides or implements), derived_types (subclasses; for an interface, the derived interfaces and the types that implement it), implementations (for an interface or interface member), overrides (for a virtual or abstract member), callers (the call hierarchy inwards, with the line of every call site), callees (what this member itself calls). " +
                              "Every row gives kind, signature, file, line and project; symbols from metadata sort last and carry no location. Identify the symbol by position (file_path + line) or by name (symbol), same as get_symbol_info. When a relation legitimately has no answer the response says so in 'note' rather than returning a bare empty list. " +
                              "REQUIRES the in-process VS extension (Wheelhouse); there is no PowerShell fallback.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        relation = new { type = "string", description = "One of: base_types, derived_types, implementations, overrides, callers, callees." },
                        file_path = new { type = "string", description = "Absolute path to the file containing the symbol. Use with line to identify it exactly." },
                        line = new { type = "integer", description = "1-based line the symbol appears on. Required when identifying by position." },
                        column = new { type = "integer", description = "1-based column on the symbol. Defaults to 1." },
                        symbol = new { type = "string", description = "Name to look up instead of a position: 'OrderRepository', 'OrderRepository.Save', or fully qualified." },
                        limit = new { type = "integer", description = "Cap the rows returned. Default 100. totalCount always reports how many were found." }
                    },
                    required = new[] { "relation" }
                }
            },
            new
            {
                name = "get_semantic_context",
                description = "Read this before editing a method: for one position it returns the ENCLOSING MEMBER -- signature, doc, line range and full source text -- plus the SHAPE of everything that member touches: each type it uses, with that type's members' signatures and doc summaries, and each method, property or field it calls, with the signature and the file and line where it is declared. " +
                              "One call in place of opening the file, then the file holding the parameter's type, then the file holding its base class. Types are ranked by how often the member touches them and capped by max_types, so what survives a cap is what the code leans on most. " +
                              "SOLUTION SOURCE ONLY by default: framework and NuGet symbols are counted in externalSymbolsSkipped rather than listed, since their signatures are not what you were missing (include_external=true overrides that). Private members are listed for the member's own containing type only, because those are the ones actually in scope where you are editing. Works on C# and Visual Basic. " +
                              "REQUIRES the in-process VS extension (Wheelhouse); there is no PowerShell fallback.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        file_path = new { type = "string", description = "Absolute path to the file you are about to edit." },
                        line = new { type = "integer", description = "1-based line anywhere inside the member you care about -- it does not have to be the declaration." },
                        column = new { type = "integer", description = "1-based column. Defaults to 1." },
                        include_source = new { type = "boolean", description = "Include the enclosing member's own source text. Default true. Turn off when you already have the file open and only want the surrounding shapes." },
                        include_external = new { type = "boolean", description = "Also describe types and members that come from metadata (framework, NuGet). Default false, which keeps the response about code you can actually change." },
                        max_types = new { type = "integer", description = "Cap the types described. Default 12, ranked by how often the member touches them." },
                        max_members_per_type = new { type = "integer", description = "Cap the members listed per type. Default 25." },
                        max_source_lines = new { type = "integer", description = "Cap the enclosing member's source text. Default 300 lines; sourceTruncated says whether it was cut." }
                    },
                    required = new[] { "file_path", "line" }
                }
            },
            new
            {
                name = "apply_code_fix",
                description = "Visual Studio's lightbulb, as a tool: the code fixes and refactorings the editor itself would offer at a position, and applying the one you pick. " +
                              "Call it WITHOUT 'fix' to see what is on offer -- you get the diagnostics at that line and a numbered list of fixes with their exact titles. Call it again with 'fix' set to a title (or its index) to apply that one. " +
                              "This is the working replacement for add_missing_usings, which has been dead since VS 18 removed the Edit.ResolveUsings command: ask here at a CS0246 and 'using X;' is one of the offers. " +
                              "DEFAULTS AND THEIR COSTS: compiler diagnostics only, which is milliseconds and covers everything that blocks a build; include_analyzers=true adds the analyzer and style fixes (IDE####) but has to analyse the whole project first, which is seconds. Refactorings (extract method, invert if, introduce local -- the ones offered with no diagnostic present) are off unless include_refactorings=true, and they key off a caret position, so pass 'column' for those. " +
                              "Refactorings have no diagnostic to filter on, so every installed provider must be asked whether it applies: that sweep runs under a time budget (refactoring_budget_ms, default 6000) and the response says how many providers were reached, warning explicitly when the list is incomplete -- a refactoring missing from an incomplete list may simply not have been asked for. " +
                              "Applying opens every affected file first so one Ctrl+Z reverts the whole thing, and the response's undoHint says what actually happened. " +
                              "SCOPE IS THIS POSITION ONLY -- there is no fix-all-in-project or fix-all-in-solution here yet; to fix the same diagnostic in twenty places, call this twenty times. A fix resolves the diagnostic it was offered for, not necessarily every consequence: run get_file_diagnostics afterwards. " +
                              "REQUIRES the in-process VS extension (Wheelhouse); there is no PowerShell fallback.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        file_path = new { type = "string", description = "Absolute path to the file." },
                        line = new { type = "integer", description = "1-based line to look at. Fixes are offered for diagnostics overlapping this line." },
                        column = new { type = "integer", description = "1-based column. Omit to consider the whole line; pass it to narrow to a caret position, which is what refactorings key off." },
                        only_diagnostic = new { type = "string", description = "Only consider this diagnostic (e.g. 'CS0246', 'IDE0005'). Useful when a line has several problems and you mean one of them." },
                        fix = new { type = "string", description = "The title of the fix to apply, exactly as listed, or its index as a string. Omit to list what is offered instead of applying anything." },
                        include_analyzers = new { type = "boolean", description = "Also consider analyzer and style diagnostics (IDE####), which needs the project analysed first -- seconds rather than milliseconds. Default false." },
                        include_refactorings = new { type = "boolean", description = "Also offer refactorings, which need no diagnostic (extract method, invert if, introduce local). Default false. Pass 'column' with this." },
                        dry_run = new { type = "boolean", description = "Compute the fix and report the files and lines it would change without changing anything. Default false." },
                        save = new { type = "boolean", description = "Save modified open documents to disk afterwards so a build sees the change. Default true." },
                        open_files = new { type = "boolean", description = "Open every affected file in the editor before applying, so the whole fix is one Ctrl+Z. Default true." },
                        refactoring_budget_ms = new { type = "integer", description = "How long the refactoring sweep may run, in milliseconds. Default 6000. Refactorings have no diagnostic to filter on, so every installed provider has to be asked whether it applies here; the response reports how many were reached and warns when the list is incomplete." }
                    },
                    required = new[] { "file_path", "line" }
                }
            },
            new
            {
                name = "run_test",
                description = "Runs tests. WITH the in-process VS extension this goes through Visual Studio's own Test Explorer, which is what the user sees: it BUILDS what changed first (no run_build needed, and a stale build cannot silently pass), and every test comes back with its outcome, duration, failure message and stack trace -- the results also land in the Test Explorer window. Pick what to run with 'project' and/or 'test'; with neither, the whole solution. " +
                              "WITHOUT the extension it falls back to vstest.console.exe over the assemblies already under bin\\<Configuration>\\: build first with run_build, or it runs a stale or missing assembly, and the answer carries only the names of the failures. 'source' says which ran (testExplorer or vstestConsole). The first in-process run opens the Test Explorer window, because Visual Studio reports no tests at all until it has been opened once in a session.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        filter = new { type = "string", description = "vstest TestCaseFilter expression (e.g. 'FullyQualifiedName~MyTests.ShouldDoX' or 'TestCategory=Integration'). In process only a SINGLE clause is understood and it is refused rather than approximated: expressions joined with & or | , and negations, need the PowerShell path. Prefer 'test' and 'project'." },
                        project = new { type = "string", description = "Restrict to one project by name. Omit to test all projects in the solution." },
                        test = new { type = "string", description = "Part of a fully qualified test name, e.g. 'MyTests.ShouldDoX' or just 'MyTests' for a class. Matches the fully qualified name; becomes FullyQualifiedName~<value> on the PowerShell path." },
                        configuration = new { type = "string", description = "Build configuration (Debug/Release). Defaults to Debug. Used only by the PowerShell path: in process Test Explorer builds and runs the solution's ACTIVE configuration, which the answer reports." },
                        repeat = new { type = "integer", description = "Run the same selection this many times and report which tests did NOT do the same thing each time. Default 1. This is how a flaky test stops being invisible: run once and a test that fails one time in ten either passes, telling you nothing, or fails and gets re-run until it passes. Use 3 or more, and narrow with project or test first -- each pass is a full run, so this is minutes. The answer gains runs, flakyCount, flakyTests and reliability; success becomes false when anything wavered, because a test that passes sometimes cannot tell you a change is safe. Capped at 10. The timeout applies per pass." },
                        timeout_seconds = new { type = "integer", description = "How long to wait for the run, default 600. In process the run is cancelled when it expires and the answer says so; the PowerShell path uses it as the script timeout. With repeat, this is per pass." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "add_file_to_project",
                description = "Add an existing on-disk file to a project's build. For SDK-style projects, files inside the project directory are auto-included via glob, so this short-circuits as a no-op (response.itemType is INFERRED from extension and itemTypeInferred=true). For legacy projects (VC++, VSIX, older .NET) this calls Project.ProjectItems.AddFromFile and returns the actual ItemType (Compile / Content / EmbeddedResource / None / ...) that VS assigned, so callers can verify e.g. a .cshtml landed as Content rather than None.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        file_path = new { type = "string", description = "Absolute path to the existing file." },
                        project_name = new { type = "string", description = "Project to add to. If omitted and the solution has multiple projects, the tool infers from the file's path; otherwise pass explicitly." }
                    },
                    required = new[] { "file_path" }
                }
            },
            new
            {
                name = "remove_file_from_project",
                description = "Remove a file from a project. For legacy projects: unlists from project XML and (optionally) deletes from disk. For SDK-style projects: the only way to exclude a file is to delete it from disk, so delete_from_disk=true is required for SDK projects.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        file_path = new { type = "string", description = "Absolute path to the file." },
                        project_name = new { type = "string", description = "Project containing the file. If omitted, the tool infers from the solution." },
                        delete_from_disk = new { type = "boolean", description = "If true, also delete the file from disk (required for SDK-style projects)." }
                    },
                    required = new[] { "file_path" }
                }
            },
            new
            {
                name = "format_document",
                description = "Apply VS's code formatter to a file (equivalent to Edit > Advanced > Format Document, Ctrl+K Ctrl+D). Opens the file, runs the formatter, saves to disk.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        file_path = new { type = "string", description = "Absolute path to the file to format." }
                    },
                    required = new[] { "file_path" }
                }
            },
            new
            {
                name = "organize_usings",
                description = "Sort and remove unused using directives in a C# file (Edit.SortUsings + Edit.RemoveUnusedUsings). Saves to disk afterward.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        file_path = new { type = "string", description = "Absolute path to the file." }
                    },
                    required = new[] { "file_path" }
                }
            },
            new
            {
                name = "compare_profiles",
                description = "Compares two sets of profiles -- the same workload before and after a change, each profiled one or more times by run_profile -- and says what moved. Pass the speedscopePath values run_profile reported, as 'before' and 'after'; each takes one path or a list. " +
                              "Methods are compared by SHARE OF THEIR OWN RUN, not milliseconds, because the two sides never run for exactly the same length and every method gains milliseconds when the run is simply longer. The findings that survive noise are structural: a method that APPEARED, one that vanished, one that went from 12% to 41% of the run. Expect inlining to shape those findings -- in an optimised build the JIT folds small methods into their callers, so a newly added helper typically shows as its CALLER growing rather than as a method appearing; the profile describes what ran, not what was written. " +
                              "The wall-clock verdict is deliberately hard to get: with one run a side it is REFUSED outright, because a single run shows no scatter and cannot tell a real change from the machine having a different afternoon, and with more runs it is only given when the gap between the sides exceeds the scatter within them. Read 'verdict' before quoting any percentage. Movements under one percentage point are dropped as noise and counted in belowFloor. REQUIRES the in-process VS extension.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        before = new { type = "array", items = new { type = "string" }, description = "Speedscope paths for the baseline side, one per profiling run. Three runs a side is the point at which a wall-clock verdict becomes possible; one path is accepted but can never produce one." },
                        after = new { type = "array", items = new { type = "string" }, description = "Speedscope paths for the changed side, one per profiling run." },
                        skip_first = new { type = "boolean", description = "Drop the first run on each side as warm-up. The first run of anything is cold -- empty disk cache, nothing jitted -- and measured on a real pair of commits it was about three times the second on BOTH sides, enough scatter to bury a genuine threefold regression under 'inconclusive'. The answer sets firstRunLooksCold when this would be worth trying." },
                        limit = new { type = "integer", description = "How many changes to return, biggest movement first in either direction. Default 20." },
                        include_framework = new { type = "boolean", description = "Include framework and runtime methods among the changes. Default false." }
                    },
                    required = new[] { "before", "after" }
                }
            },
            new
            {
                name = "run_profile",
                description = "Where the time actually goes: runs a CPU profile and returns the methods that cost the most, ranked, with self time and percentage of the run. Two ways to aim it. LAUNCH (default, or pass 'project'): starts the project's built executable under the profiler and profiles it to exit -- so class loading, JIT and globalisation setup are in the numbers, which on a short run can outweigh the work itself. ATTACH ('process_id'): profiles something already running for 'duration_seconds', which is how you measure steady state -- start it, let it warm up, then profile. Framework and runtime methods are left out unless include_framework is true, because the answer to 'what do I change' is almost always the top method you wrote, not the framework method it calls; the response's note names it. The raw trace is left on disk: Visual Studio opens the .nettrace as a flame graph, and the .speedscope.json beside it opens at speedscope.app, so a human can read what a ranked list flattens. Collected by dotnet-trace (install once with 'dotnet tool install -g dotnet-trace'), because Visual Studio's own profiler has no automatable API and writes a format nothing else can read. Profiles CPU time only -- for memory use dotnet-gcdump, and for live counters dotnet-counters. REQUIRES the in-process VS extension; there is no PowerShell fallback.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        project = new { type = "string", description = "Project to launch and profile. Defaults to the solution's startup project. Ignored when process_id or executable is given." },
                        executable = new { type = "string", description = "An explicit built binary to launch and profile, for anything outside the open solution -- a build in a git worktree, so an older commit can be measured without checking it out over what the IDE has open. It runs from its own folder." },
                        process_id = new { type = "integer", description = "Profile this already-running process instead of launching anything. The way to skip startup noise and measure steady state." },
                        duration_seconds = new { type = "integer", description = "How long to profile when attaching. Default 30. When launching, the target decides: this is only an upper bound." },
                        limit = new { type = "integer", description = "How many methods to return, heaviest first. Default 15." },
                        include_framework = new { type = "boolean", description = "Include framework and runtime methods. Default false." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "remove_unused_usings",
                description = "Remove unused using directives from a C# file (Edit.RemoveUnusedUsings). Resolves CS8019-style 'unused using' warnings. Saves to disk afterward.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        file_path = new { type = "string", description = "Absolute path to the file." }
                    },
                    required = new[] { "file_path" }
                }
            },
            new
            {
                name = "get_file_diagnostics",
                description = "Diagnostics for one file. PREFER this over run_build when you only changed one file. With the in-process VS extension this reads the live Roslyn workspace -- no build, no save, answers in milliseconds rather than the 5-15s a scoped MSBuild takes, and it sees unsaved editor state. Without the extension it falls back to a scoped MSBuild; the 'source' field says which ('roslyn' or the MSBuild fallback). " +
                              "DEFAULT is compiler errors for this file only: pass include_warnings=true for warnings, include_all_project_errors=true when this file fails because of an error elsewhere, and include_analyzers=true for full Error List parity (slower -- analyzers are the expensive part). Classic ASP.NET MVC views (.cshtml / .vbhtml) work too, with the extension. Views compile at runtime and belong to no project's compilation, so the view is opened hidden in VS's own Razor editor and checked against the live code, unsaved and unbuilt edits included: Razor syntax errors from Razor's own parser, and C# errors (a removed property, a wrong type, a missing helper) from Roslyn over the view's generated code, at the view's own line and column. Well under a second per view (about 3s for the first while the editor warms up). source is then 'razor-editor', and compiles says whether the view would compile. ASP.NET Core views and Razor components (.cshtml / .razor) work too, without opening anything: they are checked from the project's live compilation and its Razor source generator (source 'razor-generator') -- C# errors and Razor syntax errors (RZxxxx) at the view's own lines, and this view is reported even when another view has a Razor error, which stops dotnet build from reporting the rest. For every view in a project, use compile_views.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        file_path = new { type = "string", description = "Absolute path to the file." },
                        configuration = new { type = "string", description = "Build configuration. Only used by the MSBuild fallback; the Roslyn path reads the active configuration. Defaults to Debug." },
                        include_all_project_errors = new { type = "boolean", description = "Return all diagnostics from the project, not just ones for this file." },
                        include_warnings = new { type = "boolean", description = "Also include warnings. Default false (errors only)." },
                        include_analyzers = new { type = "boolean", description = "Run analyzers too, matching the VS Error List. Slower. Roslyn path only. Default false (compiler diagnostics only)." },
                        limit = new { type = "integer", description = "Cap returned diagnostics. Errors sort before warnings, so a limit keeps the most important rows." }
                    },
                    required = new[] { "file_path" }
                }
            },
            new
            {
                name = "compile_views",
                description = "Check that every view in a web project compiles, without a build. Classic ASP.NET MVC views (.cshtml / .vbhtml): the fast replacement for a precompile (MvcBuildViews, or a publish with PrecompileBeforePublish), which takes minutes and stops at the first Razor parse error anywhere in the site. Each view is opened hidden in VS's Razor editor and checked against the live code, unsaved and unbuilt edits included: Razor syntax errors from Razor's own parser, C# errors from Roslyn, at view lines. About 0.2-0.5s per view after a few seconds' warm-up. " +
                              "Returns compiles (true only when every view was checked and none has errors), counts, and each view with errors and its diagnostics. Views on disk but not in the project are listed in notInProject: a precompile compiles them, this check cannot. Without project, every classic MVC web project in the solution is checked; folder narrows it to a subfolder such as Views/Admin. " +
                              "ASP.NET Core projects (views, Razor Pages and .razor components) are checked too, all at once from the project's live compilation and its Razor source generator, in about a second: C# errors and Razor syntax errors (RZxxxx) at view lines, every view reported even when one has a Razor error (dotnet build stops at the first). Errors elsewhere in a Core project are counted in the note: the views can compile and the build still fail. For a single view, get_file_diagnostics on its path is the same check. Needs the in-process VS extension.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        project = new { type = "string", description = "Web project name, unique name or project-file path. Omit to check every classic MVC web project." },
                        folder = new { type = "string", description = "Only views under this folder, relative to the project, e.g. Views/Admin." },
                        include_warnings = new { type = "boolean", description = "Also report warnings. Default false." },
                        limit = new { type = "integer", description = "Stop after this many views. Default 1000." },
                        timeout_seconds = new { type = "integer", description = "Stop after this long. Default 600." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "set_breakpoint",
                description = "Add a line breakpoint at file_path:line. Optionally conditional via the condition expression. Returns the count of breakpoints added (a single line breakpoint may map to multiple bound breakpoints if there are multiple symbols on that line).",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        file_path = new { type = "string", description = "Absolute path to the source file." },
                        line = new { type = "integer", description = "1-based line number." },
                        condition = new { type = "string", description = "Optional break condition (e.g. 'count > 100')." }
                    },
                    required = new[] { "file_path", "line" }
                }
            },
            new
            {
                name = "clear_breakpoint",
                description = "Remove breakpoint(s) at file_path:line. If line is omitted or 0, removes ALL breakpoints in the file.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        file_path = new { type = "string", description = "Absolute path to the source file." },
                        line = new { type = "integer", description = "1-based line number. Omit to remove all breakpoints in the file." }
                    },
                    required = new[] { "file_path" }
                }
            },
            new
            {
                name = "list_breakpoints",
                description = "List all breakpoints in the current solution with their file, line, condition, and enabled state.",
                inputSchema = new { type = "object", properties = new { }, required = Array.Empty<string>() }
            },
            new
            {
                name = "debug_continue",
                description = "Resume execution after a breakpoint hit. Requires VS to be paused in break mode. Polls briefly for the next state (paused at next break, or running, or terminated).",
                inputSchema = new { type = "object", properties = new { }, required = Array.Empty<string>() }
            },
            new
            {
                name = "debug_step_over",
                description = "Step over the current line. Requires VS paused in break mode.",
                inputSchema = new { type = "object", properties = new { }, required = Array.Empty<string>() }
            },
            new
            {
                name = "debug_step_into",
                description = "Step into the method call on the current line. Requires VS paused in break mode.",
                inputSchema = new { type = "object", properties = new { }, required = Array.Empty<string>() }
            },
            new
            {
                name = "debug_step_out",
                description = "Step out of the current method. Requires VS paused in break mode.",
                inputSchema = new { type = "object", properties = new { }, required = Array.Empty<string>() }
            },
            new
            {
                name = "nuget_install",
                description = "Add a NuGet package to a project. Requires project=<name>. Pass version to pin; omit for the latest stable (or latest prerelease with prerelease=true). " +
                              "With the in-process VS extension this runs through Visual Studio's own NuGet installer -- the same code as the Manage NuGet Packages window -- so it works for packages.config, old-style and COM-bearing projects as well as SDK-style ones, and the response reports installedVersion (and previousVersion on an upgrade) as read back from NuGet afterwards, not merely the version asked for. A package license that requires acceptance may show a prompt in VS. " +
                              "Without the extension it falls back to 'dotnet add package', which only works for SDK-style projects and ignores source and prerelease.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        package = new { type = "string", description = "Package ID (e.g. 'Newtonsoft.Json')." },
                        project = new { type = "string", description = "Project name, unique name or project-file path." },
                        version = new { type = "string", description = "Optional exact version to install." },
                        prerelease = new { type = "boolean", description = "With no version, allow the latest prerelease. Default false. Extension only." },
                        source = new { type = "string", description = "Optional package source name or URL; omit to use all enabled sources. Extension only." }
                    },
                    required = new[] { "package", "project" }
                }
            },
            new
            {
                name = "nuget_remove",
                description = "Remove a NuGet package from a project. Mirror of nuget_install. Requires project=<name>. " +
                              "With the in-process VS extension this runs through Visual Studio's own NuGet uninstaller, so it works for packages.config, old-style and COM-bearing projects too; a package that is not a direct dependency is refused with the list of those that are. " +
                              "Without the extension it falls back to 'dotnet remove package' (SDK-style projects only).",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        package = new { type = "string", description = "Package ID to remove." },
                        project = new { type = "string", description = "Project name, unique name or project-file path." },
                        remove_dependencies = new { type = "boolean", description = "Also remove the package's dependencies when nothing else needs them. Default false. Extension only." }
                    },
                    required = new[] { "package", "project" }
                }
            },
            new
            {
                name = "nuget_restore",
                description = "Restore NuGet packages for the solution (or a single project if project=<name> is given) via 'dotnet restore'.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        project = new { type = "string", description = "Optional project name; omit to restore the whole solution." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "nuget_list",
                description = "List packages in the solution (or a single project) via 'dotnet list package'. Returns parsed JSON with top-level packages and (optionally) outdated info. The dotnet CLI cannot read packages.config projects; for those, get_project_info with project=<name> lists packages from NuGet itself.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        project = new { type = "string", description = "Optional project name; omit to list all projects in the solution." },
                        outdated = new { type = "boolean", description = "If true, include latest-version info for outdated packages." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "ef_add_migration",
                description = "Add an EF Core migration to a Code-First project via 'dotnet ef migrations add'. " +
                              "Code-First only: refuses if the target project contains any *.edmx file, references the EF6 'EntityFramework' package, or contains <COMReference> elements that the dotnet CLI cannot import. In each refusal case the error points to ef_add_migration_pmc as the alternative. " +
                              "Supports cross-project setups via startup_project. Returns the list of generated files (migration .cs, .Designer.cs, ModelSnapshot.cs) so they can be navigated to or built. " +
                              "Requires the global 'dotnet-ef' tool to be installed.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        name = new { type = "string", description = "Migration name (e.g. 'AddApiTokens'). Becomes part of the generated filename '<timestamp>_<name>.cs'." },
                        project = new { type = "string", description = "Solution project name that contains the DbContext / Migrations folder." },
                        startup_project = new { type = "string", description = "Project that hosts the connection string / Program.cs. Defaults to project if omitted." },
                        context = new { type = "string", description = "DbContext type name. Required only when the project contains multiple DbContexts." },
                        output_dir = new { type = "string", description = "Override the migrations folder (relative to project, or absolute). Defaults to 'Migrations'." },
                        configuration = new { type = "string", description = "Build configuration (Debug/Release). Defaults to Debug." },
                        no_build = new { type = "boolean", description = "Pass --no-build to dotnet ef. Use when you've just built the project and want to skip the implicit rebuild." }
                    },
                    required = new[] { "name", "project" }
                }
            },
            new
            {
                name = "ef_add_migration_pmc",
                description = "Add a migration by driving Visual Studio's Package Manager Console (Add-Migration cmdlet). Use this for projects the dotnet CLI cannot compile -- e.g. legacy projects with COM references, or EF6 projects. Code-First only (refuses on *.edmx). " +
                              "With the in-process VS extension the command runs through the console's own service: the tool waits for it to finish and returns what the console printed (output, errorsDetected, errorLines), and success needs BOTH the '<timestamp>_<name>.cs' file on disk AND no errors in the output (verdictMethod 'pmc-output+file-presence'). For EF6, context maps to -ConfigurationTypeName and output_dir is not passed (EF6 sets the folder in its Configuration class). EF6 does not refuse a name that is already taken: it writes <name>1.cs and carries on; that comes back as success: false with a note naming the file, and EF's explanation in warningLines. " +
                              "Without the extension the output does not cross the process boundary, and success falls back to file presence alone: the Migrations folder is snapshotted, the command sent, and new files matching '<timestamp>_<name>.cs' polled for.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        name = new { type = "string", description = "Migration name. Becomes part of the generated filename '<timestamp>_<name>.cs'." },
                        project = new { type = "string", description = "Solution project name that contains the DbContext / Migrations folder." },
                        startup_project = new { type = "string", description = "Project that hosts the connection string. Defaults to project if omitted." },
                        context = new { type = "string", description = "DbContext type name. Required only when the project contains multiple DbContexts." },
                        output_dir = new { type = "string", description = "Override the migrations folder. Maps to PMC's -OutputDir (EF Core) or -MigrationsDirectory (EF6)." },
                        timeout_seconds = new { type = "integer", description = "How long to poll for new files after firing the command. Defaults to 120. Clamped to [5, 600]. PMC first-load can take ~10s on a cold session." }
                    },
                    required = new[] { "name", "project" }
                }
            },
            new
            {
                name = "ef_list_migrations",
                description = "List migrations for an EF Core project via 'dotnet ef migrations list'. Returns each migration's id and whether it's pending (defined in source but not yet applied to the configured database). Same EDMX / EF6 / COMReference gates as ef_add_migration -- COM-bearing projects must use ef_list_migrations_pmc.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        project = new { type = "string", description = "Solution project name that contains the DbContext / Migrations folder." },
                        startup_project = new { type = "string", description = "Project that hosts the connection string. Defaults to project if omitted." },
                        context = new { type = "string", description = "DbContext type name. Required only when the project contains multiple DbContexts." },
                        configuration = new { type = "string", description = "Build configuration (Debug/Release). Defaults to Debug." }
                    },
                    required = new[] { "project" }
                }
            },
            new
            {
                name = "ef_list_migrations_pmc",
                description = "List migrations for a legacy or EF6 project. Enumerates the project's Migrations folder directly (skipping *.Designer.cs and *ModelSnapshot.cs) -- the folder is the source of truth for Code-First migration files, so we don't pay the PMC startup cost or fight tool-window output marshaling. Does not report 'pending' status (would require connecting to the database).",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        project = new { type = "string", description = "Solution project name that contains the Migrations folder." },
                        output_dir = new { type = "string", description = "Override the migrations folder location. Defaults to '<project>/Migrations'." }
                    },
                    required = new[] { "project" }
                }
            },
            new
            {
                name = "get_server_info",
                description = "Return metadata about the running MCP server itself: binary path, modification time, assembly + file versions, scripts directory path and mtime, log file path, process ID, .NET runtime. Use this to verify which build of vs-claude-mcp is currently serving requests -- useful when iterating on the server and wanting to confirm a reconnect picked up the new binary.",
                inputSchema = new { type = "object", properties = new { }, required = Array.Empty<string>() }
            },
            new
            {
                name = "vs_ping",
                description = VsPingDescription,
                inputSchema = new { type = "object", properties = new { }, required = Array.Empty<string>() }
            },
            new
            {
                name = "get_build_info",
                description = "For each project in the open solution (or just the named one), report build freshness: the newest source file mtime, the newest binary (.dll/.exe) mtime under bin/<configuration>/, and a fresh: true|false verdict. When fresh is false, lists up to 20 source files that are newer than the binary (sorted newest-first). Useful before running tests / debugging to confirm the binary matches the source. Scans source files by extension under the project directory, excluding bin/obj/.vs/node_modules.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        project = new { type = "string", description = "Optional project name. Omit to report on every project in the solution." },
                        configuration = new { type = "string", description = "Build configuration to look up binaries under. Defaults to Debug." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "hot_reload",
                description = "Invoke Visual Studio's Hot Reload (Debug.ApplyCodeChanges) to apply pending source edits to the currently-running debuggee without restarting the debug session. Requires an active debug session (break or run mode). Saves all unsaved buffers first so disk and editor state match before the apply. If VS classifies any edit as a 'rude edit' (changes Hot Reload can't apply at runtime, e.g. type signature changes), the call returns success:false with a note. Pair with edit_file -> hot_reload for live in-debugger code patching.",
                inputSchema = new { type = "object", properties = new { }, required = Array.Empty<string>() }
            },
            new
            {
                name = "start_debug",
                description = "Start a debug session via Debug.Start (equivalent to F5). Saves all unsaved buffers, optionally switches the active configuration and/or startup project (PERSISTENT changes to solution state), then fires the command. Polls briefly for debugger mode to transition out of design mode. Returns success:true when the debugger reaches run or break mode; success:false if it stays in design (typically means the build failed).",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        project = new { type = "string", description = "Optional: set the startup project before launching. Persists in solution user state." },
                        configuration = new { type = "string", description = "Optional: activate this solution configuration first. Persists in solution user state." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "set_startup_project",
                description = "Set the solution's startup project WITHOUT launching a debug session. This is a PERSISTENT change to solution user state. Use it to restore the startup project after start_debug switched it, or to point F5 at a project before handing back to the user. Returns the previous and current startup projects so the change is auditable.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        project = new { type = "string", description = "Project name as it appears in the solution (not a path). An unknown name fails with the available names listed." }
                    },
                    required = new[] { "project" }
                }
            },
            new
            {
                name = "stop_debug",
                description = "Stop the active debug session via Debug.StopDebugging (Shift+F5). No-op if no session is active. Polls briefly for the debugger to return to design mode.",
                inputSchema = new { type = "object", properties = new { }, required = Array.Empty<string>() }
            },
            new
            {
                name = "debug_break",
                description = "Pause a running debuggee via Debug.BreakAll (Ctrl+Alt+Break). Requires the debugger to be in run mode. Use to inspect state while the program is executing -- after the break lands, get_locals / get_call_stack / get_debug_variable work as normal.",
                inputSchema = new { type = "object", properties = new { }, required = Array.Empty<string>() }
            },
            new
            {
                name = "get_call_stack",
                description = "Return the call stack of the current thread when the debugger is paused. Each frame includes function name, module, language, and counts of locals/arguments in that frame; frames[0] is where execution is paused. Requires break mode. " +
                              "VS's own Call Stack rows that are not frames (the '[Application execution paused...]' banner after a debug_break, '[Managed to Native Transition]' markers) are excluded from frames and frameCount and listed separately in placeholders; rawFrameCount is the unfiltered row count.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        limit = new { type = "integer", description = "Cap the number of returned frames. Defaults to 100." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "get_locals",
                description = "Return all locals in the current stack frame as a name/type/value list. Companion to get_debug_variable when you want a full inventory rather than probing names one at a time. Requires break mode. Pass frame (an index from get_call_stack) to read a caller's locals; that also moves VS's selected frame (extension only).",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        frame = new { type = "integer", description = "Optional stack frame to read, as numbered by get_call_stack (0 = top). Extension only." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "get_debug_state",
                description = "Instantaneous probe of the debugger's current state: mode (design/break/run), last break reason (Breakpoint / Step / ExceptionThrown / ExceptionNotHandled / UserBreak / etc.), current frame if paused, and the exception object if the break was caused by one. Cheap to call repeatedly. Use to check 'is something interesting happening?' without changing program state.",
                inputSchema = new { type = "object", properties = new { }, required = Array.Empty<string>() }
            },
            new
            {
                name = "wait_for_break",
                description = "Wait for the debugger to reach break mode (breakpoint hit, exception, or a manual debug_break). " +
                              "With the in-process VS extension this is a REAL EVENT WAIT -- it blocks on the debugger's own OnEnterBreakMode and returns the instant it fires, rather than polling. Returns immediately if already in break mode. Also returns early if the debuggee exits (debuggeeExited=true). Without the extension it falls back to the polling implementation; 'waitMethod' says which served the call.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        timeout_seconds = new { type = "integer", description = "How long to wait, in seconds. Clamped to [1, 300]. Defaults to 30." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "pmc_run",
                description = "Run a command in Visual Studio's Package Manager Console and return what it printed: Update-Database, Get-Package, Update-Package, Scaffold-DbContext, Enable-Migrations, or any PowerShell the console accepts. " +
                              "Waits for the command to finish (up to timeout_seconds) and returns output (the last 12000 characters), errorsDetected and errorLines (whatever the console printed as an error: PowerShell error records, and EF's own failures such as 'No migrations configuration type was found', which carry no error record), plus warningLines when it printed warnings. errorDetection says how: 'console-colour' (the console's own error and warning colours, the reliable signal) or 'output-text' (wording patterns, when the colours could not be watched). " +
                              "The console is opened without taking focus if it was closed; its PowerShell host takes a few seconds to load the first time. One command at a time; if the console is already running something (the user's, perhaps) it is refused rather than queued. Commands run in the console's own session, visible in VS, with its Default project unless -ProjectName says otherwise. Needs the in-process VS extension.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        command = new { type = "string", description = "The command line to run, exactly as it would be typed at PM>." },
                        timeout_seconds = new { type = "integer", description = "How long to wait for it to finish. Default 120, clamped to [5, 600]. A command still running at the deadline keeps running in VS." }
                    },
                    required = new[] { "command" }
                }
            },
            new
            {
                name = "project_references",
                description = "Add or remove a reference on a project in the open solution: another project in the solution (reference_project), an assembly (assembly: a DLL path, or a name the project system resolves such as System.Data), or a COM type library (com: its GUID, or the identity get_project_info reports; com_version optional, else the highest registered). " +
                              "Goes through Visual Studio's own reference APIs, so it works for old-style and SDK-style projects alike, and VS's own refusals (a circular project reference, say) come back in its words. The project is saved afterwards, and the answer lists the project and COM references as they now stand; adding one already there, or removing one that is not, reports changed=false. Needs the in-process VS extension. For NuGet packages use nuget_install / nuget_remove.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        project = new { type = "string", description = "The project to change: name, unique name or project-file path." },
                        action = new { type = "string", description = "add or remove." },
                        reference_project = new { type = "string", description = "Another project in the solution to reference." },
                        assembly = new { type = "string", description = "A DLL path, or an assembly name such as System.Data." },
                        com = new { type = "string", description = "A COM type library GUID, e.g. {420B2830-E718-11CF-893D-00A0C9054228}." },
                        com_version = new { type = "string", description = "Type library version such as 1.0. Default: the highest registered on this machine." }
                    },
                    required = new[] { "project", "action" }
                }
            },
            new
            {
                name = "solution_projects",
                description = "Add an existing project file to the open solution (action=add, path, optional solution_folder -- created if missing), or remove a project from it (action=remove, project). Removal takes it out of the solution only: the project's files stay on disk, and the answer warns with referencedBy if other projects still reference it. To create a new project, make it first (for example dotnet new) and then add it. The solution is saved afterwards. Needs the in-process VS extension.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        action = new { type = "string", description = "add or remove." },
                        path = new { type = "string", description = "For add: the project file to add." },
                        solution_folder = new { type = "string", description = "For add: optional solution folder to put it in." },
                        project = new { type = "string", description = "For remove: name, unique name or project-file path." }
                    },
                    required = new[] { "action" }
                }
            },
            new
            {
                name = "debug_threads",
                description = "List the debuggee's threads (id, name, current location, which is current, and any that are frozen) while paused. Pass thread_id to make that thread current, after which get_call_stack, get_locals and get_debug_variable read it -- the Threads window's 'Switch To Thread', and visible in VS. Requires break mode and the in-process VS extension.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        thread_id = new { type = "integer", description = "Optional thread id (from this list) to make current." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "debug_exceptions",
                description = "Exception Settings: which exceptions break the debugger when THROWN (not just when unhandled), and changing that for one type. " +
                              "action=list shows those set to break in the group; action=break makes an exception break at its throw site -- the way to catch one that is thrown and swallowed, or to stop with the stack still intact: set it, run, then wait_for_break; action=clear undoes it. An exception type VS does not list (your own classes) is added. Works in any debug mode; settings persist with the solution's user options, as they do from the Exception Settings window. Needs the in-process VS extension.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        action = new { type = "string", description = "list (default), break or clear." },
                        type = new { type = "string", description = "Full type name for break/clear, e.g. System.InvalidOperationException." },
                        group = new { type = "string", description = "Exception group. Default 'Common Language Runtime Exceptions'; a wrong name returns the list of groups." }
                    },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "debug_to_line",
                description = "Move execution to a line while paused. mode=set_next_statement (default) makes that line the next one to run without running anything in between -- skip code, or go back and re-run it; the line must be in the current method. mode=run_to runs until that line is reached (Run To Cursor) and reports where it stopped. The file is opened and the caret placed on the line, which is visible in VS. Requires break mode and the in-process VS extension. " +
                              "set_next_statement is QUEUED rather than called, because calling it can block for many minutes against a busy debug engine -- so the answer says the command was accepted (queued:true) after Visual Studio confirmed it was available, not that execution has been observed to move; VS reports a late refusal in its own dialog, which vs_ping sees as modalDialogOpen.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        file_path = new { type = "string", description = "Absolute path of the source file." },
                        line = new { type = "integer", description = "1-based line number." },
                        mode = new { type = "string", description = "set_next_statement (default) or run_to." }
                    },
                    required = new[] { "file_path", "line" }
                }
            }
        };
    }

    /// <summary>
    /// Chooses how a call is served and returns the reply object that Call serialises. The bridge
    /// is tried before anything else, so argument validation and every fallback below apply only
    /// when BridgeClient returns neither Handled nor Failed. A Failed outcome's reply is returned
    /// as it stands rather than retried through PowerShell.
    /// </summary>
    private object Dispatch(string toolName, JsonElement toolInput)
    {
        // A running VS is offered the call first, over the bridge: its answer is computed
        // against VS's live state. The rest of this method is the fallback for when there is
        // no VS with the extension loaded.
        if (BridgeClient.TryCall(toolName, toolInput, out var bridged) is
            BridgeClient.Outcome.Handled or BridgeClient.Outcome.Failed)
            return bridged;

        // A call with a required argument missing is refused before it is dispatched. An
        // explicit null counts as absent: HasArgument tests both, because a client sending one
        // explicitly has done exactly what leaving it out does.
        var missing = MissingArguments(toolName, toolInput);
        // Refusals list every missing name at once. Example: find_references called with only
        // column set gives missing = [file_path, line] and the error find_references is missing
        // required arguments 'file_path', 'line'. Nothing was run. The check runs before the
        // switch, so an extension-only tool such as rename_symbol called without new_name reports
        // the missing argument rather than the missing extension.
        if (missing.Count > 0)
            return new
            {
                success = false,
                error = toolName + " is missing required argument" + (missing.Count == 1 ? " " : "s ") +
                        string.Join(", ", missing.Select(a => "'" + a + "'")) + ". Nothing was run.",
                missingArguments = missing
            };

        // Each case is one of three kinds: an Execute method that runs a script, a conditional
        // that refuses only the extension-dependent form of a call (a project, a frame, a classic
        // view), or a fixed refusal. RequiresExtension refusals point to vs_ping. The inline
        // refusals for rename_symbol, show_diff, show_bridge_window, wait_for_event, get_events,
        // set_error_list_filter and get_output point to get_server_info's bridge section instead.
        // Unmatched names fall to the default, whose object carries no unsupported flag.
        return toolName switch
        {
            "get_error_list" => ExecuteGetErrorList(toolInput),
            // With a project this is the per-project model (needs the extension); without one it
            // stays the solution overview the rest of the suite orients on.
            "get_project_info" => HasStringArgument(toolInput, "project")
                ? RequiresExtension("get_project_info with a project",
                    "A project's evaluated properties, references and packages come from Visual Studio's project system and NuGet's service inside devenv.exe. Call it without `project` for the solution overview, or read the project file directly.")
                : ExecuteGetProjectInfo(),
            // A frame is extension-only: VS paints the selected frame's arrow itself, and the
            // caller's locals are a child evaluation against it.
            "get_debug_variable" => HasArgument(toolInput, "frame")
                ? RequiresExtension("get_debug_variable with a frame", "Selecting a stack frame is done inside devenv.exe. Call it without frame to evaluate in the top frame.")
                : ExecuteGetDebugVariable(toolInput),
            "run_build" => ExecuteRunBuild(toolInput),
            "edit_file" => ExecuteEditFile(toolInput),
            "navigate_to" => ExecuteNavigateTo(toolInput),
            "get_active_document" => ExecuteGetActiveDocument(),
            "find_references" => ExecuteFindReferences(toolInput),
            "run_test" => ExecuteRunTest(toolInput),
            "add_file_to_project" => ExecuteAddFileToProject(toolInput),
            "remove_file_from_project" => ExecuteRemoveFileFromProject(toolInput),
            "format_document" => ExecuteEditCommand(toolInput, "Edit.FormatDocument"),
            "organize_usings" => ExecuteEditCommand(toolInput, "Edit.RemoveAndSort"),
            // Removed: the command it drove, Edit.ResolveUsings, no longer exists in VS 18, so
            // every call failed. The answer names the replacement.
            "add_missing_usings" => Refused(
                "add_missing_usings has been removed: the Edit.ResolveUsings command it drove no longer exists in Visual Studio 18, so it failed every call. Use apply_code_fix at the position of the CS0246 -- 'using X;' is one of the fixes it offers -- then apply it by title or index."),
            "remove_unused_usings" => ExecuteEditCommand(toolInput, "Edit.RemoveUnusedUsings"),
            "get_file_diagnostics" => IsViewFile(OptionalString(toolInput, "file_path")) &&
                                          !InCoreRazorProject(OptionalString(toolInput, "file_path"))
                ? RequiresExtension("get_file_diagnostics on a view",
                    "Views compile at runtime, so a build does not check them; they are checked through Visual Studio's own Razor editor inside devenv.exe. " +
                    "Without the extension the only check is a precompile: build the web project with /p:MvcBuildViews=true.")
                : // VS serves the live answer (errors in the open editor, including unsaved edits);
                  // without it the same check runs via PowerShell as a scoped MSBuild.
                  ExecuteGetFileDiagnostics(toolInput),
            "set_breakpoint" => ExecuteSetBreakpoint(toolInput),
            "clear_breakpoint" => ExecuteClearBreakpoint(toolInput),
            "list_breakpoints" => ExecuteListBreakpoints(),
            "debug_continue" => ExecuteDebugCommand("Continue"),
            "debug_step_over" => ExecuteDebugCommand("StepOver"),
            "debug_step_into" => ExecuteDebugCommand("StepInto"),
            "debug_step_out" => ExecuteDebugCommand("StepOut"),
            "nuget_install" => ExecuteNuGet(toolInput, "install"),
            "nuget_remove" => ExecuteNuGet(toolInput, "remove"),
            "nuget_restore" => ExecuteNuGet(toolInput, "restore"),
            "nuget_list" => ExecuteNuGet(toolInput, "list"),
            "ef_add_migration" => ExecuteEfCli(toolInput, "add"),
            "ef_list_migrations" => ExecuteEfCli(toolInput, "list"),
            "ef_add_migration_pmc" => ExecuteEfPmc(toolInput, "add"),
            "ef_list_migrations_pmc" => ExecuteEfPmc(toolInput, "list"),
            "get_server_info" => ExecuteGetServerInfo(),
            "vs_ping" => ExecuteVsPing(),
            "get_build_info" => ExecuteGetBuildInfo(toolInput),
            "hot_reload" => ExecuteHotReload(),
            "start_debug" => ExecuteDebugSession(toolInput, "Start"),
            "stop_debug" => ExecuteDebugSession(toolInput, "Stop"),
            "set_startup_project" => ExecuteSetStartupProject(toolInput),
            "debug_break" => ExecuteDebugCommand("Break"),
            "get_call_stack" => ExecuteGetCallStack(toolInput),
            // The extension has the frames the PowerShell can't: a caller's locals are a child
            // evaluation against the selected frame, and VS paints that selection itself.
            "get_locals" => HasArgument(toolInput, "frame")
                ? RequiresExtension("get_locals with a frame", "Selecting a stack frame is done inside devenv.exe. Call it without frame to read the top frame.")
                : ExecuteGetLocals(),
            "debug_threads" => RequiresExtension("debug_threads", "Listing and switching threads is served by the extension only."),
            // Extension-only: the PowerShell cannot reach the exception groups.
            "debug_exceptions" => RequiresExtension("debug_exceptions", "Exception settings are served by the extension only. The Exception Settings window (Ctrl+Alt+E) does the same by hand."),
            // Extension-only: profiling is driven by the extension, because VS's profiler has no
            // automation API.
            "compare_profiles" => RequiresExtension("compare_profiles", "Comparing profiles is served by the extension, beside the tool that collects them."),
            "run_profile" => RequiresExtension("run_profile", "Profiling needs the extension to find the project's binary and drive the collector."),
            "debug_to_line" => RequiresExtension("debug_to_line", "Set Next Statement and Run To Cursor are served by the extension only."),
            // Extension-only: the whole check is Razor editor sessions against the code model,
            // which nothing outside the process can reach.
            "compile_views" => RequiresExtension("compile_views",
                "Views are checked inside devenv.exe, through Visual Studio's Razor editor and code model. " +
                "Without the extension: an ASP.NET Core project's views are compiled by run_build; a classic ASP.NET MVC project's only compile in a precompile -- build it with /p:MvcBuildViews=true, or publish with PrecompileBeforePublish."),
            "pmc_run" => RequiresExtension("pmc_run",
                "The Package Manager Console and its output live inside devenv.exe. ef_add_migration_pmc can still send an Add-Migration without the extension, but judges it by file presence only."),
            // Extension-only: driving the project system and the solution are inside-process.
            "project_references" => RequiresExtension("project_references",
                "References are changed through Visual Studio's project system inside devenv.exe. For an SDK-style project, 'dotnet add reference' does the project-to-project case."),
            "solution_projects" => RequiresExtension("solution_projects",
                "The solution is changed through Visual Studio inside devenv.exe. 'dotnet sln add/remove' does the same on disk."),
            "get_debug_state" => ExecuteGetDebugState(),
            "wait_for_break" => ExecuteWaitForBreak(toolInput),
            "rename_symbol" => new
            {
                success = false,
                error = "rename_symbol needs the in-process VS extension (Wheelhouse), which is not currently answering. There is no PowerShell fallback for semantic rename. Check get_server_info's 'bridge' section for status.",
                unsupported = true
            },
            // Semantic replacements for grepping. These need Roslyn and are served by the
            // extension only -- there is no honest PowerShell path for "what implements this
            // interface" beyond text search, which is the thing being replaced.
            "find_symbol" => RequiresExtension("find_symbol",
                "Symbol search needs Roslyn, which only exists inside devenv.exe. Fall back to text search for now."),
            "get_symbol_info" => RequiresExtension("get_symbol_info",
                "Symbol information needs Roslyn, which only exists inside devenv.exe."),
            "find_related_symbols" => RequiresExtension("find_related_symbols",
                "Type and call hierarchies need Roslyn, which only exists inside devenv.exe."),
            "get_semantic_context" => RequiresExtension("get_semantic_context",
                "Semantic context needs Roslyn, which only exists inside devenv.exe. Read the file directly for now."),
            "apply_code_fix" => RequiresExtension("apply_code_fix",
                "The fix providers are MEF exports inside devenv.exe; nothing outside it can enumerate or run them. " +
                "The old command-driven tools (organize_usings, format_document) still work without the extension, but they are not the same thing."),
            "show_diff" => new
            {
                success = false,
                error = "show_diff needs the in-process VS extension (Wheelhouse), which is not currently answering. VS's diff viewer cannot be driven from outside devenv.exe. Check get_server_info's 'bridge' section for status.",
                unsupported = true
            },
            "show_bridge_window" => new
            {
                success = false,
                error = "show_bridge_window needs the in-process VS extension (Wheelhouse), which is not currently answering. Check get_server_info's 'bridge' section for status.",
                unsupported = true
            },
            // A picture of VS cannot be taken from outside it: finding and painting a window is
            // the extension's job, and the script cannot do either for another process.
            "capture_screenshot" => RequiresExtension("capture_screenshot",
                "Finding and painting a Visual Studio window is done inside devenv.exe."),
            "wait_for_event" => new
            {
                success = false,
                error = "wait_for_event needs the in-process VS extension (Wheelhouse), which is not currently answering. VS events cannot be subscribed to from outside devenv.exe. Check get_server_info's 'bridge' section for status.",
                unsupported = true
            },
            "get_events" => new
            {
                success = false,
                error = "get_events needs the in-process VS extension (Wheelhouse), which is not currently answering. Check get_server_info's 'bridge' section for status.",
                unsupported = true
            },
            "set_error_list_filter" => new
            {
                success = false,
                error = "set_error_list_filter needs the in-process VS extension (Wheelhouse), which is not currently answering. The Error List window cannot be driven from outside devenv.exe. Check get_server_info's 'bridge' section for status.",
                unsupported = true
            },
            "get_output" => new
            {
                success = false,
                error = "get_output needs the in-process VS extension (Wheelhouse), which is not currently answering. Output panes cannot be read from outside devenv.exe. Without the extension, have the app log to a file and read that instead. Check get_server_info's 'bridge' section for status.",
                unsupported = true
            },
            _ => new
            {
                success = false,
                error = "Unknown tool: " + toolName
            }
        };
    }

    /// <summary>A failure, in the shape every tool uses for one.</summary>
    private static object Refused(string why) =>
        new { success = false, error = why, unsupported = true };

    /// <summary>
    /// A tool that needs the extension, and the extension is not answering. 'why' says what
    /// the caller trades away by that.
    /// </summary>
    private static object RequiresExtension(string toolName, string why) =>
        new
        {
            success = false,
            error = $"{toolName} needs the in-process VS extension (Wheelhouse), which is not currently answering. {why} " +
                    "vs_ping says why the extension is not answering.",
            unsupported = true
        };

    /// <summary>The required arguments of <paramref name="toolName"/>, as the catalog declares them, that the input lacks.</summary>
    private List<string> MissingArguments(string toolName, JsonElement input)
    {
        // The required list is read from the cached catalog rather than written out per tool, so
        // the check and the advertised schema cannot drift apart.
        var missing = new List<string>();
        // The lookup goes through GetTools, so the first validated call of a session may be the
        // one that builds the cache. Names are compared ordinally: Run_Build does not match
        // run_build.
        var tool = GetTools().FirstOrDefault(t => t.Name == toolName);
        // An unknown name yields no missing arguments. Names absent from the catalog, such as
        // add_missing_usings, therefore pass straight to the switch, which answers them itself.
        if (tool == null) return missing;

        // InputSchema is a JsonElement. One that is not an object has no required list to enforce,
        // so the call goes on unchecked.
        if (tool.InputSchema.ValueKind != JsonValueKind.Object) return missing;
        if (!tool.InputSchema.TryGetProperty("required", out var required) || required.ValueKind != JsonValueKind.Array)
            return missing;

        // Each name is tested with HasArgument. A property that is present but null counts as
        // missing, while false, 0 and an empty string count as supplied. A tool that needs a
        // non-blank value must check for it itself, as ExecuteSetStartupProject does.
        foreach (var item in required.EnumerateArray())
        {
            // A null entry in the required array gives a null name and is skipped rather than
            // reported.
            var name = item.GetString();
            if (name != null && !HasArgument(input, name)) missing.Add(name);
        }
        return missing;
    }

    /// <summary>True when the property is present and holds something: null counts as absent.</summary>
    private static bool HasArgument(JsonElement input, string name) => input.ValueKind == JsonValueKind.Object &&
        input.TryGetProperty(name, out var value) &&
        value.ValueKind != JsonValueKind.Null &&
        value.ValueKind != JsonValueKind.Undefined;

    /// <summary>True when the property is a string that is not blank.</summary>
    private static bool HasStringArgument(JsonElement input, string name) =>
        input.ValueKind == JsonValueKind.Object &&
        input.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String &&
        !string.IsNullOrWhiteSpace(value.GetString());

    /// <summary>
    /// Decides whether a view belongs to a project built with the Web, Razor or BlazorWebAssembly
    /// SDK, which the fallback checks through a scoped build; Dispatch refuses the other views. The
    /// search climbs from the file's folder toward the root. The first folder that holds a project
    /// file decides the answer, even when that project uses none of those SDKs.
    /// </summary>
    private static bool InCoreRazorProject(string? path)
    {
        try
        {
            // GetFullPath resolves a relative path against the current directory. A null path
            // becomes empty, GetFullPath throws on it, and the catch turns that into false. At a
            // drive root GetDirectoryName returns null, which makes dir empty and ends the loop.
            var dir = Path.GetDirectoryName(Path.GetFullPath(path ?? "")) ?? "";
            // Example: for C:\Site\Views\Home\Index.cshtml the loop looks in Home, then Views,
            // then Site. If Site holds Site.csproj with Sdk="Microsoft.NET.Sdk.Web", the answer is
            // true. If no folder up to the root holds a project file, the answer is false.
            while (dir.Length > 0)
            {
                // The results of the *.*proj pattern are rechecked with EndsWith, keeping only
                // names that really end in proj, such as csproj or vbproj. When one folder holds
                // several, whichever the enumeration yields first is the one read.
                var csproj = Directory.EnumerateFiles(dir, "*.*proj").FirstOrDefault(f => f.EndsWith("proj", StringComparison.OrdinalIgnoreCase));
                // The regex looks for an Sdk attribute naming Microsoft.NET.Sdk.Web, .Razor or
                // .BlazorWebAssembly, ignoring case and any spaces around the equals sign.
                // Sdk="Microsoft.NET.Sdk" on its own, or a project file with no Sdk attribute,
                // gives false.
                if (csproj != null)
                    return Regex.IsMatch(File.ReadAllText(csproj), "Sdk\\s*=\\s*\"Microsoft\\.NET\\.Sdk\\.(Web|Razor|BlazorWebAssembly)\"", RegexOptions.IgnoreCase);
                // The search climbs only past folders without a project file, so a nested project
                // stops it before any enclosing project is looked at.
                dir = Path.GetDirectoryName(dir) ?? "";
            }
        }
        catch { }
        // Reached when the climb finds no project file, or when reading a folder or file threw.
        // Either way the view is treated as not being in a Core Razor project, and Dispatch
        // refuses it with the extension message.
        return false;
    }

    /// <summary>
    /// Classic and ASP.NET Core views both end in .cshtml, so this test alone cannot tell them
    /// apart, which is why Dispatch pairs it with InCoreRazorProject. A .razor file is not a view
    /// by this test and goes straight to the diagnostics script.
    /// </summary>
    private static bool IsViewFile(string? path) =>
        path != null && (path.EndsWith(".cshtml", StringComparison.OrdinalIgnoreCase) ||
                         path.EndsWith(".vbhtml", StringComparison.OrdinalIgnoreCase));

    /// <summary>A string property, or null if it is absent or not a string.</summary>
    private static string? OptionalString(JsonElement input, string name) =>
        input.ValueKind == JsonValueKind.Object &&
        input.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>An integer property, or null if it is absent or not an integer.</summary>
    private static int? OptionalInt(JsonElement input, string name)
    {
        // Accepts either a JSON number or a numeric string: 45 and "45" both give 45. Values such
        // as 4.5, 3000000000 (beyond Int32) and "abc" give null, which callers treat as not
        // supplied.
        if (input.ValueKind != JsonValueKind.Object || !input.TryGetProperty(name, out var value))
            return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
            return number;
        // int.TryParse reads the string with the current culture and accepts surrounding
        // whitespace and a leading sign, so " -3 " parses to -3. Each caller decides what a
        // negative value means.
        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var parsed))
            return parsed;
        return null;
    }

    /// <summary>
    /// Fallback for get_error_list: returns whatever Get-ErrorList.ps1 reports, under the default
    /// 30-second limit.
    /// </summary>
    private object ExecuteGetErrorList(JsonElement input)
    {
        try
        {
            // Flags are switched on only by the JSON literal true. A string "true", the number 1
            // or an absent property all leave them off.
            var summary = input.TryGetProperty("summary", out var summaryProp) && summaryProp.ValueKind == JsonValueKind.True;
            var includeWarnings = input.TryGetProperty("include_warnings", out var warnProp) && warnProp.ValueKind == JsonValueKind.True;
            // A limit that is not a JSON number is ignored, and zero or a negative number sends no
            // -Limit either, so a limit is forwarded only when it is positive.
            var limit = input.TryGetProperty("limit", out var limitProp) && limitProp.ValueKind == JsonValueKind.Number ? limitProp.GetInt32() : 0;

            var script = GetScriptPath("Get-ErrorList.ps1");
            // Switches are appended with a leading space and the string is trimmed once at the
            // end. With summary true and limit 5, the string " -Summary -Limit 5" is passed as
            // -Summary -Limit 5.
            var args = "";
            if (summary) args += " -Summary";
            if (includeWarnings) args += " -IncludeWarnings";
            if (limit > 0) args += $" -Limit {limit}";
            var output = RunPowerShellScript(script, args.Trim());
            // Deserialize<object> returns a JsonElement holding the script's JSON exactly as
            // printed. Only a script that prints the literal null reaches the fallback object.
            // Output that is not JSON throws and is caught below.
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse error list" };
        }
        catch (Exception ex)
        {
            // The failure object here carries only error, as in the other read-only script tools.
            // The editing and debugging tools also set success = false in theirs.
            return new { error = ex.Message };
        }
    }

    /// <summary>
    /// Fallback for get_project_info when no non-blank project is passed: the solution overview
    /// from Get-ProjectInfo.ps1. The script receives no arguments beyond the -VsProcessId that
    /// RunPowerShellScript may add.
    /// </summary>
    private object ExecuteGetProjectInfo()
    {
        try
        {
            var script = GetScriptPath("Get-ProjectInfo.ps1");
            var output = RunPowerShellScript(script, "");
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse project info" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message };
        }
    }

    /// <summary>
    /// Evaluates in the top frame only, because Dispatch has already refused calls that pass frame.
    /// name is required, and Dispatch has rejected a missing or null one, so GetProperty finds it.
    /// A value that is not a string makes GetString throw, and the catch returns that message.
    /// </summary>
    private object ExecuteGetDebugVariable(JsonElement input)
    {
        try
        {
            var variableName = input.GetProperty("name").GetString() ?? "";
            var script = GetScriptPath("Get-DebugContext.ps1");
            // QuoteForPS leaves an expression such as order.Items.Count bare, while one containing
            // spaces, such as a == b, goes out wrapped in double quotes.
            var args = $"-VariableName {QuoteForPS(variableName)}";
            var output = RunPowerShellScript(script, args);
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse debug context" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message };
        }
    }

    /// <summary>
    /// Fallback for run_build. Every option that the catalog offers for this tool is forwarded to
    /// Invoke-Build.ps1, and the build gets five minutes instead of the default thirty seconds.
    /// </summary>
    private object ExecuteRunBuild(JsonElement input)
    {
        try
        {
            // A missing, non-string, empty or blank config all fall back to Debug. That is why the
            // null-forgiving config! below holds: config is never null at that point.
            var config = input.TryGetProperty("config", out var configProp) && configProp.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(configProp.GetString()) ? configProp.GetString() : "Debug";
            // project is forwarded only when non-empty. Without it the script receives no -Project
            // switch at all.
            var project = input.TryGetProperty("project", out var projectProp) ? projectProp.GetString() : null;
            var summary = input.TryGetProperty("summary", out var summaryProp) && summaryProp.ValueKind == JsonValueKind.True;
            var includeWarnings = input.TryGetProperty("include_warnings", out var warnProp) && warnProp.ValueKind == JsonValueKind.True;
            var includeOutputTail = input.TryGetProperty("include_output_tail", out var tailProp) && tailProp.ValueKind == JsonValueKind.True;
            var limit = input.TryGetProperty("limit", out var limitProp) && limitProp.ValueKind == JsonValueKind.Number ? limitProp.GetInt32() : 0;

            var script = GetScriptPath("Invoke-Build.ps1");
            // Example: config Release with summary true and limit 20 gives -Configuration Release
            // -Summary -Limit 20, before RunPowerShellScript appends the VS process id.
            var scriptArgs = $"-Configuration {QuoteForPS(config!)}";
            if (!string.IsNullOrEmpty(project))
                scriptArgs += $" -Project {QuoteForPS(project)}";
            if (summary) scriptArgs += " -Summary";
            if (includeWarnings) scriptArgs += " -IncludeWarnings";
            if (includeOutputTail) scriptArgs += " -IncludeOutputTail";
            if (limit > 0) scriptArgs += $" -Limit {limit}";

            // 5 minutes, in place of the 30-second default.
            var output = RunPowerShellScript(script, scriptArgs, BuildScriptTimeoutMs);
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse build output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message };
        }
    }

    /// <summary>
    /// Shared by format_document, organize_usings and remove_unused_usings. The tool name only
    /// decides which VS command string reaches Invoke-EditCommand.ps1; organize_usings, for
    /// instance, sends Edit.RemoveAndSort. file_path is required, so GetProperty finds it.
    /// </summary>
    private object ExecuteEditCommand(JsonElement input, string vsCommand)
    {
        try
        {
            var filePath = input.GetProperty("file_path").GetString() ?? "";
            var script = GetScriptPath("Invoke-EditCommand.ps1");
            var args = $"-FilePath {QuoteForPS(filePath)} -Command {QuoteForPS(vsCommand)}";
            var output = RunPowerShellScript(script, args);
            // The parse-failure message names the VS command, so a null reply for format_document
            // reads Failed to parse output for Edit.FormatDocument.
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse output for " + vsCommand };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    /// <summary>
    /// Fallback for edit_file. Free text travels base64-encoded, and numbers and flags travel as
    /// plain switches, all under a two-minute limit.
    /// </summary>
    private object ExecuteEditFile(JsonElement input)
    {
        try
        {
            var filePath = input.GetProperty("file_path").GetString() ?? "";
            // old_string is optional because a line-range edit leaves it out. An absent or
            // non-string value becomes empty and, being empty, is not sent at all.
            var oldString = OptionalString(input, "old_string") ?? "";
            // new_string is required, but an empty string is how a deletion is asked for.
            // HasArgument lets an empty string through, and here it encodes to an empty base64
            // string that is not sent, so the script sees no -NewStringB64.
            var newString = OptionalString(input, "new_string") ?? "";
            // replace_all and regex, like the other flags, are switched on only by the JSON
            // literal true.
            var replaceAll = input.TryGetProperty("replace_all", out var rallProp) && rallProp.ValueKind == JsonValueKind.True;
            var regex = input.TryGetProperty("regex", out var regProp) && regProp.ValueKind == JsonValueKind.True;
            // Base64, because PowerShell and cmd.exe treat quotes, backticks, braces, @, |, &
            // and newlines as syntax. An empty string is simply not passed.
            var oldB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(oldString));
            // Base64 output uses only letters, digits, +, / and =. QuoteForPS never needs to quote
            // these, so the encoded values go on the command line bare. Example: "a b" is UTF-8
            // bytes 61 20 62, which encode as YSBi.
            var newB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(newString));

            var script = GetScriptPath("Edit-File.ps1");
            var args = $"-FilePath {QuoteForPS(filePath)}";
            // Base64 of an empty string is empty, so these length tests are the same as testing
            // the original text for emptiness.
            if (oldB64.Length > 0) args += $" -OldStringB64 {oldB64}";
            if (newB64.Length > 0) args += $" -NewStringB64 {newB64}";
            if (replaceAll) args += " -ReplaceAll";
            if (regex) args += " -Regex";
            // A line-range edit: replace, delete or insert whole lines by number, which is the
            // way to take out a large block without quoting every line of it.
            var startLine = OptionalInt(input, "start_line");
            // Line numbers go through OptionalInt, so both 12 and "12" work. A value it cannot
            // read is dropped rather than sent, and end_line is forwarded independently of
            // start_line.
            if (startLine.HasValue) args += $" -StartLine {startLine.Value}";
            var endLine = OptionalInt(input, "end_line");
            if (endLine.HasValue) args += $" -EndLine {endLine.Value}";
            // The two guard fragments are base64-encoded like old_string. Each is sent only when
            // non-empty, so an empty guard is the same as no guard.
            foreach (var (name, psName) in new[] { ("start_line_contains", "-StartLineContainsB64"), ("end_line_contains", "-EndLineContainsB64") })
            {
                var value = OptionalString(input, name);
                if (!string.IsNullOrEmpty(value))
                    args += $" {psName} {Convert.ToBase64String(Encoding.UTF8.GetBytes(value))}";
            }
            // 2 minutes, allowing for a dialog-retry window inside the script.
            var output = RunPowerShellScript(script, args, EditScriptTimeoutMs);
            // A null parse result gets a message naming the tool. The script's own reply,
            // including success false with vsBusy or bufferOnly, passes through unchanged.
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse edit_file output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    /// <summary>
    /// Fallback for navigate_to. Only file_path is required, and the script always receives a line
    /// and a column.
    /// </summary>
    private object ExecuteNavigateTo(JsonElement input)
    {
        try
        {
            var filePath = input.GetProperty("file_path").GetString() ?? "";
            var line = input.TryGetProperty("line", out var lineProp) && lineProp.ValueKind == JsonValueKind.Number ? lineProp.GetInt32() : 0;
            var column = input.TryGetProperty("column", out var colProp) && colProp.ValueKind == JsonValueKind.Number ? colProp.GetInt32() : 1;
            var script = GetScriptPath("Navigate-To.ps1");
            var args = $"-FilePath {QuoteForPS(filePath)} -Line {line} -Column {column}";
            var output = RunPowerShellScript(script, args);
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse navigate_to output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    private object ExecuteGetActiveDocument()
    {
        try
        {
            var script = GetScriptPath("Get-ActiveDocument.ps1");
            var output = RunPowerShellScript(script, "");
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse get_active_document output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    /// <summary>
    /// Fallback for find_references. file_path and line are required; line must be a JSON number,
    /// because GetInt32 throws on a string and the catch reports that. Only file, line and column
    /// reach the script, so include_declaration, limit and the view options have no effect on this
    /// path.
    /// </summary>
    private object ExecuteFindReferences(JsonElement input)
    {
        try
        {
            var filePath = input.GetProperty("file_path").GetString() ?? "";
            var line = input.GetProperty("line").GetInt32();
            var column = input.TryGetProperty("column", out var colProp) && colProp.ValueKind == JsonValueKind.Number ? colProp.GetInt32() : 1;
            var script = GetScriptPath("Show-References.ps1");
            var args = $"-FilePath {QuoteForPS(filePath)} -Line {line} -Column {column}";
            var output = RunPowerShellScript(script, args);
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse find_references output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    private object ExecuteRunTest(JsonElement input)
    {
        try
        {
            // Absent filter, project and configuration take the defaults shown. An explicit null
            // also reaches them through the ?? fallbacks, because GetString returns null for a
            // JSON null.
            var filter = input.TryGetProperty("filter", out var filterProp) ? filterProp.GetString() ?? "" : "";
            var project = input.TryGetProperty("project", out var projectProp) ? projectProp.GetString() ?? "" : "";
            var configuration = input.TryGetProperty("configuration", out var configProp) ? configProp.GetString() ?? "Debug" : "Debug";
            var test = OptionalString(input, "test");
            if (!string.IsNullOrEmpty(test))
            {
                // test becomes a single FullyQualifiedName~ clause joined onto any filter with &.
                // Filter TestCategory=Integration with test MyTests gives
                // TestCategory=Integration&FullyQualifiedName~MyTests, and test alone gives
                // FullyQualifiedName~MyTests.
                var clause = "FullyQualifiedName~" + test;
                filter = string.IsNullOrEmpty(filter) ? clause : filter + "&" + clause;
            }

            var script = GetScriptPath("Invoke-Test.ps1");
            // Configuration is always sent. Filter and project are sent only when non-empty, and a
            // filter containing spaces is quoted by QuoteForPS.
            var args = $"-Configuration {QuoteForPS(configuration)}";
            if (!string.IsNullOrEmpty(filter))
                args += $" -Filter {QuoteForPS(filter)}";
            if (!string.IsNullOrEmpty(project))
                args += $" -Project {QuoteForPS(project)}";
            var timeout = OptionalInt(input, "timeout_seconds");
            // timeout_seconds becomes milliseconds (45 → 45000). Absent, zero or negative gives
            // 10 minutes.
            var output = RunPowerShellScript(script, args, timeout.HasValue && timeout.Value > 0 ? timeout.Value * 1000 : TestScriptTimeoutMs);
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse run_test output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    /// <summary>
    /// Fallback for add_file_to_project. When project_name is absent or empty, no -ProjectName is
    /// sent, and choosing the project is left to the script.
    /// </summary>
    private object ExecuteAddFileToProject(JsonElement input)
    {
        try
        {
            var filePath = input.GetProperty("file_path").GetString() ?? "";
            var projectName = input.TryGetProperty("project_name", out var projectProp) ? projectProp.GetString() ?? "" : "";
            var script = GetScriptPath("Add-FileToProject.ps1");
            var args = $"-FilePath {QuoteForPS(filePath)}";
            if (!string.IsNullOrEmpty(projectName))
                args += $" -ProjectName {QuoteForPS(projectName)}";
            var output = RunPowerShellScript(script, args);
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse add_file_to_project output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    private object ExecuteRemoveFileFromProject(JsonElement input)
    {
        try
        {
            var filePath = input.GetProperty("file_path").GetString() ?? "";
            var projectName = input.TryGetProperty("project_name", out var projectProp) ? projectProp.GetString() ?? "" : "";
            // delete_from_disk becomes the -DeleteFromDisk switch only for the JSON literal true.
            // The catalog's rule that SDK-style projects need it is not checked here; it is left
            // to the script.
            var deleteFromDisk = input.TryGetProperty("delete_from_disk", out var deleteProp) && deleteProp.ValueKind == JsonValueKind.True;
            var script = GetScriptPath("Remove-FileFromProject.ps1");
            var args = $"-FilePath {QuoteForPS(filePath)}";
            if (!string.IsNullOrEmpty(projectName))
                args += $" -ProjectName {QuoteForPS(projectName)}";
            if (deleteFromDisk)
                args += " -DeleteFromDisk";
            var output = RunPowerShellScript(script, args);
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse remove_file_from_project output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    /// <summary>
    /// Reached for ordinary source files and for views in Web, Razor or BlazorWebAssembly SDK
    /// projects, since Dispatch refuses the other views. configuration defaults to Debug. The flags
    /// and limit follow the same literal-true and positive-only rules as run_build.
    /// include_analyzers belongs to the in-process path and is not read here.
    /// </summary>
    private object ExecuteGetFileDiagnostics(JsonElement input)
    {
        try
        {
            var filePath = input.GetProperty("file_path").GetString() ?? "";
            var config = input.TryGetProperty("configuration", out var configProp) ? configProp.GetString() ?? "Debug" : "Debug";
            var allErrors = input.TryGetProperty("include_all_project_errors", out var allErrorsProp) && allErrorsProp.ValueKind == JsonValueKind.True;
            var includeWarnings = input.TryGetProperty("include_warnings", out var warnProp) && warnProp.ValueKind == JsonValueKind.True;
            var limit = input.TryGetProperty("limit", out var limitProp) && limitProp.ValueKind == JsonValueKind.Number ? limitProp.GetInt32() : 0;

            var script = GetScriptPath("Get-FileDiagnostics.ps1");
            var args = $"-FilePath {QuoteForPS(filePath)} -Configuration {QuoteForPS(config)}";
            if (allErrors) args += " -IncludeAllProjectErrors";
            if (includeWarnings) args += " -IncludeWarnings";
            if (limit > 0) args += $" -Limit {limit}";
            // 5 minutes; a scoped MSBuild can still take minutes on a cold project.
            var output = RunPowerShellScript(script, args, FileDiagnosticsTimeoutMs);
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    /// <summary>
    /// Fallback for set_breakpoint. file_path and line are required, and line must be a JSON
    /// number.
    /// </summary>
    private object ExecuteSetBreakpoint(JsonElement input)
    {
        try
        {
            var filePath = input.GetProperty("file_path").GetString() ?? "";
            var line = input.GetProperty("line").GetInt32();
            // The condition is sent only when non-empty. A condition such as count > 100 contains
            // spaces, so QuoteForPS sends it wrapped in double quotes.
            var condition = input.TryGetProperty("condition", out var condProp) ? condProp.GetString() ?? "" : "";
            var script = GetScriptPath("Add-Breakpoint.ps1");
            var args = $"-FilePath {QuoteForPS(filePath)} -Line {line}";
            if (!string.IsNullOrEmpty(condition))
                args += $" -Condition {QuoteForPS(condition)}";
            var output = RunPowerShellScript(script, args);
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    private object ExecuteClearBreakpoint(JsonElement input)
    {
        try
        {
            var filePath = input.GetProperty("file_path").GetString() ?? "";
            var line = input.TryGetProperty("line", out var lineProp) && lineProp.ValueKind == JsonValueKind.Number ? lineProp.GetInt32() : 0;
            var script = GetScriptPath("Remove-Breakpoint.ps1");
            var args = $"-FilePath {QuoteForPS(filePath)}";
            if (line > 0)
                args += $" -Line {line}";
            var output = RunPowerShellScript(script, args);
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    /// <summary>
    /// Fallback for list_breakpoints. It takes no arguments and runs under the default limit.
    /// </summary>
    private object ExecuteListBreakpoints()
    {
        try
        {
            var script = GetScriptPath("Get-Breakpoints.ps1");
            var output = RunPowerShellScript(script, "");
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    /// <summary>
    /// One script serves debug_continue, the three steps and debug_break. Dispatch passes a fixed
    /// command word (Continue, StepOver, StepInto, StepOut or Break), so no client text reaches
    /// this command line.
    /// </summary>
    private object ExecuteDebugCommand(string command)
    {
        try
        {
            var script = GetScriptPath("Invoke-DebugCommand.ps1");
            var args = $"-Command {QuoteForPS(command)}";
            var output = RunPowerShellScript(script, args);
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    /// <summary>
    /// One method serves install, remove, restore and list, with the operation word supplied by
    /// Dispatch. Each argument is sent only when non-empty, so restore with no project sends just
    /// -Operation restore. Only package, version, project and outdated are read here; prerelease,
    /// source and remove_dependencies are not forwarded.
    /// </summary>
    private object ExecuteNuGet(JsonElement input, string operation)
    {
        try
        {
            var package = input.TryGetProperty("package", out var pkgProp) ? pkgProp.GetString() ?? "" : "";
            var version = input.TryGetProperty("version", out var verProp) ? verProp.GetString() ?? "" : "";
            var project = input.TryGetProperty("project", out var projProp) ? projProp.GetString() ?? "" : "";
            // outdated is read for every operation, but a client would normally set it only with
            // nuget_list, the one tool whose schema declares it.
            var outdated = input.TryGetProperty("outdated", out var outProp) && outProp.ValueKind == JsonValueKind.True;

            var script = GetScriptPath("Invoke-NuGet.ps1");
            var args = $"-Operation {QuoteForPS(operation)}";
            if (!string.IsNullOrEmpty(package)) args += $" -Package {QuoteForPS(package)}";
            if (!string.IsNullOrEmpty(version)) args += $" -Version {QuoteForPS(version)}";
            if (!string.IsNullOrEmpty(project)) args += $" -Project {QuoteForPS(project)}";
            if (outdated) args += " -Outdated";

            var output = RunPowerShellScript(script, args, NuGetTimeoutMs);
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    /// <summary>
    /// Shared by ef_add_migration (add) and ef_list_migrations (list). Each string argument maps to
    /// one switch and is left out when empty, so a list call sends no -Name. The EDMX, EF6 and
    /// COM-reference refusals that the catalog describes are left to the script.
    /// </summary>
    private object ExecuteEfCli(JsonElement input, string operation)
    {
        try
        {
            var name = input.TryGetProperty("name", out var nameProp) ? nameProp.GetString() ?? "" : "";
            var project = input.TryGetProperty("project", out var projProp) ? projProp.GetString() ?? "" : "";
            var startupProject = input.TryGetProperty("startup_project", out var spProp) ? spProp.GetString() ?? "" : "";
            var context = input.TryGetProperty("context", out var ctxProp) ? ctxProp.GetString() ?? "" : "";
            var outputDir = input.TryGetProperty("output_dir", out var odProp) ? odProp.GetString() ?? "" : "";
            var configuration = input.TryGetProperty("configuration", out var cfgProp) ? cfgProp.GetString() ?? "" : "";
            var noBuild = input.TryGetProperty("no_build", out var nbProp) && nbProp.ValueKind == JsonValueKind.True;

            var script = GetScriptPath("Invoke-EfCli.ps1");
            var args = $"-Operation {QuoteForPS(operation)}";
            if (!string.IsNullOrEmpty(name)) args += $" -Name {QuoteForPS(name)}";
            if (!string.IsNullOrEmpty(project)) args += $" -Project {QuoteForPS(project)}";
            if (!string.IsNullOrEmpty(startupProject)) args += $" -StartupProject {QuoteForPS(startupProject)}";
            if (!string.IsNullOrEmpty(context)) args += $" -Context {QuoteForPS(context)}";
            if (!string.IsNullOrEmpty(outputDir)) args += $" -OutputDir {QuoteForPS(outputDir)}";
            if (!string.IsNullOrEmpty(configuration)) args += $" -Configuration {QuoteForPS(configuration)}";
            if (noBuild) args += " -NoBuild";

            // 5 minutes, since dotnet ef builds the project first unless no_build is set.
            var output = RunPowerShellScript(script, args, EfCliTimeoutMs);
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    /// <summary>
    /// Shared by ef_add_migration_pmc and ef_list_migrations_pmc. timeout_seconds is forwarded only
    /// when it is a positive JSON number, for the script's own polling. The process limit stays at
    /// EfPmcTimeoutMs whatever the client asks, so a request for 600 seconds still leaves a minute
    /// before RunPowerShellScript stops the script.
    /// </summary>
    private object ExecuteEfPmc(JsonElement input, string operation)
    {
        try
        {
            var name = input.TryGetProperty("name", out var nameProp) ? nameProp.GetString() ?? "" : "";
            var project = input.TryGetProperty("project", out var projProp) ? projProp.GetString() ?? "" : "";
            var startupProject = input.TryGetProperty("startup_project", out var spProp) ? spProp.GetString() ?? "" : "";
            var context = input.TryGetProperty("context", out var ctxProp) ? ctxProp.GetString() ?? "" : "";
            var outputDir = input.TryGetProperty("output_dir", out var odProp) ? odProp.GetString() ?? "" : "";
            var timeoutSeconds = input.TryGetProperty("timeout_seconds", out var tsProp) && tsProp.ValueKind == JsonValueKind.Number ? tsProp.GetInt32() : 0;

            var script = GetScriptPath("Invoke-EfPmc.ps1");
            var args = $"-Operation {QuoteForPS(operation)}";
            if (!string.IsNullOrEmpty(name)) args += $" -Name {QuoteForPS(name)}";
            if (!string.IsNullOrEmpty(project)) args += $" -Project {QuoteForPS(project)}";
            if (!string.IsNullOrEmpty(startupProject)) args += $" -StartupProject {QuoteForPS(startupProject)}";
            if (!string.IsNullOrEmpty(context)) args += $" -Context {QuoteForPS(context)}";
            if (!string.IsNullOrEmpty(outputDir)) args += $" -OutputDir {QuoteForPS(outputDir)}";
            if (timeoutSeconds > 0) args += $" -TimeoutSeconds {timeoutSeconds}";

            var output = RunPowerShellScript(script, args, EfPmcTimeoutMs);
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    /// <summary>
    /// Built entirely in this process, without a script, so it still answers when PowerShell or the
    /// scripts folder cannot be reached. Each disk probe has its own try, so a failed probe blanks
    /// only its own field, not the whole reply.
    /// </summary>
    private object ExecuteGetServerInfo()
    {
        try
        {
            // Stat the binary that is actually running; the base-directory path is only a
            // fallback for when the runtime cannot say.
            var serverPath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "VsClaudeMcp.exe");
            // version comes from the running assembly's metadata. fileVersion and productVersion
            // come from the file at serverPath, which names the host executable (dotnet.exe, when
            // the server runs under it) whenever ProcessPath is known.
            var assemblyName = Assembly.GetExecutingAssembly().GetName();
            var assemblyVersion = assemblyName.Version?.ToString();

            // Scripts-dir: walk up from the base directory, as GetScriptPath does.
            string? scriptsDir = null;
            DateTime? scriptsMtimeUtc = null;
            try
            {
                // Stops at the first ancestor that holds a scripts folder, which is the folder
                // GetScriptPath's first walk would search. The working-directory walk that
                // GetScriptPath falls back to is not repeated here.
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (dir != null)
                {
                    var candidate = Path.Combine(dir.FullName, "scripts");
                    if (Directory.Exists(candidate))
                    {
                        scriptsDir = candidate;
                        scriptsMtimeUtc = Directory.GetLastWriteTimeUtc(candidate);
                        break;
                    }
                    dir = dir.Parent;
                }
            }
            catch
            {
            }

            // The same path Log() writes to.
            var logPath = Path.Combine(Path.GetTempPath(), "vs-claude-mcp.log");
            // logSize stays 0 when the log is missing or its length cannot be read. logExists in
            // the reply separates a missing log from an empty one.
            long logSize = 0;
            try
            {
                if (File.Exists(logPath))
                    logSize = new FileInfo(logPath).Length;
            }
            catch
            {
            }

            FileVersionInfo? fvi = null;
            try
            {
                // GetVersionInfo throws for a missing file. The catch leaves fvi null, and
                // _jsonOptions then drops fileVersion and productVersion from the reply rather
                // than sending nulls.
                fvi = FileVersionInfo.GetVersionInfo(serverPath);
            }
            catch
            {
            }

            // Null fields such as serverMtimeUtc, version, scriptsDir and scriptsMtimeUtc
            // disappear from the JSON instead of appearing as null. Timestamps are UTC in the
            // round-trip o format, and processId identifies this server process.
            return new
            {
                success = true,
                serverPath,
                serverMtimeUtc = File.Exists(serverPath) ? File.GetLastWriteTimeUtc(serverPath).ToString("o") : null,
                version = assemblyVersion,
                fileVersion = fvi?.FileVersion,
                productVersion = fvi?.ProductVersion,
                scriptsDir,
                scriptsMtimeUtc = scriptsMtimeUtc.HasValue ? scriptsMtimeUtc.Value.ToString("o") : null,
                logPath,
                logSize,
                logExists = File.Exists(logPath),
                processId = Environment.ProcessId,
                hostingVsPid = VsProcessResolver.GetHostingVsPid(),
                runtime = RuntimeInformation.FrameworkDescription,
                operatingSystem = RuntimeInformation.OSDescription,
                baseDirectory = AppContext.BaseDirectory,
                // Whether an extension bridge is discoverable -- see BridgeClient.Describe.
                bridge = BridgeClient.Describe()
            };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    /// <summary>
    /// The first thing to call when something is going wrong. Reached only when the extension
    /// is not answering, so VS's state comes from the PowerShell script, and the summary says
    /// that every tool is being served that way.
    /// </summary>
    private object ExecuteVsPing()
    {
        // Unlike the other script tools, vs_ping edits the script's JSON before returning it, so
        // the answer is parsed into a JsonObject instead of being passed through as a JsonElement.
        try
        {
            var script = GetScriptPath("Get-VsState.ps1");
            var output = RunPowerShellScript(script, "", DefaultScriptTimeoutMs);

            // JsonNode.Parse gives null for the literal null and a JsonArray for an array. Either
            // is replaced by a not-ready object, so the fields added below always have an object
            // to go into. Text that is not JSON throws and lands in the catch.
            if (JsonNode.Parse(output) is not JsonObject state)
                state = new JsonObject { ["success"] = false, ["ready"] = false, ["error"] = "Failed to parse vs_ping output" };

            // A ready answer is true whichever path produced it, so say the point out rather
            // than leave "ready": true to look like the fast bridged path was in use.
            if (state["summary"] is JsonValue summaryNode && summaryNode.TryGetValue<string>(out var summary))
                state["summary"] = summary + " The in-process VS extension is not answering, so every tool is served through PowerShell: slower, and refused while VS shows a modal dialog.";

            // bridge is written after parsing, so it replaces any bridge field the script printed
            // with the in-process description.
            state["bridge"] = JsonSerializer.SerializeToNode(BridgeClient.Describe());
            return state;
        }
        catch (Exception ex)
        {
            // The catch answer still reports ready false and the bridge description beside the
            // error, so a failed ping still says which path would serve the tools.
            return new
            {
                success = false,
                ready = false,
                error = "vs_ping failed: " + ex.Message,
                bridge = BridgeClient.Describe()
            };
        }
    }

    /// <summary>
    /// Fallback for get_build_info. Configuration is always sent, Debug unless one is given. With
    /// no project, no -Project switch is sent.
    /// </summary>
    private object ExecuteGetBuildInfo(JsonElement input)
    {
        try
        {
            var project = input.TryGetProperty("project", out var projProp) ? projProp.GetString() ?? "" : "";
            var config = input.TryGetProperty("configuration", out var cfgProp) ? cfgProp.GetString() ?? "Debug" : "Debug";

            var script = GetScriptPath("Get-BuildInfo.ps1");
            var args = $"-Configuration {QuoteForPS(config)}";
            if (!string.IsNullOrEmpty(project)) args += $" -Project {QuoteForPS(project)}";

            var output = RunPowerShellScript(script, args);
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    /// <summary>
    /// Takes no arguments. The script receives only the -VsProcessId that RunPowerShellScript may
    /// add, under the default 30-second limit.
    /// </summary>
    private object ExecuteHotReload()
    {
        try
        {
            var script = GetScriptPath("Invoke-HotReload.ps1");
            var output = RunPowerShellScript(script, "");
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    /// <summary>
    /// start_debug and stop_debug share Invoke-DebugSession.ps1, with the action word Start or Stop
    /// supplied by Dispatch. project and configuration are sent whenever they are non-empty, for
    /// stop_debug as well, and what they mean for Stop is left to the script.
    /// </summary>
    private object ExecuteDebugSession(JsonElement input, string action)
    {
        try
        {
            var project = input.TryGetProperty("project", out var projProp) ? projProp.GetString() ?? "" : "";
            var configuration = input.TryGetProperty("configuration", out var cfgProp) ? cfgProp.GetString() ?? "" : "";

            var script = GetScriptPath("Invoke-DebugSession.ps1");
            var args = $"-Action {QuoteForPS(action)}";
            if (!string.IsNullOrEmpty(project)) args += $" -Project {QuoteForPS(project)}";
            if (!string.IsNullOrEmpty(configuration)) args += $" -Configuration {QuoteForPS(configuration)}";

            // One minute, since Debug.Start may build before the debugger starts.
            var output = RunPowerShellScript(script, args, DebugSessionTimeoutMs);
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    private object ExecuteSetStartupProject(JsonElement input)
    {
        try
        {
            var project = input.TryGetProperty("project", out var projProp) ? projProp.GetString() ?? "" : "";
            // Dispatch's required check accepts an empty or blank string as present, so this
            // method refuses one itself before any script is started.
            if (string.IsNullOrWhiteSpace(project))
                return new { error = "project is required.", success = false };

            var script = GetScriptPath("Set-StartupProject.ps1");
            // The project name is the script's only argument, quoted when it contains spaces, for
            // example "Web Api" for a project named Web Api.
            var output = RunPowerShellScript(script, "-Project " + QuoteForPS(project));
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    /// <summary>
    /// Fallback for get_call_stack. A limit is sent only when it is a positive JSON number.
    /// </summary>
    private object ExecuteGetCallStack(JsonElement input)
    {
        try
        {
            var limit = input.TryGetProperty("limit", out var limitProp) && limitProp.ValueKind == JsonValueKind.Number ? limitProp.GetInt32() : 0;
            var script = GetScriptPath("Get-CallStack.ps1");
            var args = "";
            // -Limit is the only possible switch, so it replaces the empty string rather than
            // being appended to it.
            if (limit > 0) args = $"-Limit {limit}";
            var output = RunPowerShellScript(script, args);
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    /// <summary>
    /// Reads the top frame only; Dispatch refuses calls that pass frame before they reach here.
    /// </summary>
    private object ExecuteGetLocals()
    {
        try
        {
            var script = GetScriptPath("Get-Locals.ps1");
            var output = RunPowerShellScript(script, "");
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    /// <summary>
    /// Fallback for get_debug_state. It takes no arguments and runs under the default limit.
    /// </summary>
    private object ExecuteGetDebugState()
    {
        try
        {
            var script = GetScriptPath("Get-DebugState.ps1");
            var output = RunPowerShellScript(script, "");
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    /// <summary>
    /// Fallback for wait_for_break. A missing, zero or negative timeout sends no switch. With
    /// timeout_seconds 300 the script waits up to five minutes, and the process gets six minutes in
    /// all before it is killed.
    /// </summary>
    private object ExecuteWaitForBreak(JsonElement input)
    {
        try
        {
            var timeout = input.TryGetProperty("timeout_seconds", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetInt32() : 0;
            var script = GetScriptPath("Wait-ForBreak.ps1");
            var args = "";
            if (timeout > 0) args = $"-TimeoutSeconds {timeout}";
            var output = RunPowerShellScript(script, args, WaitForBreakTimeoutMs);
            return JsonSerializer.Deserialize<object>(output) ?? new { error = "Failed to parse output" };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message, success = false };
        }
    }

    /// <summary>
    /// Quotes one value for the powershell.exe command line built in RunPowerShellScript. An empty
    /// value becomes "", so the parameter still receives an argument. A value with no space, tab or
    /// double quote passes unchanged: C:\src\a.cs goes out as it is.
    /// </summary>
    private static string QuoteForPS(string value)
    {
        if (string.IsNullOrEmpty(value))
            return "\"\"";
        if (value.IndexOfAny(new[] { ' ', '"', '\t' }) < 0)
            return value;
        // Backslashes before a quote, and at the end, are doubled so the quoting cannot be
        // broken out of when the command line is split into arguments.
        var escaped = Regex.Replace(value, "(\\\\*)\"", m => m.Groups[1].Value + m.Groups[1].Value + "\\\"");
        // Examples: C:\My Dir\ becomes "C:\My Dir\\", so its last backslash cannot escape the
        // closing quote. say "hi" now becomes "say \"hi\" now". A backslash already standing
        // before a quote, as in a\"b c, becomes a\\\"b c inside the quotes.
        escaped = Regex.Replace(escaped, "(\\\\+)$", m => m.Groups[1].Value + m.Groups[1].Value);
        return "\"" + escaped + "\"";
    }

    /// <summary>
    /// Thirty seconds: the limit for every script call that does not pass its own, such as
    /// navigate_to, the breakpoint tools and the debug steps.
    /// </summary>
    private const int DefaultScriptTimeoutMs = 30000;
    /// <summary>
    /// Five minutes for run_build. The file-diagnostics, NuGet and EF CLI limits below use the same
    /// value.
    /// </summary>
    private const int BuildScriptTimeoutMs = 300000;
    /// <summary>
    /// Two minutes for edit_file.
    /// </summary>
    private const int EditScriptTimeoutMs = 120000;
    private const int TestScriptTimeoutMs = 600000;  // Tests can take long; don't kill them at 30s.
    private const int FileDiagnosticsTimeoutMs = 300000;  // MSBuild can be slow even for single file
    private const int NuGetTimeoutMs = 300000;  // dotnet CLI calls usually complete fast but can be slow on cold cache
    private const int EfCliTimeoutMs = 300000;
    // The upper end of the [5, 600] second range the catalog gives ef_add_migration_pmc's
    // timeout_seconds, plus a minute, so the script's own polling ends, and its verdict arrives,
    // before the process is stopped.
    private const int EfPmcTimeoutMs = 660000;  // PMC is slow on first load, migrations on real projects can take minutes
    private const int DebugSessionTimeoutMs = 60000;  // Debug.Start triggers a build implicitly
    // Beyond Wait-ForBreak.ps1's own 300s cap, so a long wait is not killed from the C# side first.
    private const int WaitForBreakTimeoutMs = 360000;

    /// <summary>
    /// Looks for scripts\&lt;name&gt; in the base directory and each of its ancestors, then in the
    /// working directory and each of its ancestors; the first existing file wins. Example: with
    /// base directory C:\tools\mcp\bin\, it tries C:\tools\mcp\bin\scripts, C:\tools\mcp\scripts,
    /// C:\tools\scripts and C:\scripts before moving on to the working directory.
    /// </summary>
    private string GetScriptPath(string scriptName)
    {
        // First try: walk up from the executable's directory.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null)
        {
            var candidate = Path.Combine(dir.FullName, "scripts", scriptName);
            if (File.Exists(candidate))
                return candidate;
            dir = dir.Parent;
        }

        // Second try: walk up from the current directory.
        dir = new DirectoryInfo(Environment.CurrentDirectory);
        while (dir != null)
        {
            var candidate = Path.Combine(dir.FullName, "scripts", scriptName);
            if (File.Exists(candidate))
                return candidate;
            dir = dir.Parent;
        }

        // Thrown when neither walk finds the file. The calling Execute method's catch turns this
        // message, which names both starting folders, into its error reply.
        throw new FileNotFoundException($"Script '{scriptName}' not found. Searched up from {AppContext.BaseDirectory} and {Environment.CurrentDirectory}.");
    }

    /// <summary>
    /// Runs one script in a fresh powershell.exe and returns its trimmed stdout, which each caller
    /// parses as JSON. A timeout, a failed start or a non-zero exit becomes an exception that the
    /// calling Execute method catches.
    /// </summary>
    private string RunPowerShellScript(string scriptPath, string args, int timeoutMs = DefaultScriptTimeoutMs)
    {
        // Resolve a specific VS devenv.exe PID to target. With multiple VS instances running,
        // the scripts need to know which one to attach to; otherwise whichever responds first
        // wins, producing an inconsistent answer.
        var vsPid = VsProcessResolver.GetHostingVsPid();
        if (vsPid > 0)
        {
            args = string.IsNullOrWhiteSpace(args)
                ? $"-VsProcessId {vsPid}"
                : $"{args} -VsProcessId {vsPid}";
        }

        // -NoProfile stops profile scripts from running and printing into stdout, which is parsed
        // as JSON. -ExecutionPolicy Bypass lets the scripts run whatever policy the machine sets.
        // -File runs the script and binds the rest of the line as its parameters. With
        // UseShellExecute off no shell is involved, so only the quoting QuoteForPS adds matters.
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\" {args}",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = Process.Start(psi);
        // Process.Start returns null only when no new process was started. That case becomes an
        // exception like every other failure here.
        if (process == null) throw new Exception("Failed to start PowerShell process");

        // Both streams are drained asynchronously before waiting. A script that writes more than a
        // pipe buffer holds therefore cannot stall on a full pipe while this thread waits for it
        // to exit.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();

        if (!process.WaitForExit(timeoutMs))
        {
            // On timeout the whole process tree is killed, so anything the script launched stops
            // too. A failed Kill is ignored, since the process may already have exited on its own.
            try { process.Kill(entireProcessTree: true); } catch { }
            throw new Exception($"PowerShell script '{Path.GetFileName(scriptPath)}' timed out after {timeoutMs} ms");
        }

        // Once the process has exited, the reads finish when the pipes close, so blocking on them
        // here yields the complete text.
        var output = stdout.GetAwaiter().GetResult();
        var error = stderr.GetAwaiter().GetResult();

        // A non-zero exit throws with stderr's text, which becomes the client's error message;
        // stdout is discarded in that case.
        if (process.ExitCode != 0)
            throw new Exception($"PowerShell script failed (exit {process.ExitCode}): {error.Trim()}");

        // Trimming strips trailing newlines from the JSON. Anything other than a single JSON
        // document printed to stdout makes the caller's parse throw.
        return output.Trim();
    }

    /// <summary>
    /// Compact output with null-valued properties left out. Although declared last, this instance
    /// field is initialised before any method runs, so GetTools and Call can use it. GetTools also
    /// serialises the catalog with it, so a null in any definition would be dropped there as well.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}
