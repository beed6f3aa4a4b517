/*
 * Answers vs_ping with one JSON object saying whether the IDE can serve the other tools. PingAsync
 * first tries to reach the UI thread within a fixed wait. If that fails, it answers at once with
 * ready false, because every later read needs that thread. Otherwise it reads the solution's open
 * and loaded state and its project counts through IVsSolution, the debugger mode and build state
 * through DTE, and whether a modal dialog is up. Each read is guarded, so one failure leaves its
 * defaults in place. These facts become both a list of problems folded into a one-line summary and
 * a structured breakdown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using VsClaudeMcp.Contracts;
using IAsyncServiceProvider = Microsoft.VisualStudio.Shell.IAsyncServiceProvider;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// vs_ping: whether Visual Studio is ready for the other tools, in one call. The summary leads
    /// with the verdict and names what is wrong.
    /// </summary>
    internal sealed class IdeState
    {
        // A UI thread that does not take a switch within this is reported as not answering.
        private static readonly TimeSpan UiThreadWait = TimeSpan.FromSeconds(3);

        private readonly DTE2 _dte;
        private readonly JoinableTaskFactory _jtf;
        private readonly IAsyncServiceProvider _services;

        /// <summary>
        /// All three dependencies are required, and null is rejected here, so PingAsync uses them
        /// without further checks.
        /// </summary>
        public IdeState(DTE2 dte, JoinableTaskFactory jtf, IAsyncServiceProvider services)
        {
            _dte = dte ?? throw new ArgumentNullException(nameof(dte));
            _jtf = jtf ?? throw new ArgumentNullException(nameof(jtf));
            _services = services ?? throw new ArgumentNullException(nameof(services));
        }

        public async Task<string> PingAsync(string argumentsJson, CancellationToken ct)
        {
            // A timed switch first: the only honest test of whether the UI thread is answering, and
            // nothing before it may wait on that thread.
            bool responsive;
            // The linked source cancels either when the caller cancels or when UiThreadWait runs
            // out; only the second case is treated as an unresponsive thread.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(UiThreadWait);
                try
                {
                    await _jtf.SwitchToMainThreadAsync(timeout.Token);
                    responsive = true;
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // The exception filter lets the caller's own cancellation propagate as an
                    // exception, so only the timeout lands here.
                    responsive = false;
                }
            }

            // success is true even when the IDE is not ready: the ping itself worked, and
            // readiness is carried in ready.
            var w = new JsonWriter().BeginObject().Prop("success", true);
            // Returns early with no solution, debugger or build fields, because reading them would
            // need the thread that did not answer.
            if (!responsive)
            {
                return w.Prop("ready", false)
                    .Prop("summary", "Not ready: Visual Studio's UI thread is not answering (it did not respond within "
                        + (int)UiThreadWait.TotalSeconds + "s), so tools that touch the IDE would hang. It may be busy loading, building or stuck; try again shortly.")
                    .Prop("uiThreadResponsive", false)
                    .Prop("bindingMethod", DteTools.BindingMethod)
                    .EndObject().ToString();
            }

            // Fetched after the switch, so this call and the Count calls below run on the UI
            // thread, which Count asserts.
            IVsSolution solutionService = await _services.GetServiceAsync(typeof(SVsSolution)) as IVsSolution;
            bool open = false, fullyLoaded = false;
            string path = null;
            int projects = 0, unloaded = 0;
            // A failure here is logged and leaves the defaults: no solution, not loaded and zero
            // projects, which then reports as not ready.
            try
            {
                open = _dte.Solution != null && _dte.Solution.IsOpen;
                path = open ? _dte.Solution.FullName : null;
                if (solutionService != null && open)
                {
                    // A failed property read, or a value that is not a bool, counts as not fully
                    // loaded.
                    if (ErrorHandler.Succeeded(solutionService.GetProperty((int)__VSPROPID4.VSPROPID_IsSolutionFullyLoaded, out object loaded)))
                        fullyLoaded = loaded is bool b && b;
                    projects = Count(solutionService, __VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION);
                    unloaded = Count(solutionService, __VSENUMPROJFLAGS.EPF_UNLOADEDINSOLUTION);
                }
            }
            catch (Exception ex)
            {
                BridgeLog.Write("vs_ping: could not read the solution: " + ex.Message);
            }

            // The debugger and build reads are best-effort. On failure the mode stays 0 and the
            // build state stays unknown.
            int mode = 0;
            try { mode = (int)_dte.Debugger.CurrentMode; } catch { }
            string buildState = "unknown";
            int failedProjects = 0;
            try
            {
                SolutionBuild build = _dte.Solution.SolutionBuild;
                buildState = build.BuildState == vsBuildState.vsBuildStateInProgress ? "inProgress"
                    : build.BuildState == vsBuildState.vsBuildStateDone ? "done" : "notStarted";
                // LastBuildInfo is read only for a finished build; otherwise failedProjects stays
                // 0.
                if (build.BuildState == vsBuildState.vsBuildStateDone) failedProjects = build.LastBuildInfo;
            }
            catch { }
            bool modal = DebugTools.IsModal();

            // Only one of no-solution and still-loading is listed, since the loading state applies
            // only to an open solution.
            var problems = new List<string>();
            if (!open) problems.Add("no solution is open");
            else if (!fullyLoaded) problems.Add("the solution is still loading");
            if (modal) problems.Add("a modal dialog is open, and the tools that drive the IDE wait for it");
            if (buildState == "inProgress") problems.Add("a build is running");
            // A running build is listed as a problem but does not clear ready. For example, an
            // open and loaded solution with no dialog, a build running, 3 loaded projects and 1
            // unloaded project gives "Ready: a build is running. Solution App.sln with 3
            // project(s), 1 unloaded. Debugger: ...".
            bool ready = open && fullyLoaded && !modal;
            string summary = (ready ? "Ready" : "Not ready") + ": "
                + (problems.Count > 0 ? string.Join("; ", problems) + "." : "")
                + (open ? (problems.Count > 0 ? " " : "") + "Solution " + System.IO.Path.GetFileName(path) + " with " + projects + " project(s)"
                    + (unloaded > 0 ? ", " + unloaded + " unloaded" : "") + "." : "")
                + " Debugger: " + DebugTools.ModeName(mode) + ". Tools are served in process by the extension.";

            // uiThreadResponsive is always true here, because the unresponsive case returned
            // earlier.
            w.Prop("ready", ready)
                .Prop("summary", summary)
                .Name("solution").BeginObject()
                    .Prop("open", open)
                    .Prop("fullyLoaded", fullyLoaded)
                    .Prop("path", path)
                    .Prop("projectCount", projects)
                    .Prop("unloadedProjectCount", unloaded)
                .EndObject()
                .Prop("debuggerMode", DebugTools.ModeName(mode))
                .Name("build").BeginObject()
                    .Prop("state", buildState)
                    .Prop("failedProjects", failedProjects)
                .EndObject()
                .Prop("modalDialogOpen", modal)
                .Prop("uiThreadResponsive", true)
                .Prop("bindingMethod", DteTools.BindingMethod);
            return w.EndObject().ToString();
        }

        /// <summary>
        /// Counts the hierarchies that GetProjectEnum yields for the given flags by pulling them
        /// one at a time until Next stops returning S_OK or fetches none. A failed or null
        /// enumeration counts as 0.
        /// </summary>
        private static int Count(IVsSolution solution, __VSENUMPROJFLAGS which)
        {
            // Throws when called off the UI thread; PingAsync calls it only after its switch has
            // succeeded.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Count));
            Guid any = Guid.Empty;
            if (ErrorHandler.Failed(solution.GetProjectEnum((uint)which, ref any, out IEnumHierarchies hierarchies)) || hierarchies == null) return 0;
            int count = 0;
            var one = new IVsHierarchy[1];
            while (hierarchies.Next(1, one, out uint fetched) == VSConstants.S_OK && fetched == 1) count++;
            return count;
        }
    }
}
