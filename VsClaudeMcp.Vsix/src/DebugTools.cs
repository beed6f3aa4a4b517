/*
 * Exposes the Visual Studio debugger through EnvDTE as tool handlers that take a JSON argument
 * string and return a JSON reply string. They cover debug state, stepping and continuing, starting
 * and stopping sessions, breakpoints, the call stack, locals and expressions, threads, exception
 * settings, Hot Reload and moving execution to a line. Every EnvDTE read happens on the UI thread:
 * synchronous handlers assert they are already on it, and async ones switch with the
 * JoinableTaskFactory before each COM access and again after awaits that may have left it.
 * Mode-changing commands are issued without waiting and then polled by SettleAsync, which starts
 * from an event-journal cursor taken just before the command. Frame arguments count real frames
 * only, skipping bracketed placeholder rows, so get_call_stack and SelectFrame number frames the
 * same way.
 */
namespace VsClaudeMcp.Vsix;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VsClaudeMcp.Contracts;

/// <summary>
/// Holds no debugger state of its own beyond the injected services; each call reads the live EnvDTE
/// objects afresh, so results reflect whatever the debugger is doing at that moment.
/// </summary>
internal sealed class DebugTools
{
    /// <summary>
    /// Automation root for every debugger, solution, command and document access here; its members
    /// may only be touched on the UI thread.
    /// </summary>
    private readonly EnvDTE80.DTE2 _dte;
    /// <summary>
    /// Used for every hop to the UI thread and, in ToLineAsync, to run a small main-thread read as
    /// a joinable task.
    /// </summary>
    private readonly JoinableTaskFactory _jtf;
    /// <summary>
    /// May be null; every use goes through a null check, and without it SettleAsync falls back to
    /// plain timed waits and sequence cursors are 0.
    /// </summary>
    private readonly EventJournal _journal;
    /// <summary>
    /// May be null, in which case SetStartupCoreAsync refuses with an error rather than looking
    /// projects up.
    /// </summary>
    private readonly ProjectTools _projects;

    /// <summary>vsDebugMode enum values (stable contract).</summary>
    internal static string ModeName(int mode) => mode switch
    {
        1 => "design",
        2 => "break",
        3 => "run",
        _ => "unknown(" + mode.ToString(CultureInfo.InvariantCulture) + ")",
    };

    /// <summary>
    /// Default group for the exceptions tool when the caller gives no "group"; it is matched
    /// against the engine's group names case-insensitively.
    /// </summary>
    private const string ClrExceptionGroup = "Common Language Runtime Exceptions";
    /// <summary>
    /// Filter handed to the journal's WaitAsync so only debugger-category events end a 250ms wait
    /// in SettleAsync; compared ordinally, so the category must be exactly "debugger".
    /// </summary>
    private static readonly HashSet<string> DebuggerOnly = new HashSet<string>(StringComparer.Ordinal) { "debugger" };

    /// <summary>How long set_next_statement waits, after the caret command has been accepted, for the debugger to be back in control.</summary>
    private static readonly TimeSpan SetNextStatementSettle = TimeSpan.FromSeconds(3.0);

    /// <summary>Start/config/startup-project outcome; <see cref="Ok"/> false carries <see cref="Error"/>.</summary>
    private sealed class StartupResult
    {
        /// <summary>
        /// Defaults to false, so every failure path only has to set Error (and optionally
        /// Available).
        /// </summary>
        public bool Ok;
        public string UniqueName;
        public string Error;
        /// <summary>
        /// Left null for failures that are not lookups, such as a missing project service or a COM
        /// error while assigning the startup project.
        /// </summary>
        public List<string> Available;   // projects, when the failure is "not found"

        /// <summary>
        /// Builds {error, success:false} and, when asked, the startup projects read before the
        /// attempt; a null previous list is written as an empty array. StartDebugAsync passes
        /// false, SetStartupProjectAsync passes true with the list it captured up front.
        /// </summary>
        public string FailureJson(bool includePrevious, List<string> previous = null)
        {
            var w = new JsonWriter().BeginObject().Prop("error", Error).Prop("success", false);
            if (includePrevious) DebugTools.WriteStrings(w, "previousStartupProjects", previous ?? new List<string>());
            if (Available != null) DebugTools.WriteStrings(w, "availableProjects", Available);
            return w.EndObject().ToString();
        }
    }

    /// <summary>A plain snapshot of one debugger expression.</summary>
    private sealed class Variable
    {
        /// <summary>
        /// Any field can stay null when the debugger throws while reading it; ReadLocals drops
        /// entries whose Name is empty, while Evaluate starts Name as the expression text.
        /// </summary>
        public string Name;
        public string Type;
        public string Value;
    }

    /// <summary>
    /// Only dte and jtf are required; journal and projects are optional and every later use checks
    /// them for null.
    /// </summary>
    public DebugTools(EnvDTE80.DTE2 dte, JoinableTaskFactory jtf, EventJournal journal, ProjectTools projects)
    {
        _dte = dte ?? throw new ArgumentNullException(nameof(dte));
        _jtf = jtf ?? throw new ArgumentNullException(nameof(jtf));
        _journal = journal;
        _projects = projects;
    }

    // ---------------------------------------------------------- get_debug_state (SYNCHRONOUS)

    public string GetDebugState(string argumentsJson)
    {
        // The argument string is not read; the reply is success plus the fields WriteStateInfo
        // writes, closed by Finish.
        ThreadHelper.ThrowIfNotOnUIThread(nameof(GetDebugState));
        var w = new JsonWriter().BeginObject().Prop("success", true);
        WriteStateInfo(w);
        return Finish(w);
    }

    /// <summary>
    /// Instance shortcut that feeds the injected DTE into the static writer, which other classes
    /// can call with their own DTE.
    /// </summary>
    private void WriteStateInfo(JsonWriter w)
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(WriteStateInfo));
        WriteStateInfo(w, _dte);
    }

    /// <summary>Writes the debugger's mode, last break reason and -- when in break mode -- the current stack
    /// frame and the pending exception. The exception lookup is two GetExpression calls
    /// ($exception and $exception.Message).</summary>
    internal static void WriteStateInfo(JsonWriter w, EnvDTE80.DTE2 dte)
    {
        // Writes the same five keys on every path (debugMode, debugModeName, lastBreakReason,
        // frame, exception), using nulls, so callers see a stable shape.
        ThreadHelper.ThrowIfNotOnUIThread(nameof(WriteStateInfo));
        EnvDTE.Debugger d = null;
        // Reading Debugger can throw before a debugger exists; that case is reported as all-null
        // rather than as an error.
        try { d = dte.Debugger; } catch { /* no debugger yet */ }
        if (d == null)
        {
            w.Name("debugMode").Null().Name("debugModeName").Null()
             .Name("lastBreakReason").Null().Name("frame").Null().Name("exception").Null();
            return;
        }
        int mode = 0;
        // On failure mode stays 0, which ModeName renders as "unknown(0)" and which skips the
        // break-mode reads below.
        try { mode = (int)d.CurrentMode; } catch { /* racing a VS shutdown */ }
        w.Prop("debugMode", mode).Prop("debugModeName", ModeName(mode));
        int reason = 0;
        // The cast value is passed to BreakReasonName only when positive.
        try { reason = (int)d.LastBreakReason; } catch { /* not in break mode */ }
        // dbgEventReason values; 0 means there is none to report.
        if (reason > 0) w.Prop("lastBreakReason", BreakReasonName(reason));
        else w.Name("lastBreakReason").Null();

        // Frame and exception are only probed in break mode (2); in design or run mode both keys
        // are written as null.
        if (mode != 2)
        {
            w.Name("frame").Null().Name("exception").Null();
            return;
        }
        EnvDTE.StackFrame cf = null;
        // CurrentStackFrame can throw even in break mode when there is no active thread; that is
        // reported as a null frame.
        try { cf = d.CurrentStackFrame; } catch { /* no active thread */ }
        if (cf != null) WriteFrame(w, "frame", cf); else w.Name("frame").Null();

        string excType = null, excValue = null, excMessage = null;
        try
        {
            // Each evaluation is limited to 200ms; an invalid or missing $exception leaves all
            // three exception fields null.
            var exc = d.GetExpression("$exception", true, 200);
            if (exc != null && exc.IsValidValue)
            {
                try { excType = exc.Type; } catch { /* provider-specific */ }
                try { excValue = exc.Value; } catch { /* provider-specific */ }
                // The message is only requested once $exception itself evaluated, so a plain
                // breakpoint costs one evaluation, not two.
                try
                {
                    var msg = d.GetExpression("$exception.Message", true, 200);
                    // Strips one pair of surrounding quotes, e.g. "\"Index was out of range.\""
                    // becomes Index was out of range.
                    if (msg != null && msg.IsValidValue) excMessage = Unquote(msg.Value);
                }
                catch { /* not every native exception carries a Message */ }
            }
        }
        catch { /* no current exception (C/C++ $exception, or plain breakpoint break) */ }

        // The type is the only test for an exception: if $exception evaluated but its Type threw
        // or was empty, the whole exception is reported as null even when a value was read.
        if (!string.IsNullOrEmpty(excType))
        {
            w.Name("exception").BeginObject()
             .Prop("type", excType).Prop("message", excMessage).Prop("value", excValue).EndObject();
        }
        else
        {
            w.Name("exception").Null();
        }
    }

    /// <summary>
    /// The argument string is not read; each of these five wrappers passes a fixed command name
    /// that DebugCommandAsync switches on.
    /// </summary>
    public Task<string> ContinueAsync(string a, CancellationToken ct) => DebugCommandAsync("Continue", ct);

    public Task<string> StepOverAsync(string a, CancellationToken ct) => DebugCommandAsync("StepOver", ct);

    public Task<string> StepIntoAsync(string a, CancellationToken ct) => DebugCommandAsync("StepInto", ct);

    public Task<string> StepOutAsync(string a, CancellationToken ct) => DebugCommandAsync("StepOut", ct);

    public Task<string> BreakAsync(string a, CancellationToken ct) => DebugCommandAsync("Break", ct);

    /// <summary>
    /// Checks the mode on the UI thread, issues the command without waiting, settles on a
    /// command-specific condition for up to 2.5s, then reports both modes and, in break mode, the
    /// current frame.
    /// </summary>
    private async Task<string> DebugCommandAsync(string command, CancellationToken ct)
    {
        await _jtf.SwitchToMainThreadAsync(ct);

        // Step and Continue need break mode (2); Break needs run mode (3). An unreadable mode (0)
        // fails both checks.
        int modeBefore = ReadMode();
        bool isExecCommand = command != "Break";
        if (isExecCommand && modeBefore != 2)
            return ModeError($"Debugger must be paused at a breakpoint to '{command}'. Current mode: {ModeName(modeBefore)}.", modeBefore);
        if (!isExecCommand && modeBefore != 3)
            return ModeError($"Debugger must be running to 'Break'. Current mode: {ModeName(modeBefore)}.", modeBefore);

        // Taken before the command is issued so the events it raises all fall after the cursor;
        // with no journal the value is unused.
        long cursor = _journal?.CurrentSeq ?? 0;
        try
        {
            // Each call passes false, so it returns as soon as the debugger has accepted the
            // request and the real outcome is left to the settle step.
            var dbg = _dte.Debugger;
            switch (command)
            {
                case "Continue": dbg.Go(WaitForBreakOrEnd: false); break;
                case "StepOver": dbg.StepOver(WaitForBreakOrEnd: false); break;
                case "StepInto": dbg.StepInto(WaitForBreakOrEnd: false); break;
                case "StepOut": dbg.StepOut(WaitForBreakOrEnd: false); break;
                case "Break": dbg.Break(WaitForBreakMode: false); break;
            }
        }
        catch (Exception ex)
        {
            // A command that throws is reported immediately, without settling, and carries no mode
            // fields.
            return new JsonWriter().BeginObject().Prop("error", $"Debugger.{command} failed: {ex.Message}").Prop("success", false).EndObject().ToString();
        }

        int modeAfter;
        switch (command)
        {
            // Starting from break mode, Continue settles on run (3) or design (1) if the program
            // ended; mode 0 never counts.
            case "Continue":
                // Settle once the debugger is in a known mode other than the one it was in.
                modeAfter = await SettleAsync(cursor, TimeSpan.FromSeconds(2.5),
                    (m, stopped) => IsSettled(m) && m != modeBefore, ct);
                break;
            // Break only settles once break mode (2) is reached; if that takes longer than 2.5s
            // the reply carries the run mode read last.
            case "Break":
                // WaitForBreakOrEnd=false: Break() is async, returns immediately, settle to break-mode.
                modeAfter = await SettleAsync(cursor, TimeSpan.FromSeconds(2.5),
                    (m, stopped) => m == 2, ct);
                break;
            // For steps, break mode alone is not enough because the debugger can still read as
            // break before the step begins; a break or design event from the journal must also
            // have been seen.
            default:
                // Step*: settle once a stopping event has been seen and the debugger is in break or design mode.
                modeAfter = await SettleAsync(cursor, TimeSpan.FromSeconds(2.5),
                    (m, stopped) => stopped && (m == 2 || m == 1), ct);
                break;
        }

        // re-acquire main thread for the frame read (we're on a thread-pool continuation by now).
        await _jtf.SwitchToMainThreadAsync(ct);
        // modeAfter is whatever SettleAsync read last, so after a timeout it may equal modeBefore
        // even though success is true.
        var w = new JsonWriter().BeginObject().Prop("success", true).Prop("command", command)
            .Prop("debugModeBefore", modeBefore).Prop("debugModeAfter", modeAfter)
            .Prop("debugModeName", ModeName(modeAfter));
        // Skip the frame probe when we're not in break mode: on a running debuggee Debugger.CurrentStackFrame
        // throws COMException "Element not found." every call, which adds latency and pollutes logs.
        WriteFrame(w, "frame", modeAfter == 2 ? CurrentFrame() : null);
        return Finish(w);
    }

    /// <summary>Optionally switches the active solution configuration and the startup project, saves all
    /// files and starts debugging.</summary>
    public async Task<string> StartDebugAsync(string argumentsJson, CancellationToken ct)
    {
        // Arguments are parsed before the switch to the UI thread; Trimmed turns blank values into
        // null, so an empty "project" or "configuration" means leave it unchanged.
        var args = ReadArgs(argumentsJson);
        string project = Trimmed(JsonScanner.Get(args, "project"));
        string configuration = Trimmed(JsonScanner.Get(args, "configuration"));

        await _jtf.SwitchToMainThreadAsync(ct);
        // Checked first, so with no solution open nothing else is attempted.
        if (!SolutionIsOpen()) return Simple("No solution is open");

        int modeBefore = ReadMode();
        // Only design mode (1) may start a session; run, break and an unreadable mode all refuse.
        if (modeBefore != 1)
            return ModeError($"Cannot start: a debug session is already active (mode={ModeName(modeBefore)}). Stop the current session first.", modeBefore);

        string switchedConfig = null;
        // Configuration names are compared ordinally and case-sensitively; the first match is
        // activated and every readable name is collected for the not-found reply.
        if (configuration != null)
        {
            var available = new List<string>();
            bool found = false;
            try
            {
                foreach (EnvDTE.SolutionConfiguration sc in _dte.Solution.SolutionBuild.SolutionConfigurations)
                {
                    string name = null;
                    try { name = sc.Name; } catch { /* provider-specific */ }
                    if (name == null) continue;
                    available.Add(name);
                    // found guards against activating a second configuration with the same name
                    // later in the enumeration.
                    if (!found && string.Equals(name, configuration, StringComparison.Ordinal))
                    {
                        sc.Activate();
                        switchedConfig = configuration;
                        found = true;
                    }
                }
            }
            catch { /* enumeration bailed */ }
            // When no name matched, nothing was activated and the reply lists every configuration
            // that was read.
            if (!found)
            {
                var nf = new JsonWriter().BeginObject()
                    .Prop("error", $"Configuration '{configuration}' not found in solution.").Prop("success", false);
                WriteStrings(nf, "availableConfigurations", available);
                return nf.EndObject().ToString();
            }
        }

        string switchedStartup = null;
        // The configuration switch, if any, has already been made by this point and is not
        // reverted when the project lookup fails.
        if (project != null)
        {
            var result = await SetStartupCoreAsync(project, ct);
            if (!result.Ok) return result.FailureJson(false);
            switchedStartup = project;
        }

        // SetStartupCoreAsync may resume away from the UI thread, so switch back before further
        // DTE calls.
        await _jtf.SwitchToMainThreadAsync(ct);
        // Saves open documents before launching so unsaved editor changes are on disk; a failing
        // save does not stop the launch.
        try { _dte.ExecuteCommand("File.SaveAll", ""); } catch { /* nothing to save */ }
        // Cursor taken just before Debug.Start so the journal wait only sees events from this
        // launch.
        long cursor = _journal?.CurrentSeq ?? 0;
        try
        {
            // Runs through the command system rather than Debugger.Go, so it follows the normal F5
            // path.
            _dte.ExecuteCommand("Debug.Start", "");
        }
        catch (Exception ex)
        {
            return new JsonWriter().BeginObject()
                .Prop("error", $"Debug.Start failed: {ex.Message}")
                .Prop("success", false).Prop("debugMode", modeBefore).Prop("debugModeName", ModeName(modeBefore))
                .Prop("switchedConfiguration", switchedConfig).Prop("switchedStartupProject", switchedStartup).EndObject().ToString();
        }

        // Settle on any mode change; a build that is still running keeps the debugger in design mode.
        int modeAfter = await SettleAsync(cursor, TimeSpan.FromSeconds(1.0),
            (m, stopped) => m != modeBefore, ct);
        // SettleAsync returns on a thread-pool thread, so switch back before reading DTE in
        // Finish.
        await _jtf.SwitchToMainThreadAsync(ct);
        // Success is true once the command was accepted; the note chosen depends only on whether
        // the mode moved off design within the second.
        return Finish(new JsonWriter().BeginObject()
            .Prop("success", true).Prop("action", "Start")
            .Prop("debugModeBefore", modeBefore).Prop("debugModeAfter", modeAfter).Prop("debugModeName", ModeName(modeAfter))
            .Prop("switchedConfiguration", switchedConfig).Prop("switchedStartupProject", switchedStartup)
            .Prop("note", modeAfter == modeBefore
                ? "Debug.Start fired but the debugger hasn't left design mode after 1s -- build is likely in progress, or it failed. Call wait_for_break to wait for the launch to land, or get_debug_state to probe."
                : $"Debug.Start fired. Debugger is launching (mode={ModeName(modeAfter)}). Use wait_for_break to wait for the next break event (breakpoint hit, exception, or program exit)."));
    }

    /// <summary>
    /// Asks the debugger to stop, then waits up to 10s for design mode; success reports whether
    /// that was actually reached.
    /// </summary>
    public async Task<string> StopDebugAsync(string argumentsJson, CancellationToken ct)
    {
        await _jtf.SwitchToMainThreadAsync(ct);
        if (!SolutionIsOpen()) return Simple("No solution is open");

        int modeBefore = ReadMode();
        // With no active session (design mode) this is a success with a note, and no command is
        // issued.
        if (modeBefore == 1)
            return new JsonWriter().BeginObject().Prop("success", true).Prop("action", "Stop")
                .Prop("note", "No debug session was active; nothing to stop.")
                .Prop("debugMode", modeBefore).Prop("debugModeName", ModeName(modeBefore)).EndObject().ToString();

        // Cursor recorded before the stop command so only its events end each journal wait.
        long cursor = _journal?.CurrentSeq ?? 0;
        try
        {
            // Issued through the command system; it returns before the session has finished
            // shutting down.
            _dte.ExecuteCommand("Debug.StopDebugging", "");
        }
        catch (Exception ex)
        {
            return new JsonWriter().BeginObject().Prop("error", $"Debug.StopDebugging failed: {ex.Message}")
                .Prop("success", false).Prop("debugMode", modeBefore).Prop("debugModeName", ModeName(modeBefore)).EndObject().ToString();
        }

        // Stop is async; settle to design-mode (1) with 10s internal cap.
        // we already confirmed a session was active, so mode==1 always means "stopped successfully".
        int modeAfter = await SettleAsync(cursor, TimeSpan.FromSeconds(10.0),
            (m, stopped) => m == 1, ct);
        await _jtf.SwitchToMainThreadAsync(ct);
        // success is false when design mode was not reached within 10s, e.g. modeAfter 2 or 3 at
        // the deadline.
        return Finish(new JsonWriter().BeginObject().Prop("success", modeAfter == 1)
            .Prop("action", "Stop").Prop("debugModeBefore", modeBefore).Prop("debugModeAfter", modeAfter)
            .Prop("debugModeName", ModeName(modeAfter)));
    }

    /// <summary>
    /// Requires an open solution and a project argument, changes the startup project, then reports
    /// the startup list before and after so the caller can see the effect.
    /// </summary>
    public async Task<string> SetStartupProjectAsync(string argumentsJson, CancellationToken ct)
    {
        var args = ReadArgs(argumentsJson);
        string project = Trimmed(JsonScanner.Get(args, "project"));

        await _jtf.SwitchToMainThreadAsync(ct);
        if (!SolutionIsOpen()) return Simple("No solution is open");
        // Checked after the solution test, so with no solution open the reply is about the
        // solution, not the argument.
        if (project == null) return Simple("project is required");

        // Read before the change so both the failure and the success reply can show what was
        // replaced.
        var previous = StartupProjects();
        var result = await SetStartupCoreAsync(project, ct);
        if (!result.Ok) return result.FailureJson(includePrevious: true, previous: previous);

        // The await inside SetStartupCoreAsync may have left the UI thread.
        await _jtf.SwitchToMainThreadAsync(ct);
        var after = StartupProjects();
        var w = new JsonWriter().BeginObject().Prop("success", true)
            .Prop("project", project).Prop("uniqueName", result.UniqueName);
        WriteStrings(w, "previousStartupProjects", previous);
        WriteStrings(w, "startupProjects", after);
        // Compares the two lists joined with "|", so order matters: ["A"] and ["A"] give true,
        // ["A","B"] and ["B","A"] give false.
        w.Prop("unchanged", string.Join("|", previous) == string.Join("|", after));
        return Finish(w);
    }

    /// <summary>Resolves <paramref name="project"/> and makes it the solution's startup project.</summary>
    private async Task<StartupResult> SetStartupCoreAsync(string project, CancellationToken ct)
    {
        // Without the project service there is no way to turn a name into a unique name, so this
        // refuses.
        if (_projects == null)
            return new StartupResult { Error = "Project lookup is not available in this session." };

        // An ambiguous name keeps the service's own error text; anything else becomes a generic
        // not-found, and the candidates go into Available.
        var lookup = await _projects.FindProjectAsync(project, ct);
        if (lookup.FailureJson != null)
            return new StartupResult { Error = lookup.Ambiguous ? lookup.Error : $"Project '{project}' not found in solution.", Available = lookup.Candidates };

        // FindProjectAsync may have left the UI thread.
        await _jtf.SwitchToMainThreadAsync(ct);
        try
        {
            // Assigned the resolved unique name, not the caller's text, so a short or partial name
            // ends up as the solution's exact project identity.
            _dte.Solution.SolutionBuild.StartupProjects = lookup.UniqueName;
        }
        catch (Exception ex)
        {
            return new StartupResult { Error = $"Could not set startup project to '{project}': {ex.Message}" };
        }
        // Ok only after the assignment did not throw.
        return new StartupResult { Ok = true, UniqueName = lookup.UniqueName };
    }

    /// <summary>
    /// Returns the names of the current startup projects, or an empty list when there is no
    /// solution or the property cannot be read.
    /// </summary>
    private List<string> StartupProjects()
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(StartupProjects));
        var projects = new List<string>();
        try
        {
            // The property comes back as an object; anything other than an array yields an empty
            // list, and null entries are skipped.
            var raw = _dte.Solution.SolutionBuild.StartupProjects as Array;
            if (raw != null) foreach (var item in raw) if (item != null) projects.Add(item.ToString());
        }
        catch { /* no solution */ }
        return projects;
    }

    // ---------------------------------------------------------- set_breakpoint (SYNCHRONOUS)

    public string SetBreakpoint(string argumentsJson)
    {
        // Adds one breakpoint at the first column of a line, optionally conditional, and reports
        // how many bound breakpoints came back.
        ThreadHelper.ThrowIfNotOnUIThread(nameof(SetBreakpoint));
        var args = ReadArgs(argumentsJson);
        string file = Trimmed(JsonScanner.Get(args, "file_path"));
        int line = JsonScanner.GetInt(args, "line", 0);
        // An absent condition becomes "", which the Add call takes as no condition.
        string condition = Trimmed(JsonScanner.Get(args, "condition")) ?? "";

        // The file must exist on disk; a missing path argument produces "File not found: " with
        // nothing after the colon.
        if (file == null || !File.Exists(file)) return Simple($"File not found: {file}");
        if (line <= 0) return Simple("Line must be >= 1");

        // Relative paths resolve against the process's current directory, so callers should send
        // absolute paths.
        string normalized = Path.GetFullPath(file);
        int added = 0;
        try
        {
            // Breakpoints.Add(Function, File, Line, Column, Condition, ConditionType, Language, Data,
            // DataCount, Address, HitCount, HitCountType).
            var bps = _dte.Debugger.Breakpoints.Add(
                "",
                normalized,
                line,
                1,
                condition,
                EnvDTE.dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue,
                "",
                "",
                1,
                "",
                0,
                EnvDTE.dbgHitCountType.dbgHitCountTypeNone);
            // Add returns the breakpoints it created; if Count cannot be read, one is assumed.
            if (bps != null)
            {
                try { added = bps.Count; } catch { added = 1; }
            }
        }
        catch (Exception ex)
        {
            return new JsonWriter().BeginObject().Prop("error", $"Breakpoints.Add failed: {ex.Message}")
                .Prop("success", false).Prop("filePath", normalized).Prop("line", line).EndObject().ToString();
        }

        // success is false with no error field when Add returned null or an empty collection.
        return Finish(new JsonWriter().BeginObject().Prop("success", added > 0)
            .Prop("filePath", normalized).Prop("line", line).Prop("condition", condition)
            .Prop("breakpointsAdded", added));
    }

    // ---------------------------------------------------------- clear_breakpoint (SYNCHRONOUS)

    public string ClearBreakpoint(string argumentsJson)
    {
        // Removes breakpoints in one file, either all of them or only those on a given line.
        ThreadHelper.ThrowIfNotOnUIThread(nameof(ClearBreakpoint));
        var args = ReadArgs(argumentsJson);
        string file = Trimmed(JsonScanner.Get(args, "file_path"));
        int line = JsonScanner.GetInt(args, "line", 0);
        // line is optional here; a missing or zero line means every breakpoint in the file.
        if (file == null) return Simple("file_path is required");

        // Normalized the same way as SetBreakpoint so a breakpoint added with a relative path can
        // be cleared with the same path.
        string normalized = Path.GetFullPath(file);
        var matching = new List<EnvDTE.Breakpoint>();
        try
        {
            foreach (EnvDTE.Breakpoint bp in _dte.Debugger.Breakpoints)
            {
                try
                {
                    // File paths match case-insensitively, so C:\A.cs and c:\a.cs refer to the
                    // same breakpoints.
                    if (string.Equals(bp.File, normalized, StringComparison.OrdinalIgnoreCase))
                    {
                        if (line <= 0 || bp.FileLine == line) matching.Add(bp);
                    }
                }
                catch { /* invalid-state row; skip */ }
            }
        }
        catch (Exception ex)
        {
            return new JsonWriter().BeginObject()
                .Prop("error", $"Could not enumerate breakpoints: {ex.Message}")
                .Prop("success", false).Prop("filePath", normalized).EndObject().ToString();
        }

        // No match is not an error: the reply is success with removedCount 0.
        if (matching.Count == 0)
            return Finish(new JsonWriter().BeginObject().Prop("success", true)
                .Prop("note", "No matching breakpoints found.")
                .Prop("filePath", normalized).Prop("line", line).Prop("removedCount", 0));

        int removed = 0;
        var errors = new List<string>();
        // Deletion happens after the enumeration has finished, so the live Breakpoints collection
        // is not changed inside its own foreach.
        foreach (var bp in matching)
        {
            string bpName = null;
            // Captured before Delete for the error text; if unreadable the entry starts with an
            // empty name.
            try { bpName = bp.File + ":" + bp.FileLine.ToString(CultureInfo.InvariantCulture); } catch { /* invalid row */ }
            try { bp.Delete(); removed++; }
            catch (Exception ex) { errors.Add(bpName + " -- " + ex.Message); }
        }
        // success means at least one deletion; partial failures still succeed and list the
        // failures under errors.
        var w = new JsonWriter().BeginObject().Prop("success", removed > 0)
            .Prop("filePath", normalized).Prop("line", line).Prop("removedCount", removed);
        WriteStrings(w, "errors", errors);
        return Finish(w);
    }

    public string ListBreakpoints(string argumentsJson)
    {
        // Lists every breakpoint with file, line, condition, enabled flag and name; the argument
        // string is not read.
        ThreadHelper.ThrowIfNotOnUIThread(nameof(ListBreakpoints));
        var w = new JsonWriter().BeginObject().Prop("success", true);
        // Rows are collected as writer callbacks so count can be written before the array; fields
        // are read now, inside the enumeration, and only serialized later.
        var items = new List<Action<JsonWriter>>();
        try
        {
            foreach (EnvDTE.Breakpoint bp in _dte.Debugger.Breakpoints)
            {
                // Each field is read on its own; one failing property leaves only that field null,
                // and enabled defaults to true.
                string file = null; int? line = null; string condition = null; string name = null;
                bool enabled = true;
                try { file = bp.File; } catch { /* invalid row */ }
                try { line = bp.FileLine; } catch { /* invalid row */ }
                try { condition = bp.Condition; } catch { /* may be empty */ }
                try { enabled = bp.Enabled; } catch { /* assume enabled */ }
                try { name = bp.Name; } catch { /* file:line fallback at serializer */ }
                items.Add(e => e.BeginObject()
                    .Prop("file", file).Prop("line", line).Prop("condition", condition)
                    .Prop("enabled", enabled).Prop("name", name)
                    .EndObject());
            }
        }
        catch { /* empty list */ }
        w.Prop("count", items.Count).Name("breakpoints").BeginArray();
        foreach (var it in items) it(w);
        w.EndArray();
        return Finish(w);
    }

    // ---------------------------------------------------------- get_callstack / get_locals / get_debug_variable

    public string GetCallStack(string argumentsJson)
    {
        // Lists the current thread's real frames up to a limit, with placeholder rows reported
        // separately and a flag for rows left unexamined.
        ThreadHelper.ThrowIfNotOnUIThread(nameof(GetCallStack));
        var args = ReadArgs(argumentsJson);
        int limit = JsonScanner.GetInt(args, "limit", 100);
        // Zero or negative limits fall back to 100 rather than returning an empty stack.
        if (limit <= 0) limit = 100;

        int mode = ReadMode();
        // The stack is only readable in break mode; other modes get an error carrying the mode.
        if (mode != 2) return ModeError($"Debugger is not paused at a breakpoint (mode={ModeName(mode)}). The call stack is only available in break mode.", mode);

        EnvDTE.Thread thread = null;
        // A null thread and a throwing read are treated the same: a "No current thread." error.
        try { thread = _dte.Debugger.CurrentThread; } catch { /* racing */ }
        if (thread == null) return Simple("No current thread.");

        int? threadId = null; string threadName = null;
        try { threadId = thread.ID; } catch { /* racing VS shutdown */ }
        try { threadName = thread.Name; } catch { /* unnamed thread */ }

        // Rows are kept as writer callbacks so the counts can be written before the frames array.
        var frames = new List<Action<JsonWriter>>();
        var placeholders = new List<string>();            // [External Code] / [Frames below may be incorrect] ...
        // Counts placeholder rows too, so it can be compared with the raw frame count for
        // truncation.
        int scanned = 0;                                  // raw rows examined, real or not
        try
        {
            foreach (EnvDTE.StackFrame f in thread.StackFrames)
            {
                string fn = null; string module = null; string language = null;
                try { fn = f.FunctionName; } catch { /* native frame */ }
                try { module = f.Module; } catch { /* native frame */ }
                scanned++;

                // Unmapped frames come back as literal text, not as failures:
                //   [External Code]  &  [Frames below may be incorrect and/or missing, no symbols loaded ...]
                // They are listed separately so frame indexes count real frames only.
                if (IsPlaceholderRow(fn, module))
                {
                    placeholders.Add(fn);
                    continue;
                }
                try { language = f.Language; } catch { /* provider-specific */ }

                int? localsCount = null, argsCount = null;
                try { localsCount = f.Locals.Count; } catch { /* lazy/native frames can't be enumerated */ }
                try { argsCount = f.Arguments.Count; } catch { /* same */ }

                // The index counts real frames only: for raw rows [External Code], Main, the Main
                // frame gets index 0, which is what SelectFrame expects.
                int snapshotIndex = frames.Count;   // capture by value for the closure
                frames.Add(e => e.BeginObject().Prop("index", snapshotIndex)
                    .Prop("function", fn).Prop("module", module).Prop("language", language)
                    .Prop("localsCount", localsCount).Prop("argsCount", argsCount).EndObject());
                // The limit counts real frames, so placeholders never use up the budget; with
                // limit 2 the loop stops after the second real frame.
                if (frames.Count >= limit) break;
            }
        }
        catch { /* enumeration may bail mid-iteration */ }

        // If Count cannot be read, the rows actually scanned stand in for the raw count, which
        // makes truncated false.
        int rawCount = scanned;
        try { rawCount = thread.StackFrames.Count; } catch { /* enumeration died but already counted what it saw */ }

        var w = new JsonWriter().BeginObject()
            .Prop("success", true).Prop("debugMode", mode).Prop("debugModeName", ModeName(mode))
            .Prop("threadId", threadId).Prop("threadName", threadName)
            .Prop("frameCount", frames.Count)
            .Prop("returnedCount", frames.Count).Prop("rawFrameCount", rawCount);
        WriteStrings(w, "placeholders", placeholders);   // [External Code], [Frames below may be incorrect...]
        w.Name("frames").BeginArray();
        foreach (var frame in frames) frame(w);
        w.EndArray();
        // truncated = stack rows that were never examined because the limit was reached.
        w.Prop("truncated", scanned < rawCount);
        return Finish(w);
    }

    /// <summary>True for the synthetic rows VS emits when it cannot map a stretch of the call chain to
    /// user code: they carry no module and the whole name is in brackets, e.g. [External Code].</summary>
    private static bool IsPlaceholderRow(string function, string module)
    {
        // A frame with any module is real even when its name is bracketed; only module-less rows
        // can be placeholders.
        if (!string.IsNullOrWhiteSpace(module)) return false;
        string t = (function ?? "").Trim();
        // E.g. "[External Code]" with a null module is a placeholder, while "Main" or "[Foo" is
        // not.
        return t.StartsWith("[", StringComparison.Ordinal) && t.EndsWith("]", StringComparison.Ordinal);
    }

    /// <summary>Real frames only, index-aligned with get_call_stack and with every "frame" argument.</summary>
    private List<EnvDTE.StackFrame> RealFrames()
    {
        // Uses the same placeholder filter as GetCallStack but has no limit, so index N here is
        // index N there even past that tool's limit.
        ThreadHelper.ThrowIfNotOnUIThread(nameof(RealFrames));
        var real = new List<EnvDTE.StackFrame>();
        try
        {
            // A null current thread throws here and is caught, giving an empty list and an
            // out-of-range error in SelectFrame.
            foreach (EnvDTE.StackFrame f in _dte.Debugger.CurrentThread.StackFrames)
            {
                string fn = null, module = null;
                try { fn = f.FunctionName; } catch { /* native frame */ }
                try { module = f.Module; } catch { /* native frame */ }
                if (!IsPlaceholderRow(fn, module)) real.Add(f);
            }
        }
        catch { /* enumeration may bail */ }
        return real;
    }

    /// <summary>
    /// Reads the locals of the current frame, or of the frame picked by the optional "frame"
    /// argument, in break mode only.
    /// </summary>
    public string GetLocals(string argumentsJson)
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(GetLocals));
        var args = ReadArgs(argumentsJson);
        int mode = ReadMode();
        if (mode != 2) return ModeError($"Debugger is not paused at a breakpoint (mode={ModeName(mode)}). Locals are only available in break mode.", mode);

        int? frameIndex;
        // May change Debugger.CurrentStackFrame before the read; a bad index returns its error
        // before anything is read.
        string frameError = SelectFrame(args, out frameIndex);
        if (frameError != null) return frameError;

        // After a successful selection this returns the selected frame, not necessarily the top
        // one.
        var frame = CurrentFrame();
        if (frame == null) return Simple("No current stack frame.");

        var locals = ReadLocals(frame);
        var w = new JsonWriter().BeginObject()
            .Prop("success", true).Prop("debugMode", mode).Prop("debugModeName", ModeName(mode));
        WriteFrame(w, "frame", frame);
        if (frameIndex.HasValue) w.Prop("frameIndex", frameIndex.Value);
        w.Prop("count", locals.Count);
        WriteVariables(w, "locals", locals);
        return Finish(w);
    }

    /// <summary>
    /// Evaluates one expression in the selected frame, falling back to a matching local, or lists
    /// every local when no name is given.
    /// </summary>
    public string GetDebugVariable(string argumentsJson)
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(GetDebugVariable));
        var args = ReadArgs(argumentsJson);
        string name = Trimmed(JsonScanner.Get(args, "name"));
        int mode = ReadMode();
        if (mode != 2)
        {
            // The message depends on the mode: run (3) asks for a pause, design (1) asks to start
            // debugging, anything else reports the raw number.
            string reason = mode == 3 ? "Debuggee is running. Pause execution (Break All) or hit a breakpoint, then retry."
                          : mode == 1 ? "Debugger is not running. Start debugging (F5) and hit a breakpoint, then retry."
                          : $"Debugger not in break mode (mode={mode})";
            return Finish(new JsonWriter().BeginObject().Prop("error", reason).Prop("debugMode", mode).Prop("debugModeName", ModeName(mode)));
        }

        int? frameIndex;
        // Frame selection happens before evaluation so the expression is evaluated in the chosen
        // frame.
        string frameError = SelectFrame(args, out frameIndex);
        if (frameError != null) return frameError;

        // May be null; WriteFrame then writes a frame object whose three fields are null.
        var frame = CurrentFrame();
        if (name != null)
        {
            // Try expression evaluation first so a caller can pick fields/members of locals without a separate tool.
            var expr = Evaluate(name);
            if (expr == null)
            {
                // Fallback: maybe the name refers to a local we already have.
                var locals = frame != null ? ReadLocals(frame) : new List<Variable>();
                Variable match = null;
                var names = new List<string>();
                foreach (var v in locals)
                {
                    names.Add(v.Name);
                    // Names are collected only up to the first match, but the list is only
                    // reported when there was no match, so then it holds every local.
                    if (v.Name == name) { match = v; break; }
                }
                if (match == null)
                {
                    var nfw = new JsonWriter().BeginObject()
                        .Prop("error", $"Variable '{name}' could not be evaluated in the current frame.");
                    WriteStrings(nfw, "availableVariables", names);
                    nfw.Prop("debugMode", mode).Prop("debugModeName", ModeName(mode));
                    WriteFrame(nfw, "frame", frame);
                    if (frameIndex.HasValue) nfw.Prop("frameIndex", frameIndex.Value);
                    return Finish(nfw);
                }
                expr = match;
            }
            var nw = new JsonWriter().BeginObject()
                .Prop("vsProcessId", CurrentProcessId()).Prop("bindingMethod", "vsix-inproc")
                .Prop("debugMode", mode).Prop("debugModeName", ModeName(mode));
            WriteFrame(nw, "frame", frame);
            if (frameIndex.HasValue) nw.Prop("frameIndex", frameIndex.Value);
            // The variable object is written right after its property name, so WriteVariable must
            // not add a name of its own.
            nw.Prop("source", "expression").Name("variable"); WriteVariable(nw, expr);
            return nw.EndObject().ToString();
        }
        // No name given: every local in the selected frame is returned.
        var locs = frame != null ? ReadLocals(frame) : new List<Variable>();
        var fw = new JsonWriter().BeginObject().Prop("vsProcessId", CurrentProcessId()).Prop("bindingMethod", "vsix-inproc")
            .Prop("debugMode", mode).Prop("debugModeName", ModeName(mode));
        WriteFrame(fw, "frame", frame);
        if (frameIndex.HasValue) fw.Prop("frameIndex", frameIndex.Value);
        fw.Prop("source", "locals").Prop("count", locs.Count); WriteVariables(fw, "locals", locs);
        return fw.EndObject().ToString();
    }

    /// <summary>Selects which call-stack frame get_locals and get_debug_variable read, via
    /// Debugger.CurrentStackFrame. Absent leaves the frame alone (the top); an out-of-range index refuses without
    /// side effects. Execution stays where it was -- only the frame being read changes.</summary>
    private string SelectFrame(Dictionary<string, string> args, out int? frameIndex)
    {
        // Selects a frame only when the argument is present and not JSON null; otherwise the
        // debugger's current frame is left as it is.
        ThreadHelper.ThrowIfNotOnUIThread(nameof(SelectFrame));
        frameIndex = null;
        string raw = JsonScanner.GetRaw(args, "frame");
        if (raw == null || JsonScanner.AsString(raw) == null) return null;   // absent or null: the default frame

        // A non-integer value becomes -1 and so is reported as out of range.
        int want = JsonScanner.AsInt(raw, -1);
        var frames = RealFrames();
        // With 3 real frames the valid range is 0-2; with none the message reads "0-0" because of
        // Math.Max.
        if (want < 0 || want >= frames.Count)
            return Simple($"frame {JsonScanner.AsString(raw)} is out of range: the current thread has {frames.Count} frames " +
                          $"(0-{Math.Max(0, frames.Count - 1)}, as get_call_stack numbers them).");
        // Assigning the frame object from RealFrames moves the debugger's view, not execution.
        try { _dte.Debugger.CurrentStackFrame = frames[want]; }
        catch (Exception ex) { return Simple($"Could not select frame {want}: {ex.Message}"); }
        frameIndex = want;
        return null;
    }

    /// <summary>
    /// Returns a snapshot of one evaluated expression, or null when it cannot be evaluated at all.
    /// </summary>
    private Variable Evaluate(string expression)
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(Evaluate));
        try
        {
            // timeout=1000 bounds how long the evaluation may take.
            var expr = _dte.Debugger.GetExpression(expression, true, 1000);
            // A null or invalid result returns null so GetDebugVariable can try the locals
            // instead.
            if (expr == null || !expr.IsValidValue) return null;
            // Starts with the caller's text as the name so the snapshot has one even if the
            // debugger's name cannot be read.
            var v = new Variable { Name = expression };
            try { v.Value = expr.Value; } catch { /* object may explode on enumerate */ }
            try { v.Type = expr.Type; } catch { /* same */ }
            // Prefer the name the debugger reports, when it has one.
            try { if (!string.IsNullOrEmpty(expr.Name)) v.Name = expr.Name; } catch { /* same */ }
            return v;
        }
        catch { return null; }
    }

    /// <summary>Walks frame.Locals (an EnvDTE.Expressions collection with 1-based indexing) and snapshots
    /// every named entry into a plain Variable, so callers get plain strings.</summary>
    private static List<Variable> ReadLocals(EnvDTE.StackFrame frame)
    {
        // Per-item failures drop only that item, and a collection-level failure keeps the items
        // already read.
        ThreadHelper.ThrowIfNotOnUIThread(nameof(ReadLocals));
        var list = new List<Variable>();
        try
        {
            var items = frame.Locals;
            int count = items.Count;
            // Runs from 1 to count inclusive because Item is 1-based; count 3 reads items 1, 2 and
            // 3.
            for (int i = 1; i <= count; i++)
            {
                try
                {
                    var expr = items.Item(i);
                    var v = new Variable();
                    try { v.Name = expr.Name; } catch { /* unresolved name */ }
                    try { v.Type = expr.Type; } catch { /* type quality */ }
                    try { v.Value = expr.Value; } catch { /* enumeration may throw mid-evaluation */ }
                    // Entries without a readable name are dropped, so the list can be shorter than
                    // the collection's count.
                    if (!string.IsNullOrEmpty(v.Name)) list.Add(v);
                }
                catch { /* per-local, ignore */ }
            }
        }
        catch { /* collection itself bailed; return whatever we got */ }
        return list;
    }

    // ---------------------------------------------------------- hot_reload (SYNCHRONOUS)

    public string HotReload(string argumentsJson)
    {
        // Saves all documents and asks the debugger to apply code changes to the running session,
        // reporting the mode before and after.
        ThreadHelper.ThrowIfNotOnUIThread(nameof(HotReload));
        int modeBefore = ReadMode();
        // Hot Reload needs an active session; break and run mode both proceed, only design mode
        // (1) refuses.
        if (modeBefore == 1)
            return ModeError("No debug session is active. Hot Reload applies code changes to a running debuggee; start debugging (F5) first.", modeBefore);

        // Edits in open editors are written out before the apply; a failing save is ignored.
        try { _dte.ExecuteCommand("File.SaveAll", ""); } catch { /* nothing to save */ }
        try
        {
            // Called directly and not settled: the mode is read once straight afterwards.
            _dte.ExecuteCommand("Debug.ApplyCodeChanges", "");
        }
        catch (Exception ex)
        {
            return ModeError($"Debug.ApplyCodeChanges failed: {ex.Message}. VS may reject the apply if any edit is a 'rude edit' (changes to method signatures, types, or other patterns Hot Reload can't apply at runtime). Check VS's Hot Reload status indicator.", modeBefore);
        }

        // Read immediately, so it reflects the mode right after the command returned.
        int modeAfter = ReadMode();
        return Finish(new JsonWriter().BeginObject().Prop("success", true)
            .Prop("command", "Debug.ApplyCodeChanges")
            .Prop("debugModeBefore", modeBefore).Prop("debugModeAfter", modeAfter).Prop("debugModeName", ModeName(modeAfter))
            .Prop("note", "Applied code changes to the running debuggee. If a change didn't take effect, VS may have flagged it as a 'rude edit' that requires restart; check VS's Hot Reload status."));
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>Reads Debugger.CurrentMode on the main thread until <paramref name="settled"/> accepts it or the
    /// timeout passes. Between reads it waits up to 250ms on the event journal for debugger events (or simply
    /// waits, when there is no journal); a "break" or "design" event marks the debugger as stopped.</summary>
    private async Task<int> SettleAsync(long cursor, TimeSpan timeout, Func<int, bool, bool> settled, CancellationToken ct)
    {
        // Polls until the predicate accepts a mode or the deadline passes, returning the last mode
        // read either way, so callers must compare it themselves.
        DateTime deadline = DateTime.UtcNow + timeout;
        // stopped only ever goes from false to true, so one break or design event counts for the
        // rest of the wait.
        bool stopped = false;
        while (true)
        {
            // CurrentMode is a DTE read and must happen on the UI thread.
            await _jtf.SwitchToMainThreadAsync(ct);
            int mode = ReadMode();
            // Leaves the UI thread before evaluating and waiting, so the debugger and shell can
            // make progress while this method waits.
            await TaskScheduler.Default;
            if (settled(mode, stopped)) return mode;

            TimeSpan remaining = deadline - DateTime.UtcNow;
            // At the deadline the last read mode is returned even if the predicate rejected it.
            if (remaining <= TimeSpan.Zero) return mode;
            // Waits at most 250ms per round; with 100ms left the final slice is 100ms, so a 2.5s
            // timeout takes about ten rounds.
            TimeSpan slice = remaining < TimeSpan.FromMilliseconds(250) ? remaining : TimeSpan.FromMilliseconds(250);

            if (_journal != null)
            {
                // Returns early when debugger events arrive after cursor, or empty when the slice
                // runs out.
                var events = await _journal.WaitAsync(cursor, DebuggerOnly, slice, 0, ct);
                if (events.Count > 0)
                {
                    // Moving the cursor to the last event's sequence stops the same events from
                    // being returned again.
                    cursor = events[events.Count - 1].Seq;
                    // Only break and design events count as stopping; other debugger events just
                    // wake the loop early.
                    if (events.Any(e => e.Type == "break" || e.Type == "design")) stopped = true;
                }
            }
            else
            {
                // Without a journal there are no events to wait on, so the loop just sleeps the
                // slice.
                await Task.Delay(slice, ct);
                // Counted as stopped after the first sleep so step predicates can still settle on
                // mode alone.
                stopped = true;
            }
        }
    }

    /// <summary>
    /// Accepts design, break and run only, so the unreadable value 0 and other unknown modes never
    /// settle Continue.
    /// </summary>
    private static bool IsSettled(int mode) => mode == 1 || mode == 2 || mode == 3;

    /// <summary>
    /// Any failure reads as 0, which matches no known mode and so fails every mode check in the
    /// handlers.
    /// </summary>
    private int ReadMode()
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(ReadMode));
        try { return (int)_dte.Debugger.CurrentMode; } catch { return 0; }
    }

    /// <summary>
    /// Null whenever the frame cannot be read, e.g. in run mode, where callers avoid calling it.
    /// </summary>
    private EnvDTE.StackFrame CurrentFrame()
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(CurrentFrame));
        try { return _dte.Debugger.CurrentStackFrame; } catch { return null; }
    }

    /// <summary>
    /// A throwing Solution read counts as no open solution.
    /// </summary>
    private bool SolutionIsOpen()
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(SolutionIsOpen));
        try { return _dte.Solution != null && _dte.Solution.IsOpen; } catch { return false; }
    }

    /// <summary>
    /// Maps dbgEventReason values to names; WriteStateInfo only calls it for positive reasons, and
    /// unknown ones render as unknown(n).
    /// </summary>
    private static string BreakReasonName(int reason) => reason switch
    {
        1 => "None",
        2 => "Go",
        3 => "AttachProgram",
        4 => "DetachProgram",
        5 => "LaunchProgram",
        6 => "EndProgram",
        7 => "StopDebugging",
        8 => "Step",
        9 => "Breakpoint",
        10 => "ExceptionThrown",
        11 => "ExceptionNotHandled",
        12 => "UserBreak",
        13 => "ContextSwitch",
        _ => "unknown(" + reason.ToString(CultureInfo.InvariantCulture) + ")",
    };

    /// <summary>
    /// Writes an object with function, module and language; a null frame yields an object of nulls,
    /// not a JSON null.
    /// </summary>
    private static void WriteFrame(JsonWriter w, string name, EnvDTE.StackFrame frame)
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(WriteFrame));
        string fn = null, module = null, language = null;
        if (frame != null)
        {
            try { fn = frame.FunctionName; } catch { /* native frame */ }
            try { module = frame.Module; } catch { /* native frame */ }
            try { language = frame.Language; } catch { /* provider-specific */ }
        }
        w.Name(name).BeginObject().Prop("function", fn).Prop("module", module).Prop("language", language).EndObject();
    }

    /// <summary>
    /// Writes a bare object with no property name, so the caller must already have written one or
    /// be inside an array.
    /// </summary>
    private static void WriteVariable(JsonWriter w, Variable v)
    {
        w.BeginObject().Prop("name", v.Name).Prop("type", v.Type).Prop("value", v.Value).EndObject();
    }

    /// <summary>
    /// Writes the named array of variable objects; an empty list gives an empty array.
    /// </summary>
    private static void WriteVariables(JsonWriter w, string name, List<Variable> list)
    {
        w.Name(name).BeginArray();
        foreach (var v in list) WriteVariable(w, v);
        w.EndArray();
    }

    /// <summary>
    /// Internal so StartupResult, and any other class in the assembly, can write string lists the
    /// same way; null entries pass to Value unchanged.
    /// </summary>
    internal static void WriteStrings(JsonWriter w, string name, IEnumerable<string> values)
    {
        w.Name(name).BeginArray();
        foreach (var s in values) w.Value(s);
        w.EndArray();
    }

    /// <summary>
    /// Error reply that also carries the mode, so the caller can see why the mode check refused.
    /// </summary>
    private static string ModeError(string message, int mode) =>
        new JsonWriter().BeginObject().Prop("error", message).Prop("success", false)
            .Prop("debugMode", mode).Prop("debugModeName", ModeName(mode)).EndObject().ToString();

    /// <summary>
    /// Minimal error reply: just error and success false.
    /// </summary>
    private static string Simple(string message) =>
        new JsonWriter().BeginObject().Prop("error", message).Prop("success", false).EndObject().ToString();

    /// <summary>
    /// Appends the process id and binding method and closes the root object, so callers must not
    /// have closed it already.
    /// </summary>
    private static string Finish(JsonWriter w) => w.Prop("vsProcessId", CurrentProcessId()).Prop("bindingMethod", "vsix-inproc").EndObject().ToString();

    /// <summary>EvaluateExpression returns string variants wrapped in quotes (`"some msg"`); strip the outer
    /// pair so callers see the raw .NET string. Non-string values pass through untouched.</summary>
    private static string Unquote(string value) =>
        value != null && value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"'
            ? value.Substring(1, value.Length - 2)
            : value;

    /// <summary>
    /// Null arguments become "{}" and malformed JSON an empty dictionary, so handlers see missing
    /// arguments instead of an exception; other exception types still propagate.
    /// </summary>
    internal static Dictionary<string, string> ReadArgs(string argumentsJson)
    {
        try { return JsonScanner.ReadObject(argumentsJson ?? "{}"); }
        catch (FormatException) { return new Dictionary<string, string>(); }
    }
    /// <summary>
    /// Blank becomes null; otherwise whitespace is trimmed, then quote characters at either end,
    /// e.g. "  'Debug' " becomes Debug, while "' x '" keeps its inner spaces as " x ".
    /// </summary>
    private static string Trimmed(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim().Trim('\'', '"');
    /// <summary>
    /// The Process object is disposed once its id is read.
    /// </summary>
    private static int CurrentProcessId()
    {
        using (var p = System.Diagnostics.Process.GetCurrentProcess()) return p.Id;
    }

    // ---------------------------------------------------------------- threads / exceptions

    // SYNCHRONOUS, like get_call_stack and get_locals. Switching threads is what lets one stopped thread be
    // examined without resuming the rest.
    public string Threads(string argumentsJson)
    {
        // Lists the current program's threads in break mode and, when thread_id is given, makes
        // that thread current first.
        ThreadHelper.ThrowIfNotOnUIThread(nameof(Threads));
        var args = ReadArgs(argumentsJson);

        int mode = ReadMode();
        // Threads can only be listed in break mode; other modes get an error carrying the mode.
        if (mode != 2) return ModeError($"Threads can only be read while the debugger is paused (mode={ModeName(mode)}). Use debug_break or wait for a breakpoint.", mode);

        EnvDTE.Program program = null;
        // Without a current program there are no threads to list.
        try { program = _dte.Debugger.CurrentProgram; } catch { /* no program under debug */ }
        if (program == null) return Simple("No current program.");

        // 0, absent or unparsable all mean list only, with no switch.
        int wantId = JsonScanner.GetInt(args, "thread_id", 0);
        string switchNote = null;
        int? previousThreadId = null;
        if (wantId != 0)
        {
            // The listing below resolves the same ID from a fresh enumeration; doing it once up front
            // turns "unknown thread" into a failure.
            EnvDTE.Thread target = null;
            try
            {
                foreach (EnvDTE.Thread t in program.Threads)
                {
                    int id = 0;
                    // An unreadable id stays 0, which never matches because wantId is nonzero
                    // here.
                    try { id = t.ID; } catch { /* exited */ }
                    if (id == wantId) { target = t; break; }
                }
            }
            catch { /* enumeration bailed */ }
            // An unknown id fails before anything changes.
            if (target == null) return Simple($"No thread with id {wantId} in the current program.");

            // Read before the switch so the reply can say which thread was current before.
            try { previousThreadId = _dte.Debugger.CurrentThread.ID; } catch { /* no current thread */ }
            try { _dte.Debugger.CurrentThread = target; }
            catch (Exception ex) { return Simple($"Could not switch to thread {wantId}: {ex.Message}"); }
            switchNote = $"Thread {wantId} is now current: get_call_stack, get_locals and get_debug_variable read it.";
        }

        int? currentId = null;
        // Read after any switch, so a successful switch reports the new thread as current.
        try { currentId = _dte.Debugger.CurrentThread.ID; } catch { /* no current thread */ }

        var w = new JsonWriter().BeginObject().Prop("success", true)
            .Prop("debugMode", mode).Prop("debugModeName", ModeName(mode));
        string programName = null;
        try { programName = program.Name; } catch { /* not started */ }
        w.Prop("program", programName).Prop("currentThreadId", currentId);
        if (previousThreadId.HasValue) w.Prop("switchedFromThreadId", previousThreadId.Value);
        if (switchNote != null) w.Prop("note", switchNote);

        int count = 0;
        w.Name("threads").BeginArray();
        try
        {
            foreach (EnvDTE.Thread t in program.Threads)
            {
                int? id = null; string name = null; string location = null; string priority = null;
                bool? alive = null, frozen = null; int? suspendCount = null;
                try { id = t.ID; } catch { /* exited */ }
                try { name = t.Name; } catch { /* unnamed thread */ }
                try { location = t.Location; } catch { /* lazy */ }
                try { priority = t.Priority; } catch { /* provider-specific */ }
                try { alive = t.IsAlive; } catch { /* exited */ }
                try { frozen = t.IsFrozen; } catch { /* provider-specific */ }
                try { suspendCount = t.SuspendCount; } catch { /* provider-specific */ }

                // isCurrent is false for a thread with no readable id and whenever the current id
                // itself could not be read.
                w.BeginObject()
                    .Prop("id", id).Prop("name", string.IsNullOrEmpty(name) ? null : name)
                    .Prop("location", string.IsNullOrEmpty(location) ? null : location)
                    .Prop("isCurrent", id.HasValue && id.Value == currentId);
                // The optional properties are only written when they differ from the usual case:
                // frozen only when true, alive only when false, suspendCount only when above 0.
                if (priority != null) w.Prop("priority", priority);
                if (frozen == true) w.Prop("frozen", true);
                if (alive == false) w.Prop("alive", false);
                if (suspendCount.HasValue && suspendCount.Value > 0) w.Prop("suspendCount", suspendCount.Value);
                w.EndObject();
                count++;
            }
        }
        catch { /* enumeration bailed */ }
        // count is written after the array and counts the rows written before any enumeration
        // failure.
        w.EndArray().Prop("count", count);
        return Finish(w);
    }

    // SYNCHRONOUS: pure reads and one settable list, no VS round trip.
    public string Exceptions(string argumentsJson)
    {
        // Lists, sets or clears break-when-thrown for one exception type within one exception
        // group.
        ThreadHelper.ThrowIfNotOnUIThread(nameof(Exceptions));
        var args = ReadArgs(argumentsJson);
        // No action means list; the value is lowercased, so "Break" and "break" are the same
        // action.
        string action = (Trimmed(JsonScanner.Get(args, "action")) ?? "list").ToLowerInvariant();
        string exception = Trimmed(JsonScanner.Get(args, "type"));
        // The group defaults to the CLR group when not given.
        string group = Trimmed(JsonScanner.Get(args, "group")) ?? ClrExceptionGroup;

        // Exception settings need the Debugger3 interface; when the cast fails this refuses.
        var dbg3 = _dte.Debugger as EnvDTE90.Debugger3;
        if (dbg3 == null) return Simple("This Visual Studio does not expose exception settings through EnvDTE.");

        // Found by enumerating rather than by indexing the collection, which throws on a missing name.
        EnvDTE90.ExceptionSettings eg = null;
        var groups = new List<string>();
        try
        {
            foreach (EnvDTE90.ExceptionSettings g in dbg3.ExceptionGroups)
            {
                string gn = null;
                try { gn = g.Name; } catch { /* provider-specific */ }
                if (gn == null) continue;
                groups.Add(gn);
                // The first group whose name matches case-insensitively is used, while every name
                // is still collected for the not-found reply.
                if (eg == null && string.Equals(gn, group, StringComparison.OrdinalIgnoreCase)) eg = g;
            }
        }
        catch (Exception ex) { return Simple($"Could not read the exception settings: {ex.Message}"); }
        // No matching group: the reply lists every group name read.
        if (eg == null)
        {
            var nf = new JsonWriter().BeginObject().Prop("error", $"No exception group named '{group}'.").Prop("success", false);
            WriteStrings(nf, "groups", groups);
            return nf.EndObject().ToString();
        }

        switch (action)
        {
            case "list":
                return ListBreakWhenThrown(eg);
            case "break":
            case "clear":
                if (exception == null) return Simple($"type is required for action '{action}' (e.g. System.InvalidOperationException).");
                // enable is true for break and false for clear; both need a type name.
                return SetBreakWhenThrown(eg, exception, enable: action == "break");
            default:
                return Simple($"Unknown action '{action}'. Use list, break or clear.");
        }
    }

    /// <summary>
    /// Reports how many settings the group has and, sorted, which of them break when thrown.
    /// </summary>
    private string ListBreakWhenThrown(EnvDTE90.ExceptionSettings group)
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(ListBreakWhenThrown));
        var breaking = new List<string>();
        int total = 0;
        try
        {
            // total counts every row, including ones whose flag could not be read.
            foreach (EnvDTE90.ExceptionSetting e in group)
            {
                total++;
                try { if (e.BreakWhenThrown) breaking.Add(e.Name); }
                catch { /* lazy row */ }
            }
        }
        catch { /* enumeration bailed */ }
        breaking.Sort(StringComparer.Ordinal);   // order must not depend on the engine's internal collection order

        string groupName = null;
        try { groupName = group.Name; } catch { /* provider-specific */ }
        var w = new JsonWriter().BeginObject().Prop("success", true).Prop("action", "list").Prop("group", groupName)
            .Prop("exceptionCount", total).Prop("breakWhenThrownCount", breaking.Count);
        WriteStrings(w, "breakWhenThrown", breaking);
        // The note depends only on whether anything in the group breaks when thrown.
        w.Prop("note", breaking.Count == 0
            ? "Nothing in this group breaks when thrown; exceptions stop the debugger only when unhandled."
            : "These break the debugger at the throw site, even when the exception would be caught.");
        return Finish(w);
    }

    /// <summary>
    /// Finds or adds the exception setting, changes it, then reads it back to confirm the change
    /// held.
    /// </summary>
    private string SetBreakWhenThrown(EnvDTE90.ExceptionSettings group, string exception, bool enable)
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(SetBreakWhenThrown));
        EnvDTE90.ExceptionSetting existing = null;
        try
        {
            foreach (EnvDTE90.ExceptionSetting e in group)
            {
                string en = null;
                try { en = e.Name; } catch { /* lazy row */ }
                // Type names match exactly and case-sensitively, unlike the case-insensitive group
                // match.
                if (string.Equals(en, exception, StringComparison.Ordinal)) { existing = e; break; }
            }
        }
        catch { /* enumeration bailed */ }

        bool added = false;
        if (existing == null)
        {
            // Clearing a type that is not listed succeeds without adding it.
            if (!enable)
                return Finish(new JsonWriter().BeginObject().Prop("success", true)
                    .Prop("action", "clear").Prop("exception", exception).Prop("breakWhenThrown", false)
                    .Prop("note", $"{exception} is not in the exception settings, so it already does not break when thrown."));
            // Only reached when enabling; added marks that this call created the entry.
            try { existing = group.NewException(exception, 0); added = true; }
            catch (Exception ex) { return Simple($"Could not add {exception} to the exception settings: {ex.Message}"); }
        }

        bool previous = false;
        // The value before the change, reported as wasBreakWhenThrown; unreadable counts as false.
        try { previous = existing.BreakWhenThrown; } catch { /* lazy */ }
        try { group.SetBreakWhenThrown(enable, existing); }
        catch (Exception ex) { return Simple($"Could not change {exception}: {ex.Message}"); }

        // Reading it back separates "the engine accepted the write" from "the setting took".
        bool now = enable;
        // Defaults to enable, so an unreadable flag after the write counts as having taken.
        try { now = existing.BreakWhenThrown; } catch { /* unreadable */ }
        // success follows the read-back: setting break but reading false gives success false plus
        // an error.
        var w = new JsonWriter().BeginObject()
            .Prop("success", now == enable).Prop("action", enable ? "break" : "clear")
            .Prop("exception", exception).Prop("breakWhenThrown", now).Prop("wasBreakWhenThrown", previous);
        if (added) w.Prop("added", true);
        if (now != enable)
            w.Prop("error", $"The setting did not take: VS still reports breakWhenThrown={now}.");
        else if (enable)
            w.Prop("note", $"The debugger will now stop where {exception} is thrown. Run, then wait_for_break.");
        return Finish(w);
    }

    // ---------------------------------------------------------------- to_line

    /// <summary>Posts a standard command to the shell's queue instead of executing it inline.</summary>
    private static bool PostCommand(VSConstants.VSStd97CmdID command)
    {
        // Returns true only when the shell accepted the command onto its queue; that says nothing
        // about whether it has run yet.
        ThreadHelper.ThrowIfNotOnUIThread(nameof(PostCommand));
        // Without the UI shell service there is no queue to post to, and the caller treats false
        // as not queued.
        var shell = Package.GetGlobalService(typeof(SVsUIShell)) as IVsUIShell;
        if (shell == null) return false;
        // The command id is looked up within the standard 97 command set group.
        Guid group = VSConstants.GUID_VSStandardCommandSet97;
        object arg = null;
        return ErrorHandler.Succeeded(shell.PostExecCommand(ref group, (uint)command, 0, ref arg));
    }

    /// <summary>True while Visual Studio is showing a modal dialog.</summary>
    internal static bool IsModal()
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(IsModal));
        try
        {
            var shell = Package.GetGlobalService(typeof(SVsShell)) as IVsShell;
            // Modal only when GetProperty returned 0 and the value is a boolean true; any other
            // result or failure counts as not modal.
            return shell != null
                && shell.GetProperty((int)__VSSPROPID4.VSSPROPID_IsModal, out object value) == 0
                && value is bool modal && modal;
        }
        catch { return false; }
    }

    /// <summary>Whether a named command is enabled; an unknown command counts as available.</summary>
    private bool CommandIsAvailable(string name)
    {
        // Any failure reading the command, not only an unknown name, also counts as available, so
        // a failed probe never blocks the caller.
        ThreadHelper.ThrowIfNotOnUIThread(nameof(CommandIsAvailable));
        try
        {
            var command = _dte.Commands.Item(name, 0);
            return command != null && command.IsAvailable;
        }
        catch { return true; }
    }

    // Moves execution to a line: set_next_statement (posted rather than called, since calling it can block
    // for minutes against a busy debug engine) or run_to (Run To Cursor).
    public async Task<string> ToLineAsync(string argumentsJson, CancellationToken ct)
    {
        // Validates arguments off the UI thread, puts the caret on the target line, triggers the
        // move, waits for it to land and reports where the debugger ended up.
        var args = ReadArgs(argumentsJson);
        string file = Trimmed(JsonScanner.Get(args, "file_path"));
        int line = JsonScanner.GetInt(args, "line", 0);
        // No mode means set_next_statement; the value is lowercased before the check.
        string mode = (Trimmed(JsonScanner.Get(args, "mode")) ?? "set_next_statement").ToLowerInvariant();

        // Argument checks run before any UI-thread work, so a bad mode, file or line changes
        // nothing.
        if (mode != "set_next_statement" && mode != "run_to")
            return Simple($"Unknown mode '{mode}'. Use set_next_statement or run_to.");
        if (file == null || !File.Exists(file)) return Simple($"File not found: {file}");
        if (line <= 0) return Simple("Line must be >= 1");

        await _jtf.SwitchToMainThreadAsync(ct);
        int modeBefore = ReadMode();
        // Both modes need the debugger paused; nothing is opened or moved otherwise.
        if (modeBefore != 2)
            return ModeError($"The debugger must be paused to move execution (mode={ModeName(modeBefore)}).", modeBefore);

        string normalized = Path.GetFullPath(file);
        // Recorded before the move so the reply and the dialog error can name the method execution
        // started in.
        var frameBefore = CurrentFrame();
        string functionBefore = null;
        try { functionBefore = frameBefore?.FunctionName; } catch { /* native frame */ }

        int? caretLine = null, caretColumn = null;
        string caretDocument = null;
        try
        {
            // Opening and activating the file makes it the active document, because both commands
            // act at the active document's caret.
            _dte.ItemOperations.OpenFile(normalized, "{00000000-0000-0000-0000-000000000000}")?.Activate();
            var selection = _dte.ActiveDocument?.Selection as EnvDTE.TextSelection;
            if (selection == null) return Simple($"Could not place the caret in {normalized}.");
            // GotoLine then StartOfLine to the first text puts the caret after any indentation
            // instead of at column 1.
            selection.GotoLine(line, false);
            selection.StartOfLine(EnvDTE.vsStartOfLineOptions.vsStartOfLineOptionsFirstText, false);
            // The caret position is read back and reported, so a caller can see exactly where the
            // command acted.
            try { caretLine = selection.CurrentLine; } catch { /* unreadable */ }
            try { caretColumn = selection.CurrentColumn; } catch { /* unreadable */ }
            try { caretDocument = _dte.ActiveDocument?.FullName; } catch { /* unreadable */ }
        }
        catch (Exception ex)
        {
            return Simple($"Could not open {normalized} at line {line}: {ex.Message}");
        }

        // Taken before the move so run_to's settle only sees events raised after it.
        long cursor = _journal?.CurrentSeq ?? 0;
        // A disabled command means Visual Studio would refuse the move; the refusal is reported
        // here before anything is posted.
        if (mode == "set_next_statement" && !CommandIsAvailable("Debug.SetNextStatement"))
            return new JsonWriter().BeginObject()
                .Prop("error", $"Visual Studio will not set the next statement here: the command is disabled with the caret at line {caretLine} of {Path.GetFileName(normalized)}. The usual causes are a line with no executable code on it, or one outside the method the debugger is paused in. Nothing was changed.")
                .Prop("success", false).Prop("filePath", normalized).Prop("line", line)
                .Prop("caretDocument", caretDocument).Prop("caretLine", caretLine).Prop("caretColumn", caretColumn)
                .Prop("debugMode", modeBefore).Prop("debugModeName", ModeName(modeBefore)).EndObject().ToString();

        bool queued = false;
        try
        {
            if (mode == "set_next_statement")
            {
                // Queued instead of run inline; a false result means the shell did not accept it
                // and nothing moved.
                queued = PostCommand(VSConstants.VSStd97CmdID.SetNextStatement);
                if (!queued)
                    return Simple("Could not queue Set Next Statement: Visual Studio's command shell did not accept it. Nothing was changed.");
            }
            else
            {
                // false means RunToCursor returns without waiting for the line to be reached.
                _dte.Debugger.RunToCursor(false);
            }
        }
        catch (Exception ex)
        {
            return new JsonWriter().BeginObject()
                .Prop("error", (mode == "set_next_statement" ? "Set Next Statement" : "Run To Cursor") + " failed: " + ex.Message)
                .Prop("success", false).Prop("filePath", normalized).Prop("line", line)
                .Prop("caretDocument", caretDocument).Prop("caretLine", caretLine).Prop("caretColumn", caretColumn)
                .Prop("debugMode", modeBefore).Prop("debugModeName", ModeName(modeBefore)).EndObject().ToString();
        }

        int? settledAfterMs = null;
        bool dialogOpen = false;
        // Waits up to SetNextStatementSettle for either a modal dialog or Debug.StepOver becoming
        // available, polling every 50ms.
        if (mode == "set_next_statement")
        {
            // The posted command runs once the shell gets to it; the debugger is back in control when stepping is
            // available again. A modal dialog means Visual Studio refused the move.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                // Leaving the UI thread during the delay lets the shell run the posted command,
                // which needs that thread.
                await TaskScheduler.Default;
                await Task.Delay(50, ct);
                await _jtf.SwitchToMainThreadAsync(ct);
                // Checked before StepOver, so a dialog ends the wait even if stepping also looks
                // available.
                dialogOpen = IsModal();
                if (dialogOpen) break;
                // StepOver being available is taken as the debugger being back in control; the
                // elapsed time is recorded for the reply.
                if (CommandIsAvailable("Debug.StepOver"))
                {
                    settledAfterMs = (int)watch.ElapsedMilliseconds;
                    break;
                }
                // After the limit the loop gives up with settledAfterMs still null, which selects
                // the not-yet-settled note below.
                if (watch.Elapsed >= SetNextStatementSettle) break;
            }
        }

        int modeAfter;
        if (mode == "set_next_statement")
        {
            // A single main-thread mode read; no settle is needed because the wait loop above
            // already waited.
            modeAfter = await _jtf.RunAsync(async () =>
            {
                await _jtf.SwitchToMainThreadAsync(ct);
                return ReadMode();
            });
        }
        else
        {
            // run_to settles like a step: a stopping event must be seen and the mode must be break
            // or design, within 2.5s.
            modeAfter = await SettleAsync(cursor, TimeSpan.FromSeconds(2.5),
                (m, stopped) => stopped && (m == 2 || m == 1), ct);
        }

        await _jtf.SwitchToMainThreadAsync(ct);
        // success is false only when a dialog was seen; a set_next_statement that did not settle
        // in time still counts as success.
        var w = new JsonWriter().BeginObject().Prop("success", !dialogOpen).Prop("mode", mode)
            .Prop("filePath", normalized).Prop("line", line)
            .Prop("debugModeBefore", modeBefore).Prop("debugModeAfter", modeAfter).Prop("debugModeName", ModeName(modeAfter))
            .Prop("functionBefore", functionBefore);
        if (mode == "set_next_statement")
        {
            w.Prop("queued", queued).Prop("debuggerSettledAfterMs", settledAfterMs);
            if (dialogOpen)
            {
                w.Prop("vsDialogOpen", true).Prop("caretDocument", caretDocument).Prop("caretLine", caretLine).Prop("caretColumn", caretColumn)
                    .Prop("error", $"Visual Studio refused to set the next statement to line {line} of {Path.GetFileName(normalized)} and is showing a dialog about it, which someone has to dismiss -- until they do, tools served through PowerShell are refused. Execution did NOT move. The usual causes are a line with no executable code on it, or one outside {functionBefore ?? "the current method"}.");
            }
        }
        // The frame is only read in break mode; otherwise an all-null frame object is written.
        WriteFrame(w, "frame", modeAfter == 2 ? CurrentFrame() : null);
        // run_to still in run mode after 2.5s means the line has not been reached yet, not that it
        // failed.
        if (mode == "run_to" && modeAfter == 3)
        {
            w.Prop("note", "Still running after 2.5s: the line has not been reached yet. Use wait_for_break.");
        }
        else if (!dialogOpen)
        {
            // Notes are only added when no dialog was seen; a settled time selects the
            // confirmation note, and its absence the retry advice.
            if (mode == "set_next_statement" && settledAfterMs.HasValue)
                w.Prop("note", $"Execution will resume from line {line}, with nothing between there and where it was run. The command is queued rather than called, because calling it can block for many minutes against a busy debug engine; the debugger accepted execution control again after {settledAfterMs}ms, which is what says it finished applying it.");
            else if (mode == "set_next_statement")
                w.Prop("note", $"Set Next Statement was queued and Visual Studio reported it available, but the debugger had not accepted execution control again after {SetNextStatementSettle.TotalSeconds}s. The move usually still lands. A step or continue issued now may come back \"Unable to execute method at this time\" and do nothing -- wait and retry rather than treating that as a failure, and check vs_ping for modalDialogOpen in case Visual Studio is asking something.");
        }
        return Finish(w);
    }
}
