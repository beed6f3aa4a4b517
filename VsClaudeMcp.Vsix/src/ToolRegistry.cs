/*
 * Maps tool names to handlers for the tool groups that were constructed, and marks each handler as
 * needing the IDE's UI thread or not. The constructor registers names only for non-null groups, so
 * a missing group leaves its names absent and TryGet returns false for them. Ui wraps a
 * synchronous string-to-string method in a completed task and flags it for the UI thread, while Bg
 * stores an async method as it is. Callers look a name up with TryGet, check RequiresUiThread to
 * decide where to run it, then call InvokeAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VsClaudeMcp.Vsix
{
    /// <summary>One tool as the bridge and the panel call it.</summary>
    internal sealed class ToolHandler
    {
        /// <summary>
        /// Takes the arguments JSON and a cancellation token and yields the result JSON.
        /// </summary>
        private readonly Func<string, CancellationToken, Task<string>> _invoke;

        public ToolHandler(bool requiresUiThread, Func<string, CancellationToken, Task<string>> invoke)
        {
            RequiresUiThread = requiresUiThread;
            // A null delegate is refused here, so InvokeAsync never has to check it.
            _invoke = invoke ?? throw new ArgumentNullException(nameof(invoke));
        }

        /// <summary>The handler reads the IDE synchronously and must be called on its UI thread.</summary>
        public bool RequiresUiThread { get; }

        /// <summary>Runs the tool; the answer is a JSON object.</summary>
        public Task<string> InvokeAsync(string argumentsJson, CancellationToken ct) => _invoke(argumentsJson ?? "{}", ct);
    }

    /// <summary>
    /// The tools served in process, under the names the server's catalog gives them. Built once
    /// from the tool groups that initialised (any may be null, and its tools are then left to the
    /// server), and only read afterwards, from any thread.
    /// </summary>
    internal sealed class ToolRegistry
    {
        /// <summary>
        /// Ordinal keys make names case-sensitive, so "Get_Error_List" finds nothing. Bg and Ui
        /// assign through the indexer, so registering a name twice keeps the later handler without
        /// throwing.
        /// </summary>
        private readonly Dictionary<string, ToolHandler> _handlers = new Dictionary<string, ToolHandler>(StringComparer.Ordinal);

        /// <summary>
        /// In the code shown each name is registered at most once; get_project_info picks its
        /// single handler by if/else.
        /// </summary>
        public ToolRegistry(DteTools dteTools, RoslynTools roslyn, ShellTools shell, EventTools events, DiffTools diff,
            ProjectTools project, PackageTools packages, DebugTools debug, EditTools edit, SolutionTools solution, PmcTools pmc,
            IdeState ideState, ViewTools views, TestTools tests, ProfileTools profile, ScreenshotTools screenshot)
        {
            // The per-project get_project_info also sits inside this check, so with dteTools null
            // no get_project_info is registered even when project is set.
            if (dteTools != null)
            {
                Ui("get_bridge_info", a => dteTools.GetBridgeInfo());
                Ui("get_active_document", a => dteTools.GetActiveDocument());
                // With a project the per-project model; without one, the solution overview.
                if (project != null) Bg("get_project_info", project.GetProjectInfoAsync);
                else Ui("get_project_info", a => dteTools.GetProjectInfo());
            }
            if (roslyn != null)
            {
                Bg("find_references", roslyn.FindReferencesAsync);
                Bg("rename_symbol", roslyn.RenameAsync);
                Bg("find_symbol", roslyn.FindSymbolAsync);
                Bg("get_symbol_info", roslyn.GetSymbolInfoAsync);
                Bg("find_related_symbols", roslyn.FindRelatedSymbolsAsync);
                Bg("get_semantic_context", roslyn.GetSemanticContextAsync);
                Bg("apply_code_fix", roslyn.ApplyCodeFixAsync);
            }
            // One registration serves both kinds of file, and the group that answers is chosen on
            // each call from the path.
            if (roslyn != null || views != null)
            {
                // Views belong to no ordinary compilation, so they have their own check.
                Bg("get_file_diagnostics", (a, ct) =>
                {
                    // The arguments are parsed again on every call. a is at least "{}" because
                    // InvokeAsync replaces null.
                    bool view = ViewTools.IsViewPath(Contracts.JsonScanner.Get(Contracts.JsonScanner.ReadObject(a), "file_path"));
                    if (view && views != null) return views.GetFileDiagnosticsAsync(a, ct);
                    if (!view && roslyn != null) return roslyn.GetFileDiagnosticsAsync(a, ct);
                    // This is reached when the group for that kind of file is null. For example,
                    // with views null and roslyn set, a view path makes both ifs false and throws
                    // the views message.
                    throw new ToolUnsupportedException(view ? "Views are not checked in process in this instance." : "Roslyn is not available in this instance.");
                });
            }
            if (views != null) Bg("compile_views", views.CompileViewsAsync);
            if (shell != null)
            {
                Bg("get_error_list", shell.GetErrorListAsync);
                Bg("set_error_list_filter", shell.SetErrorListFilterAsync);
                Bg("get_output", shell.GetOutputAsync);
            }
            if (events != null)
            {
                Bg("get_events", events.GetEventsAsync);
                Bg("wait_for_event", events.WaitForEventAsync);
                Bg("wait_for_break", events.WaitForBreakAsync);
            }
            if (diff != null)
            {
                Bg("show_diff", diff.ShowDiffAsync);
                Bg("show_bridge_window", diff.ShowStatusWindowAsync);
            }
            if (packages != null)
            {
                Bg("nuget_install", packages.InstallAsync);
                Bg("nuget_remove", packages.RemoveAsync);
            }
            if (debug != null)
            {
                // The Ui entries are the debug group's synchronous methods and are flagged to run
                // on the UI thread. The Bg entries return tasks and carry no such flag.
                Ui("get_debug_variable", debug.GetDebugVariable);
                Ui("set_breakpoint", debug.SetBreakpoint);
                Ui("clear_breakpoint", debug.ClearBreakpoint);
                Ui("list_breakpoints", debug.ListBreakpoints);
                Bg("debug_continue", debug.ContinueAsync);
                Bg("debug_step_over", debug.StepOverAsync);
                Bg("debug_step_into", debug.StepIntoAsync);
                Bg("debug_step_out", debug.StepOutAsync);
                Bg("debug_break", debug.BreakAsync);
                Ui("hot_reload", debug.HotReload);
                Bg("start_debug", debug.StartDebugAsync);
                Bg("stop_debug", debug.StopDebugAsync);
                Bg("set_startup_project", debug.SetStartupProjectAsync);
                Ui("get_call_stack", debug.GetCallStack);
                Ui("get_locals", debug.GetLocals);
                Ui("get_debug_state", debug.GetDebugState);
                Ui("debug_threads", debug.Threads);
                Ui("debug_exceptions", debug.Exceptions);
                Bg("debug_to_line", debug.ToLineAsync);
            }
            if (edit != null)
            {
                Bg("edit_file", edit.EditFileAsync);
                Ui("navigate_to", edit.NavigateTo);
                Ui("format_document", edit.FormatDocument);
                Ui("organize_usings", edit.OrganizeUsings);
                Ui("remove_unused_usings", edit.RemoveUnusedUsings);
            }
            if (solution != null)
            {
                Bg("project_references", solution.ProjectReferencesAsync);
                Bg("solution_projects", solution.SolutionProjectsAsync);
            }
            if (pmc != null)
            {
                Bg("ef_add_migration_pmc", pmc.AddMigrationAsync);
                Bg("pmc_run", pmc.RunAsync);
            }
            if (ideState != null) Bg("vs_ping", ideState.PingAsync);
            if (tests != null) Bg("run_test", tests.RunTestAsync);
            if (profile != null)
            {
                Bg("run_profile", profile.RunProfileAsync);
                Bg("compare_profiles", profile.CompareProfilesAsync);
            }
            if (screenshot != null) Bg("capture_screenshot", screenshot.CaptureAsync);
        }

        /// <summary>The names served in process.</summary>
        public IEnumerable<string> ToolNames => _handlers.Keys;

        /// <summary>
        /// A null name returns false with handler null, rather than reaching
        /// Dictionary.TryGetValue, which throws on a null key.
        /// </summary>
        public bool TryGet(string name, out ToolHandler handler)
        {
            // This must be set before the short-circuit, because on the null-name path TryGetValue
            // never runs to assign the out parameter.
            handler = null;
            return name != null && _handlers.TryGetValue(name, out handler);
        }

        /// <summary>
        /// The async handler is stored unchanged, with RequiresUiThread false.
        /// </summary>
        private void Bg(string name, Func<string, CancellationToken, Task<string>> invoke) =>
            _handlers[name] = new ToolHandler(false, invoke);

        /// <summary>
        /// invoke runs as soon as InvokeAsync is called, and its result is wrapped in a completed
        /// task. The token is therefore ignored, and an exception from invoke is thrown by
        /// InvokeAsync itself rather than through the returned task.
        /// </summary>
        private void Ui(string name, Func<string, string> invoke) =>
            _handlers[name] = new ToolHandler(true, (a, ct) => Task.FromResult(invoke(a)));
    }
}
